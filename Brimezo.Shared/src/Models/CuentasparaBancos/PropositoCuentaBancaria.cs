/*
 * Purpose a bank account serves; OperacionGeneral is 0, the default value.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.CuentasparaBancos;

public enum PropositoCuentaBancaria
{
    OperacionGeneral,
    Cobros,
    PagosProveedores,
    Nomina,
    Impuestos,
    Ahorro
}
