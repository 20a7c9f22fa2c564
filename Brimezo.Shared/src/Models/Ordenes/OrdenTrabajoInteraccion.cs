/*
 * Records one message or note on a work order: its channel, direction, text and author, plus an
 * optional attached file. The WhatsApp fields identify a message that came from outside. The
 * Descarga fields hold the retry state for downloading its attachment: attempt count, a
 * reservation time and id, the next and dispatched times, and the last error. Embarque,
 * TieneAdjunto and EsImagen are not stored.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Brimezo.Shared.DTOs;

namespace Brimezo.Shared.Models.Ordenes
{
    public class OrdenTrabajoInteraccion
    {
        public Guid OrdenTrabajoInteraccionId { get; set; }
        public Guid OrdenTrabajoId { get; set; }
        public DateTime Fecha { get; set; }
        public CanalInteraccion Canal { get; set; }
        public DireccionInteraccion Direccion { get; set; }
        public string Contenido { get; set; }

        /// <summary>
        /// Categoría de la interacción. Opcional.
        /// </summary>
        public CategoriaInteraccion? Categoria { get; set; }

        /// <summary>UserId del usuario que capturó la interacción (entrada manual o respuesta).</summary>
        public string? AutorUserId { get; set; }

        /// <summary>Teléfono del contacto con quien se tuvo la interacción.</summary>
        public string? ContactoTelefono { get; set; }
        /// <summary>FK al Archivo de documento adjunto (imagen, PDF, XML). Null = sin adjunto.</summary>
        public Guid? ArchivoId { get; set; }

        /// <summary>Nombre original del archivo adjunto. Null = sin adjunto.</summary>
        public string? ArchivoNombre { get; set; }

        /// <summary>Content-Type del archivo adjunto (image/jpeg, application/pdf, etc.).</summary>
        public string? ArchivoTipo { get; set; }
        public Guid? OrigenInquilinoId { get; set; }
        /// <summary>
        /// MaxLength limits how much text is kept for each of these external identifiers.
        /// </summary>
        [MaxLength(80)] public string? WhatsAppInstancia { get; set; }
        [MaxLength(80)] public string? WhatsAppCuentaKey { get; set; }
        [MaxLength(160)] public string? WhatsAppChatId { get; set; }
        [MaxLength(240)] public string? MensajeExternoId { get; set; }
        public DateTime? FechaProveedorUtc { get; set; }
        public DateTime? RecibidoUtc { get; set; }
        public DateTime? ModificadoUtc { get; set; }
        public EstadoAdjuntoWhatsApp EstadoAdjunto { get; set; }
        /// <summary>
        /// 64 characters is the length of a SHA-256 digest written in hexadecimal.
        /// </summary>
        [MaxLength(64)] public string? ArchivoSha256 { get; set; }
        public long? ArchivoBytes { get; set; }
        public int DescargaIntentos { get; set; }
        public DateTime? DescargaReservaUtc { get; set; }
        public Guid? DescargaReservaId { get; set; }
        public DateTime? DescargaSiguienteUtc { get; set; }
        public DateTime? DescargaDespachoUtc { get; set; }
        /// <summary>
        /// Limited to 500 characters, so a longer error text must be shortened before it is saved.
        /// </summary>
        [MaxLength(500)] public string? DescargaError { get; set; }
        [NotMapped]
        public EmbarqueEtiquetaDTO? Embarque { get; set; }
        /// <summary>
        /// An attachment exists exactly when ArchivoId has a value; ArchivoNombre and ArchivoTipo
        /// are not consulted.
        /// </summary>
        [NotMapped] public bool TieneAdjunto => ArchivoId.HasValue;
        /// <summary>
        /// Matches the content-type prefix without regard to case, so IMAGE/PNG counts. A null or
        /// empty type does not count, and neither does application/pdf.
        /// </summary>
        [NotMapped] public bool EsImagen => !string.IsNullOrEmpty(ArchivoTipo) && ArchivoTipo.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        public virtual OrdenTrabajo OrdenTrabajo { get; set; }
    }
}
