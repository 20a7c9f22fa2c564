/*
 * Required on a string rejects both null and an empty UserId during validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.DTOs
{
    // Datos para desactivar el acceso al portal de un usuario.
    public class RevocarPortalUsuarioDTO
    {
        [Required]
        public string UserId { get; set; } = null!;
    }
}
