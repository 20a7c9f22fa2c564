/*
 * Pairs an employee with one TipoDePuesto value; an employee holds several positions through
 * several rows.
 */
using System;

namespace Brimezo.Shared.Models.Nomina
{
    public class EmpleadoPuestos
    {
        public Guid EmpleadoId { get; set; }
        public TipoDePuesto TipoDePuesto { get; set; }
        public virtual Empleado Empleado { get; set; }
    }
}
