/*
 * Holds the header of a tenant's journal entry: type, number, date, concept, Total1, Total2,
 * Diferencia, its origin, and optional ids of related entries. Its lines are MovimientoPoliza rows
 * reached through PolizaconMovimiento.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public class PolizaContable
    {
        public Guid PolizaContableId { get; set; }
        public Guid InquilinoId { get; set; }
        public DateTime? Fecha { get; set; }
        public Tipodepoliza Tipodepoliza { get; set; }
        public int NumeroPoliza { get; set; }
        public string? Concepto { get; set; }
        public decimal Total1 { get; set; }
        public decimal Total2 { get; set; }
        public decimal Diferencia { get; set; }
        public OrigenPoliza Origen { get; set; }
        public Guid? OrigenId { get; set; }
        public Guid? ReversaDePolizaId { get; set; }
        public Guid? ReversadaPorPolizaId { get; set; }
        public DateTime? CreadaUtc { get; set; }
        public string? CreadaPorUserId { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so movements can be added to a new entry
        /// directly.
        /// </summary>
        public virtual List<PolizaconMovimiento> Movimientos { get; set; } = new();
    }
}
