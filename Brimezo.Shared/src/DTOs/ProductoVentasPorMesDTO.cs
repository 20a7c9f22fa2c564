/*
 * Monthly sales figures for one product, each month also split by client, with a readable month
 * label built from Year and Month in the es-MX culture.
 */
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    // Ventas de un producto en un mes (cantidad y monto totales).
    public class ProductoVentasPorMesDTO
    {
        public int Year { get; set; }
        /// <summary>
        /// Month must be 1 to 12 and Year a valid year, because MesEtiqueta builds a DateTime from
        /// them and DateTime throws ArgumentOutOfRangeException otherwise; a new object with both
        /// at 0 throws when the label is read.
        /// </summary>
        public int Month { get; set; }
        public int TotalCantidad { get; set; }
        public decimal TotalMonto { get; set; }

        // Clientes que compraron el producto en el mes (cantidad y monto por cliente).
        public List<ProductoVentaPorClienteDTO> Clientes { get; set; } = new();

        // Etiqueta del mes en español, ej: "agosto 2026".
        public string MesEtiqueta =>
            new DateTime(Year, Month, 1).ToString("MMMM yyyy", new System.Globalization.CultureInfo("es-MX"));
    }

    // Distribucion de cantidad y monto de un producto por cliente.
    public class ProductoVentaPorClienteDTO
    {
        public Guid ClienteId { get; set; }
        public string? ClienteNombre { get; set; }
        public int Cantidad { get; set; }
        public decimal Total { get; set; }
    }
}
