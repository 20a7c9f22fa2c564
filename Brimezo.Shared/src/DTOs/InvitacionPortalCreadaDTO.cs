/*
 * Returned after an invitation; the three strings are declared non-nullable, so whoever builds the
 * result must fill them.
 */
namespace Brimezo.Shared.DTOs
{
    // Resultado de invitar: datos del usuario creado y liga para que el cliente defina su contraseña.
    public class InvitacionPortalCreadaDTO
    {
        public string UserId { get; set; } = null!;
        public string Email { get; set; } = null!;
        public string LigaDeActivacion { get; set; } = null!;
    }
}
