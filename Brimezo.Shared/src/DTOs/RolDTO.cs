/*
 * A role as the user screens list it: its Identity id and its name.
 */
namespace Brimezo.Shared.DTOs;

public class RolDTO
{
    public string RoleId { get; set; }
    public string Nombre { get; set; }
}
