/*
 * Summary figures for the signed-in client's portal home: client name, issuing company, order
 * count and outstanding balance.
 */
namespace Brimezo.Shared.DTOs
{
    // Datos de portada del cliente logueado.
    public class PortalResumenDTO
    {
        public string? ClienteNombre { get; set; }
        public string? Empresa { get; set; }     // empresa del inquilino (emisor)
        public int TotalOrdenes { get; set; }
        public decimal SaldoPendiente { get; set; }
    }
}
