/*
 * Audit record of one purchase-order event: the Orden, the event Tipo, the EstadoCompraOrden
 * before and after, who and when, and an optional linked TransaccionArticulos. EstadoAnterior can
 * equal EstadoNuevo, since FlujoCompraOrden accepts same-state moves.
 */
using Brimezo.Shared.Models.Inventario;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brimezo.Shared.Models.Ordenes
{
    public class EventoCompraOrden
    {
        public Guid EventoCompraOrdenId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid OrdenId { get; set; }
        public Guid? TransaccionArticulosId { get; set; }
        public TipoEventoCompraOrden Tipo { get; set; }
        public EstadoCompraOrden EstadoAnterior { get; set; }
        public EstadoCompraOrden EstadoNuevo { get; set; }
        public DateTime Fecha { get; set; }
        public string? UsuarioId { get; set; }
        public string? Comentario { get; set; }
        public virtual Orden? Orden { get; set; }
        public virtual TransaccionArticulos? TransaccionArticulos { get; set; }
    }
}
