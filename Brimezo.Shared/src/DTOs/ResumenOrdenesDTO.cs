/*
 * Dashboard summary of orders: how many quotes and orders there are, how many orders still owe
 * money and the total owed.
 */
namespace Brimezo.Shared.DTOs;

public class ResumenOrdenesDTO
{
    public int CantidadCotizaciones { get; set; }
    public int CantidadOrdenes { get; set; }
    public int CantidadSinPagar { get; set; }
    public decimal TotalDeuda { get; set; }
}
