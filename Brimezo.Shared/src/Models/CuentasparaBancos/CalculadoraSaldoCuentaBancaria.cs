/*
 * Computes a bank account's balance and its gap to a statement balance.
 */
namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public static class CalculadoraSaldoCuentaBancaria
    {
        /// <summary>
        /// For example, 1,000 + 250 - 400 gives 850.
        /// </summary>
        public static decimal Calcular(decimal saldoInicial, decimal depositos, decimal retiros)
            => saldoInicial + depositos - retiros;

        /// <summary>
        /// Returns the statement minus the computed balance: 900 against 850 gives 50, and a
        /// missing statement gives null, not zero.
        /// </summary>
        public static decimal? Diferencia(decimal saldoCalculado, decimal? saldoEstadoCuenta)
            => saldoEstadoCuenta is null ? null : saldoEstadoCuenta.Value - saldoCalculado;
    }
}
