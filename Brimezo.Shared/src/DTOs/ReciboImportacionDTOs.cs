/*
 * Shapes for the imports panel: a summary row per import receipt, orders in transit with their
 * supplier, receipt photos, a quick supplier form, and the per-line and overall outcome of
 * re-freezing an order's taxes. Most fields are nullable and carry no validation attributes, so
 * any required-field checks happen wherever these are filled or received.
 */
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Shared.DTOs
{
    // Fila resumen de un recibo de importación para el listado.
    public class ReciboImportacionResumenDTO
    {
        public Guid ReciboImportacionId { get; set; }
        public int Folio { get; set; }
        public DateTime FechaRecepcion { get; set; }
        public string? NumeroGuia { get; set; }
        public string? Transportista { get; set; }
        public int Bultos { get; set; }
        public EstadoReciboImportacion Estado { get; set; }
        /// <summary>
        /// Counts are stored with the row, so the list can show them without loading packages or
        /// photos.
        /// </summary>
        public int CantidadPaquetes { get; set; }
        public int CantidadFotos { get; set; }
        public string? Descripcion { get; set; }
    }

    // Fila del panel de importaciones: una orden en tránsito, con el proveedor,
    // su importe y la fecha de la orden.
    public class PedidoTransitoDTO
    {
        public Guid OrdenId { get; set; }
        public int FolioOrden { get; set; }

        public string? ProveedorNombre { get; set; }
        public Guid? ProveedorClienteId { get; set; }
        public DateTime? FechaOrden { get; set; }
        public decimal Total { get; set; }
    }

    // Foto (o archivo) subida como recibo de un paquete.
    public class ReciboFotoDTO
    {
        public Guid ArchivoId { get; set; }
        public string? NombreArchivo { get; set; }

        /// <summary>
        /// Nullable, so a photo can be sent without being tied to a package.
        /// </summary>
        public Guid? ReciboImportacionPaqueteId { get; set; }
    }

    // Proveedor nuevo creado al vuelo desde el panel de importaciones.
    public class CrearProveedorRapidoDTO
    {
        /// <summary>
        /// Every field is optional here; no annotation requires a name, RFC or contact.
        /// </summary>
        public string? Nombre { get; set; }
        public string? Rfc { get; set; }
        public string? Celular { get; set; }
        public string? Email { get; set; }
    }

    // Detalle de cambio de una partida al re-congelar: precio sin impuestos, lo que valía
    // antes vs. lo que vale después.
    public class RecongelarImpuestosLineaDTO
    {
        public string? Producto { get; set; }
        public int Cantidad { get; set; }
        /// <summary>
        /// One base price serves both states; only the with-tax price and the totals have before
        /// and after values.
        /// </summary>
        public decimal PrecioSinImpuestos { get; set; }
        public decimal PrecioConAntes { get; set; }
        public decimal PrecioConDespues { get; set; }
        public decimal TotalAntes { get; set; }
        public decimal TotalDespues { get; set; }
        public bool TieneConfiguracion { get; set; }
    }

    /// <summary>
    /// Overall outcome of a re-freeze: totals before and after, the changed lines, how many lines
    /// had no configuration, and whether the change was applied.
    /// </summary>
    public class RecongelarImpuestosResultDTO
    {
        public decimal TotalAntes { get; set; }
        public decimal TotalDespues { get; set; }

        public int PagosRegistrados { get; set; }

        public List<RecongelarImpuestosLineaDTO> Lineas { get; set; } = new();

        public int LineasSinConfiguracion { get; set; }

        public bool Aplicado { get; set; }

        /// <summary>
        /// Nullable, so a result can be sent without a current invoice total.
        /// </summary>
        public decimal? TotalFacturaVigente { get; set; }

        // Si es != null, aplicar está bloqueado.
        public string? BloqueoAplicar { get; set; }
    }
}
