/*
 * Describes one customer portal login for a list, tying the identity user id to the client it
 * belongs to.
 */
using System;

namespace Brimezo.Shared.DTOs
{
    // Detalle de un acceso al portal de cliente, para la lista de la pestaña.
    public class PortalUsuarioDTO
    {
        public string UserId { get; set; } = null!;
        public string? Email { get; set; }
        public string? Nombre { get; set; }
        public Guid ClienteId { get; set; }
        public string? ClienteNombre { get; set; }
        /// <summary>
        /// EsActivo and TieneAcceso are separate flags, so a row can have one set without the
        /// other.
        /// </summary>
        public bool EsActivo { get; set; }
        public bool TieneAcceso { get; set; }
        public DateTime? FechadeCreacion { get; set; }
    }
}
