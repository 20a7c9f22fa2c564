/*
 * Grants a user access to one tenant, with an optional preferred role, an active flag that
 * defaults to true and a default-company flag.
 */
namespace Brimezo.Shared.Models.Configuraciones;

/// <summary>
/// Acceso explícito de un usuario a una empresa (Inquilino).
/// </summary>
public class UsuarioEmpresa
{
    /// <summary>
    /// null! only silences nullable warnings; UserId and Inquilino must be assigned before use.
    /// </summary>
    public string UserId { get; set; } = null!;
    public Guid InquilinoId { get; set; }
    public string? RoleId { get; set; }           // rol preferido en esa empresa
    public bool Activo { get; set; } = true;
    public bool EsPredeterminada { get; set; }    // empresa por defecto al entrar

    public virtual Inquilino Inquilino { get; set; } = null!;
}
