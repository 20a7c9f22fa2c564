/*
 * Records metadata for a file uploaded for an employee within a tenant: its document type, file
 * name, content type and size in bytes, plus ArchivoId, which points to where the file itself is
 * stored.
 */
using System;


namespace Brimezo.Shared.Models.Nomina
{
   public class EmpleadoDocumento
    {
        public Guid EmpleadoDocumentoId { get; set; }
        public Guid EmpleadoId { get; set; }
        public Guid InquilinoId { get; set; }

        public TipoDocumentoEmpleado Tipo { get; set; }
        public string NombreArchivo { get; set; }
        public string ContentType { get; set; }
        public long TamanoBytes { get; set; }

        // CLAVE: liga al Archivo centralizado
        public Guid ArchivoId { get; set; }

        public DateTime FechaDeSubida { get; set; }

        public virtual Empleado Empleado { get; set; } = null!;
    }
}
