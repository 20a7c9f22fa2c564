/*
 * Models an e-mail record with a required recipient, subject and body, plus the send date, sender,
 * status text and attachments. It also declares Geolocation, with country, region and city, and an
 * empty UserVariables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Correos
{
    public class Correo
    {
        public Guid CorreoId { get; set; }
        public Guid InquilinoId { get; set; }

        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string Destinatario { get; set; }
        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string Asunto { get; set; }
        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string Mensaje { get; set; }

        public DateTime? Fecha_envio { get; set; }

        public string? Recepcion_mensajes { get; set; }
        /// <summary>
        /// Remitente and Estado_Mensajes carry no [Required] attribute, unlike the three fields
        /// above.
        /// </summary>
        public string Remitente { get; set; }
        public string Estado_Mensajes { get; set; }
        public double Hora_evento { get; set; }
        /// <summary>
        /// ArchivoId is a required Guid that sits alongside the optional ArchivosAdjuntos
        /// collection.
        /// </summary>
        public Guid ArchivoId { get; set; }

        public virtual ICollection<ArchivoAdjunto>? ArchivosAdjuntos { get; set; }
    }
    public class Geolocation
    {
        public string? country { get; set; }
        public string? region { get; set; }
        public string? city { get; set; }
    }
    /// <summary>
    /// Declares no members.
    /// </summary>
    public class UserVariables
    {
    }
}
