/*
 * Holds a prospect's contact fields, source, state, owner, notes and discard reason, along with
 * its creation, change and last-contact dates.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Crm
{
    /// <summary>
    /// Prospecto comercial antes de convertirse en cliente. Una vez que se
    /// convierte, ClienteId apunta al cliente creado y el Lead queda como
    /// historico de la primera intencion de compra.
    /// </summary>
    public class Lead
    {
        [Key]
        public Guid LeadId { get; set; }
        public Guid InquilinoId { get; set; }

        /// <summary>
        /// The {0} in the message is replaced with the member's display name, here Nombre, which is
        /// the only required field.
        /// </summary>
        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string Nombre { get; set; }
        public string? Empresa { get; set; }
        public string? Telefono { get; set; }
        public string? Email { get; set; }
        public FuenteLead Fuente { get; set; }
        public EstadoLead Estado { get; set; }
        public string? Notas { get; set; }
        public string? MotivoDescarte { get; set; }

        public string? PropietarioUserId { get; set; }

        public Guid? ClienteId { get; set; }

        /// <summary>
        /// FechaCreacion is required, while the later dates are nullable and stay empty until those
        /// events happen.
        /// </summary>
        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public DateTime? FechaUltimoContacto { get; set; }
    }
}
