/*
 * What a classification rule does with a matching statement line: apply it to its ledger account,
 * or ignore it.
 */
namespace Brimezo.Shared.Models.Conciliacion;

public enum AccionReglaClasificacion
{
    CuentaContable,
    Ignorar,
    ComplementoPago
}
