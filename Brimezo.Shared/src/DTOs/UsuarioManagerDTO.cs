/*
 * User-management view of one user: identity, active flag, optional InquilinoId and Empresa, role
 * names, and every company and role pairing. Both lists start empty rather than null.
 */
namespace Brimezo.Shared.DTOs
{
    public class UsuarioManagerDTO
    {
        public string UserId { get; set; } = default!;
        public string Email { get; set; } = default!;
        public string Nombre { get; set; } = default!;
        public bool EsActivo { get; set; }
        public Guid? InquilinoId { get; set; }
        public string? Empresa { get; set; } = default!;
        public List<string> Roles { get; set; } = [];
        public List<UsuarioEmpresaRolDTO> EmpresasRoles { get; set; } = [];
    }
}
