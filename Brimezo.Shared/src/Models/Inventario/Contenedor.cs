/*
 * A numbered storage slot that always belongs to one warehouse through AlmacenId, with optional
 * dimensions; stock and lot quantities are recorded per container.
 */
using System;

namespace Brimezo.Shared.Models.Inventario
{
    public class Contenedor
    {
        public Guid ContenedorId { get; set; }
        public string Nombre { get; set; }
        public string Detalles { get; set; }
        public int Numero { get; set; }
        public Guid AlmacenId { get; set; }
        public Guid? DimensionesId { get; set; }        
        public virtual Dimensiones Dimensiones { get; set; }
        public virtual Almacen Almacen { get; set; }
    }
}
