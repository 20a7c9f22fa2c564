/*
 * Audit row of a purchase: which action moved which document (invoice, payable, difference,
 * inventory transaction) of an order from one state to another, by whom and when.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public class AuditoriaCompra
    {
        public Guid AuditoriaCompraId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid OrdenId { get; set; }
        public Guid? FacturaProveedorId { get; set; }
        public Guid? CuentasPorPagarId { get; set; }
        public Guid? DiferenciaConciliacionCompraId { get; set; }
        public Guid? TransaccionArticulosId { get; set; }
        public TipoAccionAuditoriaCompra Accion { get; set; }
        public string? EstadoAnterior { get; set; }
        public string? EstadoNuevo { get; set; }
        public string? UsuarioId { get; set; }
        public string? Comentario { get; set; }
        public DateTime Fecha { get; set; }
    }
}
