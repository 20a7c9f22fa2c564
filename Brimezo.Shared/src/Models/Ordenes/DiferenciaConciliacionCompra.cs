/*
 * One difference found while reconciling a purchase (quantity, amount, return...), identified by
 * Clave within its ConciliacionCompra, with the decision taken on it.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    /// <summary>
    /// Detectar creates these rows unsaved and fills only the key, type, product, description and
    /// the expected and real figures.
    /// </summary>
    public class DiferenciaConciliacionCompra
    {
        public Guid DiferenciaConciliacionCompraId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid ConciliacionCompraId { get; set; }
        /// <summary>
        /// Detectar builds it as type, colon, ProductoId; it defaults to an empty string.
        /// </summary>
        public string Clave { get; set; } = string.Empty;
        public string? Codigo { get; set; }
        public TipoDiferenciaCompra Tipo { get; set; }
        public Guid? ProductoId { get; set; }
        public string? Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        /// <summary>
        /// For a shortfall with 10 ordered and 7 received, Detectar stores 10 here and 7 in
        /// CantidadReal, with the ordered and received totals as the amounts.
        /// </summary>
        public decimal CantidadEsperada { get; set; }
        public decimal CantidadReal { get; set; }
        public decimal MontoEsperado { get; set; }
        public decimal MontoReal { get; set; }
        public string? Motivo { get; set; }
        /// <summary>
        /// PuedeAprobar approves only when every Estado equals Aceptada.
        /// </summary>
        public EstadoDecisionDiferencia Estado { get; set; }
        public string? ComentarioDecision { get; set; }
        public string? UsuarioDecisionId { get; set; }
        public DateTime? FechaDecision { get; set; }
        public string? PayloadDevolucionJson { get; set; }

        public virtual ConciliacionCompra? ConciliacionCompra { get; set; }
    }
}
