/*
 * Shapes for a report that checks each product's base price against its with-tax price: a category
 * enum, one row per flagged product, a report with per-category counts, and the outcome of a bulk
 * price normalization.
 */
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    // Clasificación de un producto según la consistencia entre su precio base (sin impuestos)
    // y su precio con impuestos.
#if false // built copy: DTOs/CategoriaPrecioInconsistente.cs (the client uses its short members)
    public enum CategoriaPrecioInconsistente
    {
        A1_Consistente,
        A2_ConsistenteConOtraConfig,
        B_ImpuestosSinTasaCero,
        C_SinImpuestos,
        D_FueraDePatron,
        E_Combinado
    }
#endif

    // Un producto con precio base inconsistente con su precio con impuestos.
    public class ProductoPrecioInconsistenteDTO
    {
        public Guid ProductoId { get; set; }
        public string? Nombre { get; set; }
        public string? CodigoSKU { get; set; }
        public CategoriaPrecioInconsistente Categoria { get; set; }
        public decimal PrecioSin { get; set; }
        public decimal PrecioCon { get; set; }
        /// <summary>
        /// Nullable, unlike PrecioSin and PrecioCon, so a product can be listed without an expected
        /// with-tax price.
        /// </summary>
        public decimal? PrecioConEsperado { get; set; }
        public bool TieneConfiguracion { get; set; }
    }

    // Resumen del reporte global + detalle por producto.
    public class PreciosInconsistentesReporteDTO
    {
        /// <summary>
        /// The total and each per-category count are separate stored numbers; nothing here keeps
        /// them equal to each other or to Productos.Count.
        /// </summary>
        public int TotalInconsistentes { get; set; }
        public int ConteoA1 { get; set; }
        public int ConteoA2 { get; set; }
        public int ConteoB { get; set; }
        public int ConteoC { get; set; }
        public int ConteoD { get; set; }
        public int ConteoE { get; set; }
        public List<ProductoPrecioInconsistenteDTO> Productos { get; set; } = new();
    }

    // Resultado de la normalización masiva de precios.
    public class NormalizarPreciosResultadoDTO
    {
        public int Normalizados { get; set; }
        public int SaltadosSinConfiguracion { get; set; }
    }
}
