/*
 * One connected user in the monitor: identity, optional company, when they connected, their last
 * activity, the number of connections and their current activity, if any.
 */
namespace Brimezo.Shared.DTOs.Monitor
{
    public class UsuarioConectadoDTO
    {
        public string UserId { get; set; } = null!;
        public string Email { get; set; } = null!;
        public string Nombre { get; set; } = null!;
        public Guid? InquilinoId { get; set; }
        public string? Empresa { get; set; }
        public DateTime ConectadoDesde { get; set; }
        public DateTime UltimaActividad { get; set; }
        public int Conexiones { get; set; }
        public ActividadDTO? ActividadActual { get; set; }
    }
}
