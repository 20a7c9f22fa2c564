/*
 * Two role-change requests: one pairs a user with a role, and the other adds a company id and a
 * flag marking that company as the user's default.
 */
namespace Brimezo.Shared.DTOs;

public class EditarRolDTO
{
    public string UserId { get; set; } = null!;
    public string RoleId { get; set; } = null!;
}

public class EditarUsuarioEmpresaRolDTO
{
    public string UserId { get; set; } = null!;

    public Guid InquilinoId { get; set; }

    public string RoleId { get; set; } = null!;

    public bool EsPredeterminada { get; set; }
}
