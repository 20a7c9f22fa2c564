/*
 * Stores one photo attached to an import receipt: the receipt it belongs to, an optional package
 * within that receipt, the ArchivoId of the stored file, and the original name shown in the UI. A
 * photo always carries its receipt id, even when it also names a package.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Inventario
{
    /// <summary>
    /// Foto asociada a un recibo de importación (comprobante visual).
    /// Suficiente para staging — no requiere tipo, ubicación ni versionado.
    /// </summary>
    public class ReciboImportacionFoto
    {
        [Key]
        public Guid ReciboImportacionFotoId { get; set; }

        public Guid ReciboImportacionId { get; set; }

        /// <summary>
        /// Si está presente, la foto pertenece a un paquete específico del recibo.
        /// Si es null, la foto es general del recibo (ej. carga completa del vehículo).
        /// </summary>
        public Guid? ReciboImportacionPaqueteId { get; set; }

        /// <summary>ID del archivo en el microservicio de Documentos</summary>
        public Guid ArchivoId { get; set; }

        /// <summary>Nombre original del archivo para mostrar en UI</summary>
        public string NombreArchivo { get; set; } = null!;
    }
}
