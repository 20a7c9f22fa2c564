/*
 * Company identifiers: the currently selected company id, and id-and-name pairs for a user's
 * companies.
 */
namespace Brimezo.Shared.DTOs;

public class EmpresaActualDTO
{
    public Guid InquilinoId { get; set; }
}

public class EmpresaUsuarioDTO
{
    public Guid InquilinoId { get; set; }

    public string Nombre { get; set; } = null!;
}
