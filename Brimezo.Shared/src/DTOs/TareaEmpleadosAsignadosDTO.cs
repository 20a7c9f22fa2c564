/*
 * Wraps a list of task-assignment records. The public property and both methods read and write the
 * same private list, which starts empty.
 */
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Shared.DTOs
{
    public class TareaEmpleadosAsignadosDTO
    {
        /// <summary>
        /// Setting this replaces the whole backing list, so later AddEmpleado and QuitarEmpleado
        /// calls act on the list that was assigned.
        /// </summary>
        public List<TareaEmpleadosAsignados> TareaconEmpleados { get { return ListadeEmpleados; } set { ListadeEmpleados = value; } }

        private List<TareaEmpleadosAsignados> ListadeEmpleados { get; set; } = [];

        public void AddEmpleado(TareaEmpleadosAsignados empleado)
        {
            ListadeEmpleados.Add(empleado);
        }

        public void QuitarEmpleado(TareaEmpleadosAsignados empleado)
        {
            // Removes only the first entry that matches by the item's Equals, and does nothing
            // when none matches.
            ListadeEmpleados.Remove(empleado);
        }
    }
}
