/*
 * Describes purchase orders: the result of an operation on one order, an incident description, the
 * events that move an order between purchase states, and a pipeline row with amounts, received
 * quantities and the order's event history. The pending quantity and received percentage are
 * derived on each read from the ordered and received quantities.
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.DTOs
{
    public class OrdenCompraResultadoDTO
    {
        public Guid OrdenId { get; set; }

        public int FolioOrden { get; set; }

        public EstadoCompraOrden EstadoCompra { get; set; }

        public EstadoFinancieroCompra EstadoFinanciero { get; set; }

        public DateTime? FechaEntregaPrometida { get; set; }
    }

    public class IncidenciaCompraOrdenDTO
    {
        public string Descripcion { get; set; }
    }

    public class EventoCompraOrdenDTO
    {
        public TipoEventoCompraOrden Tipo { get; set; }

        public EstadoCompraOrden EstadoAnterior { get; set; }

        public EstadoCompraOrden EstadoNuevo { get; set; }

        public DateTime Fecha { get; set; }

        public string? UsuarioId { get; set; }

        public string? Comentario { get; set; }

        public Guid? TransaccionArticulosId { get; set; }
    }

    public class OrdenCompraPipelineDTO
    {
        public Guid OrdenId { get; set; }
        public int FolioOrden { get; set; }

        public Guid? ProveedorClienteId { get; set; }
        public string? ProveedorNombre { get; set; }

        public DateTime? FechaOrden { get; set; }
        public DateTime? FechaEntregaPrometida { get; set; }
        public DateTime? FechaRecepcionCompleta { get; set; }

        public EstadoCompraOrden EstadoCompra { get; set; }
        public EstadoFinancieroCompra EstadoFinanciero { get; set; }
        public bool Cancelada { get; set; }

        public decimal Total { get; set; }
        public decimal CantidadOrdenada { get; set; }
        public decimal CantidadRecibida { get; set; }
        /// <summary>
        /// Pending quantity never goes below zero: ordered 10 and received 12 gives 0 rather than
        /// -2.
        /// </summary>
        public decimal CantidadPendiente => Math.Max(0, CantidadOrdenada - CantidadRecibida);
        /// <summary>
        /// Received percentage is capped at 100 and is 100 when nothing was ordered: ordered 40 and
        /// received 10 gives 1000 / 40 = 25, while received 50 gives 125, capped to 100.
        /// </summary>
        public decimal PorcentajeRecibido => CantidadOrdenada > 0 ? Math.Min(100, (CantidadRecibida * 100) / CantidadOrdenada) : 100;
        public int NumeroRecepciones { get; set; }

        public decimal MontoPendiente { get; set; }
        public decimal MontoDiferencias { get; set; }
        public int DiasAtraso { get; set; }
        public int FacturasSinConciliar { get; set; }
        public int CuentasProximasVencer { get; set; }

        /// <summary>
        /// Eventos starts empty, so readers need no null check on a row with no history.
        /// </summary>
        public List<EventoCompraOrdenDTO> Eventos { get; set; } = new();
    }
}
