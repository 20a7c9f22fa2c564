/*
 * Data of a return to the supplier, attached one-to-one to the inventory transaction that took the
 * goods out.
 */
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Shared.Models.Ordenes
{
    public class DevolucionProveedorMetadata
    {
        public Guid DevolucionProveedorMetadataId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid TransaccionArticulosId { get; set; }
        public Guid OrdenId { get; set; }
        public Guid? DiferenciaConciliacionCompraId { get; set; }
        public string? Motivo { get; set; }

        public virtual TransaccionArticulos? TransaccionArticulos { get; set; }
    }
}
