/*
 * Models supplier-invoice reconciliation for purchase orders. ConfiguracionConciliacionCompra sets
 * the quantity and amount tolerances and the alert window for invoices about to fall due.
 * FacturaProveedor holds a supplier invoice with its lines and its links to orders and goods
 * receipts. ConciliacionCompra records the financial status for one Orden, with its differences
 * and its approval. Amount and quantity columns use decimal(18,4), and FacturaProveedor and
 * ConciliacionCompra each carry a RowVersion concurrency token.
 */
using Brimezo.Shared.Models.Inventario;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brimezo.Shared.Models.Ordenes
{
    public class ConfiguracionConciliacionCompra
    {
        [Key]
        public Guid ConfiguracionConciliacionCompraId { get; set; }
        public Guid InquilinoId { get; set; }
        [Column(TypeName = "decimal(18,4)")]
        public decimal ToleranciaCantidad { get; set; }
        [Column(TypeName = "decimal(18,4)")]
        public decimal ToleranciaMonto { get; set; }
        /// <summary>Días de anticipación para alertar facturas próximas a vencer (default 7).</summary>
        public int DiasAlertaVencimiento { get; set; } = 7;
        public DateTime FechaActualizacion { get; set; }
        public string? UsuarioId { get; set; }
    }

    /// <summary>
    /// Supplier invoice with header totals. Lineas, Ordenes and Recepciones start as empty lists,
    /// and one invoice can cover several orders and receipts.
    /// </summary>
    public class FacturaProveedor
    {
        [Key]
        public Guid FacturaProveedorId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid ProveedorClienteId { get; set; }
        public Guid? CfdiComprobanteId { get; set; }
        [MaxLength(36)]
        public string? UuidCfdi { get; set; }
        [MaxLength(50)]
        public string? Serie { get; set; }
        [MaxLength(100)]
        public string Folio { get; set; } = null!;
        public DateTime FechaEmision { get; set; }
        public DateTime FechaRecepcion { get; set; }
        public DateTime FechaVencimiento { get; set; }
        [Column(TypeName = "decimal(18,4)")]
        public decimal Subtotal { get; set; }
        [Column(TypeName = "decimal(18,4)")]
        public decimal Impuestos { get; set; }
        [Column(TypeName = "decimal(18,4)")]
        public decimal Total { get; set; }
        public EstadoFacturaProveedor Estado { get; set; }
        public Guid IdempotencyKey { get; set; }
        public string? CreadaPorId { get; set; }
        [Timestamp]
        public byte[]? RowVersion { get; set; }
        public virtual Brimezo.Shared.Models.ClienteModel.Cliente? Proveedor { get; set; }
        public virtual Brimezo.Shared.Models.CuentasparaBancos.CuentasPorPagar? CuentaPorPagar { get; set; }
        public virtual ICollection<FacturaProveedorLinea> Lineas { get; set; } = new List<FacturaProveedorLinea>();
        public virtual ICollection<FacturaProveedorOrden> Ordenes { get; set; } = new List<FacturaProveedorOrden>();
        public virtual ICollection<FacturaProveedorRecepcion> Recepciones { get; set; } = new List<FacturaProveedorRecepcion>();
    }

    /// <summary>
    /// One line of a supplier invoice, optionally matched to an order, a receiving transaction and
    /// a product. Its Total is stored and is not derived from Cantidad and PrecioUnitario here.
    /// </summary>
    public class FacturaProveedorLinea
    {
        [Key]
        public Guid FacturaProveedorLineaId { get; set; }
        public Guid FacturaProveedorId { get; set; }
        public Guid? OrdenId { get; set; }
        public Guid? TransaccionRecepcionId { get; set; }
        public Guid? ProductoId { get; set; }
        public int NumeroLinea { get; set; }
        public string Descripcion { get; set; } = null!;
        [Column(TypeName = "decimal(18,4)")]
        public decimal Cantidad { get; set; }
        [Column(TypeName = "decimal(18,4)")]
        public decimal PrecioUnitario { get; set; }
        [Column(TypeName = "decimal(18,4)")]
        public decimal ImporteImpuestos { get; set; }
        [Column(TypeName = "decimal(18,4)")]
        public decimal Total { get; set; }
        public virtual FacturaProveedor? FacturaProveedor { get; set; }
        public virtual Orden? Orden { get; set; }
        public virtual TransaccionArticulos? TransaccionRecepcion { get; set; }
        public virtual Brimezo.Shared.Models.ConfigProducto.Producto? Producto { get; set; }
    }

    /// <summary>
    /// Join row between a FacturaProveedor and an Orden, identified by the pair of ids.
    /// </summary>
    public class FacturaProveedorOrden
    {
        public Guid FacturaProveedorId { get; set; }
        public Guid OrdenId { get; set; }
        public virtual FacturaProveedor? FacturaProveedor { get; set; }
        public virtual Orden? Orden { get; set; }
    }

    /// <summary>
    /// Join row between a FacturaProveedor and a receiving TransaccionArticulos, identified by the
    /// pair of ids.
    /// </summary>
    public class FacturaProveedorRecepcion
    {
        public Guid FacturaProveedorId { get; set; }
        public Guid TransaccionArticulosId { get; set; }
        public virtual FacturaProveedor? FacturaProveedor { get; set; }
        public virtual TransaccionArticulos? TransaccionArticulos { get; set; }
    }

    /// <summary>
    /// Reconciliation result for one Orden, with its Estado, its tolerances and its approval
    /// details; FechaAprobacion, AprobadaPorId and ComentarioAprobacion are nullable.
    /// </summary>
    public class ConciliacionCompra
    {
        [Key]
        public Guid ConciliacionCompraId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid OrdenId { get; set; }
        public EstadoFinancieroCompra Estado { get; set; }
        /// <summary>
        /// Holds its own tolerance values rather than a reference to
        /// ConfiguracionConciliacionCompra, so the record keeps the values stored with it even if
        /// the configuration changes later.
        /// </summary>
        [Column(TypeName = "decimal(18,4)")]
        public decimal ToleranciaCantidad { get; set; }
        [Column(TypeName = "decimal(18,4)")]
        public decimal ToleranciaMonto { get; set; }
        public DateTime FechaCalculo { get; set; }
        public DateTime? FechaAprobacion { get; set; }
        public string? AprobadaPorId { get; set; }
        public string? ComentarioAprobacion { get; set; }
        [Timestamp]
        public byte[]? RowVersion { get; set; }
        public virtual Orden? Orden { get; set; }
        public virtual ICollection<DiferenciaConciliacionCompra> Diferencias { get; set; } = new List<DiferenciaConciliacionCompra>();
    }
}
