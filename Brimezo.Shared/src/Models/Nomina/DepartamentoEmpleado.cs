/*
 * Join entity that links one Empleado to one Departamento by their two Guid keys, with navigation
 * to both.
 */
namespace Brimezo.Shared.Models.Nomina
{
    public class DepartamentoEmpleado
    {
        public Guid DepartamentoId { get; set; }
        public Guid EmpleadoId { get; set; }
        public virtual Departamento Departamento { get; set; }
        public virtual Empleado Empleado { get; set; }
    }
}
