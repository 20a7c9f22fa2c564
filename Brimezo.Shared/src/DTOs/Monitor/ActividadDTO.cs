/*
 * Describes what a connected user is doing: a description, the route, the entity and record id
 * involved, whether it is an edit, and since when.
 */
namespace Brimezo.Shared.DTOs.Monitor
{
    public class ActividadDTO
    {
        public string? Descripcion { get; set; }
        public string? Ruta { get; set; }
        public string? Entidad { get; set; }
        public string? RegistroId { get; set; }
        public bool EsEdicion { get; set; }
        public DateTime Desde { get; set; }
    }
}
