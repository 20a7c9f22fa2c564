/*
 * Stores height, width, depth and weight; PesoVolumetrico is simply their product, so 2 × 3 × 4
 * gives 24.
 */
using System;

namespace Brimezo.Shared.Models.Inventario
{
    public class Dimensiones
    {
        public Guid DimensionesId { get; set; }
        public decimal Alto { get; set; }
        public decimal Ancho { get; set; }
        public decimal Fondo { get; set; }
        public decimal Peso { get; set; }
        public decimal PesoVolumetrico => Alto * Ancho * Fondo;
    }
}
