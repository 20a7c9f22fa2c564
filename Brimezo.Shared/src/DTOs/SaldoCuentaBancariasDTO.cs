/*
 * What each bank account has collected against what was invoiced through it; the balance and the
 * collected percentage follow from those two totals.
 */
namespace Brimezo.Shared.DTOs;

public class SaldoCuentaBancariasDTO
{
    public Guid CuentasBancariasId { get; set; }
    public string? Nombre { get; set; }
    public string? BancoNombre { get; set; }
    public decimal TotalFacturado { get; set; }
    public decimal TotalCobrado { get; set; }

    public decimal Saldo => TotalFacturado - TotalCobrado;
    public decimal PorcentajeCobro => TotalFacturado > 0m ? Math.Round(TotalCobrado * 100m / TotalFacturado, 2) : 0m;
}
