/*
 * Wraps a list of DepartamentoEmpleado entries. The public property and the add and remove helpers
 * all act on one private list.
 */
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Shared.DTOs
{
    public class DeptoEmpleadosAsignadosDTO
    {
        private List<DepartamentoEmpleado> ListadeDepartamentos { get; set; } = new();
        /// <summary>
        /// Assigning this property replaces the backing list, so later adds and removes act on the
        /// new list.
        /// </summary>
        public List<DepartamentoEmpleado> DepartamentosconEmpleados { get => ListadeDepartamentos; set => ListadeDepartamentos = value; }
        
        public void AddDepartamento(DepartamentoEmpleado depto) => ListadeDepartamentos.Add(depto);

        public void QuitarDepartamento(DepartamentoEmpleado depto) => ListadeDepartamentos.Remove(depto);

    }
}
