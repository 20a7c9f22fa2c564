/*
 * Base record of a person (table Personas); Empleado extends it. Holds the name parts and the
 * personal data shared by every kind of person.
 */
namespace Brimezo.Shared.Models
{
    public class Persona
    {
        public Guid PersonaId { get; set; }
        public string? Nombre { get; set; }
        public string? Ap_Paterno { get; set; }
        public string? Ap_Materno { get; set; }
        public DateTime? Fecha_Nacimiento { get; set; }
        public Guid? Foto { get; set; }
        public string? Comentarios { get; set; }
    }
}
