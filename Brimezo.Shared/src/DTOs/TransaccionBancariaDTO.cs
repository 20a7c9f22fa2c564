/*
 * Flat summary of one bank payment: client name, folio, date, comments, whether it is confirmed
 * and the total amount. The bank account id and bank name are both nullable.
 */
namespace Brimezo.Shared.DTOs
{
    public class TransaccionBancariaDTO
    {
        public Guid PagoId { get; set; }
        public string? ClienteNombre { get; set; }
        public int FolioPago { get; set; }
        public DateTime? FechaPago { get; set; }
        public string? Comentarios { get; set; }
        public bool PagoConfirmado { get; set; }
        public decimal TotalImporte { get; set; }
        public Guid? CuentasBancariasId { get; set; }
        public string? BancoNombre { get; set; }
    }
}
