/*
 * Input for inviting a client to the portal, checked with data annotations before the login is
 * created.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.DTOs
{
    // Datos para crear un acceso al portal y mandarle invitación a un cliente.
    public class InvitarPortalUsuarioDTO
    {
        /// <summary>
        /// A non-nullable Guid always has a value, so Required passes even when ClienteId is
        /// Guid.Empty.
        /// </summary>
        [Required(ErrorMessage = "Indique el cliente")]
        public Guid ClienteId { get; set; }

        [Required(ErrorMessage = "El correo es requerido")]
        [EmailAddress(ErrorMessage = "El correo no tiene el formato correcto")]
        public string Email { get; set; } = null!;

        public string? Nombre { get; set; }
        public string? ApellidoPaterno { get; set; }
    }
}
