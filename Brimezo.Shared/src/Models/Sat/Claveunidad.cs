/*
 * SAT unit key catalogue (c_ClaveUnidad).
 */
namespace Brimezo.Shared.Models.Sat
{
    public class Claveunidad
    {
        public Guid ClaveunidadId { get; set; }
        public string? ClaveUnidad { get; set; }
        public string? Nombre { get; set; }
    }
}
