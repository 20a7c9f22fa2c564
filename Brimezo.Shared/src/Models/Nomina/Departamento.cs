/*
 * Stores a tenant's department with a display name and an integer Clave; employees are linked to
 * it through DepartamentoEmpleado rows, not through a list here.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brimezo.Shared.Models.Nomina
{
    public class Departamento
    {
        [Key]
        public Guid DepartamentoId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public int Clave { get; set; }

    
    }
}
