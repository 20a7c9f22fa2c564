/*
 * Basic user record: id, email, name and the InquilinoId it belongs to.
 */
namespace Brimezo.Shared.DTOs
{
    public class UsuarioDTO
    {
        public string UserId { get; set; }
        public string Email { get; set; }
        public string Nombre { get; set; }
        public Guid InquilinoId { get; set; }
    }
}
