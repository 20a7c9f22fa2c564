/*
 * Groups an employee with departments and positions; each member is declared non-null but starts
 * unassigned (null!).
 */
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Shared.DTOs
{
    public class EmpleadoDetallesDTO
    {
        public Empleado Empleado { get; set; } = null!;
        public List<Departamento> Departamento { get; set; } = null!;
        public List<TipoDePuesto> TipoDePuesto { get; set; } = null!;
    }
}
