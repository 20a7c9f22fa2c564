/*
 * Bank account product type; CuentaCorriente is 0, the default value.
 */
namespace Brimezo.Shared.Models.CuentasparaBancos;

public enum TipodeCuentaBancaria
{
    CuentaCorriente,
    CuentaconChequera,
    CuentadeAhorro,
    CuentadeNomina,
    CuentaenDolares
}
