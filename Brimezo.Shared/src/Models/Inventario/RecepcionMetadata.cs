/*
 * Attaches supplier invoice data to an inventory transaction. It holds a required
 * TransaccionArticulosId and, optionally, the supplier, the invoice series and folio, the issue
 * date and the id of the XML, kept apart from the transaction record itself.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Inventario
{
    public class RecepcionMetadata
    {
        [Key]
        public Guid RecepcionMetadataId { get; set; }

        public Guid TransaccionArticulosId { get; set; }

        /// <summary>
        /// El ID del cliente/proveedor en Clientela
        /// </summary>
        public Guid? ProveedorClienteId { get; set; }

        /// <summary>
        /// Serie Y Folio de la factura para hacer match con OCC
        /// </summary>
        public string? FacturaFolio { get; set; }

        /// <summary>
        /// Fecha de Emision de la factura
        /// </summary>
        public DateTime? FacturaFecha { get; set; }

        /// <summary>
        /// Non-nullable, so a record without invoice data stores 0 here rather than null.
        /// </summary>
        public decimal FacturaTotal { get; set; }

        /// <summary>
        /// El guid generado cuando se margo como metadata (por si lo requiero pos)
        /// </summary>
        public Guid? FacturaIdXml { get; set; }

        public virtual TransaccionArticulos? TransaccionArticulos { get; set; }
    }
}
