/*
 * Groups an employee with department options and with positions split into selected and unselected
 * lists; all four members start as null! and must be assigned.
 */
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Shared.DTOs
{
    public class EmpleadoActualizacionDTO
    {
        public Empleado Empleado { get; set; } = null!;
        public List<Departamento> Departamento { get; set; } = null!;
        public List<TipoDePuesto> PuestoSeleccionados { get; set; } = null!;
        public List<TipoDePuesto> PuestoNoSeleccionados { get; set; } = null!;
    }
}
