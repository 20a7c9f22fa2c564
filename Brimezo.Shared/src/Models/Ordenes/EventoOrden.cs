/*
 * Timeline entry of an Orden: what happened (Tipo), the fulfilment state before and after, who did
 * it and a comment. Deleted together with its order.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public class EventoOrden
    {
        public Guid EventoOrdenId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid OrdenId { get; set; }
        public TipoEventoOrden Tipo { get; set; }
        public EstadoCumplimientoOrden EstadoAnterior { get; set; }
        public EstadoCumplimientoOrden EstadoNuevo { get; set; }
        public string? UsuarioId { get; set; }
        public string? Comentario { get; set; }
        public DateTime Fecha { get; set; }

        public virtual Orden? Orden { get; set; }
    }
}
