/*
 * File attached to a Correo: points at the ArchivoMongo document that holds the bytes.
 */
namespace Brimezo.Shared.Models
{
    public class ArchivoAdjunto
    {
        public Guid ArchivoAdjuntoId { get; set; }
        public Guid CorreoId { get; set; }
        public Guid ArchivoId { get; set; }
        public string? NombreArchivo { get; set; }
    }
}
