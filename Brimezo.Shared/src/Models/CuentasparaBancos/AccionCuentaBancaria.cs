/*
 * Audit-log action on a bank account; Creada is 0 and CorteConciliacionRegistrado is 4, both fixed
 * by declaration order.
 */
namespace Brimezo.Shared.Models.CuentasparaBancos;

/// <summary>
/// Tipo de evento registrado en la bitácora de auditoría de cuentas bancarias.
/// </summary>
public enum AccionCuentaBancaria
{
    Creada,
    Actualizada,
    EstadoCambiado,
    PredeterminadaCambiada,
    CorteConciliacionRegistrado
}
