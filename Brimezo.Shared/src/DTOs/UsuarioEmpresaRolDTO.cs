/*
 * Links one user to one company with one role. It names each by id and by display text, plus the
 * EsPredeterminada flag for that pairing.
 */
namespace Brimezo.Shared.DTOs
{
    public class UsuarioEmpresaRolDTO
    {
        public string UserId { get; set; } = default!;
        public Guid InquilinoId { get; set; }
        public string RoleId { get; set; } = default!;
        public string Empresa { get; set; } = default!;
        public string Rol { get; set; } = default!;
        public bool EsPredeterminada { get; set; }
    }
}
