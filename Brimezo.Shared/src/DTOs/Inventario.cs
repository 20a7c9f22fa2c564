/*
 * Carries inventory operations and queries. Receptions from suppliers, transfers between
 * containers and adjustments inside one container are posted as line lists. Ledger entries,
 * per-container stock, lot and serial summaries, pending orders and shortage reports are read
 * back. The create shapes hold optional idempotency keys and dates, and each line either
 * references an existing lot or serial by id or describes a new one. Summary and detail shapes
 * return the Guid and int folio of the resulting transaction plus a cancelled flag.
 */
using System.ComponentModel.DataAnnotations;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Shared.DTOs;

public class CrearRecepcionDTO
{
    /// <summary>
    /// Nullable here, unlike in the expense DTOs, so a reception can be sent without a key.
    /// </summary>
    public Guid? IdempotencyKey { get; set; }
    public Guid? ProveedorClienteId { get; set; }
    public string? FacturaFolio { get; set; }
    public DateTime? FacturaFecha { get; set; }
    /// <summary>
    /// FacturaTotal is a non-nullable decimal, so it is 0 when not set, while the folio, date and
    /// XML id may be absent.
    /// </summary>
    public decimal FacturaTotal { get; set; }
    public Guid? FacturaIdXml { get; set; }
    public DateTime? Fecha { get; set; }
    /// <summary>
    /// Non-nullable, so an unset container arrives as Guid.Empty rather than null.
    /// </summary>
    public Guid ContenedorId { get; set; }
    public string? Comentarios { get; set; }
    public Guid? ReciboImportacionPaqueteId { get; set; }
    public Guid? OrdenCompraId { get; set; }
    public List<CrearRecepcionLineaDTO> Lineas { get; set; } = new();

    // Campos que usan los controladores del servidor.
    public Guid? ClienteProveedorId { get; set; }
    public Guid? UsuarioId { get; set; }
    public string? Comentario { get; set; }
    public string? ReceptorUsuarioId { get; set; }
    public string? AutorizadorUsuarioId { get; set; }
    public Guid? AlmacenId { get; set; }
}

public class CrearRecepcionLineaDTO
{
    public Guid ProductoId { get; set; }
    public decimal Cantidad { get; set; }
    public decimal CostoUnitario { get; set; }
    /// <summary>
    /// Per-line lot or serial data. TipoTracking is nullable, and Codigo and FechaCaducidad
    /// describe the lot or serial to record with the received quantity.
    /// </summary>
    public TipoTracking? TipoTracking { get; set; }
    public string? Codigo { get; set; }
    public DateTime? FechaCaducidad { get; set; }

    // Campos que usan los controladores del servidor.
    public int LineaIndex { get; set; }
    public Guid? CodigoSecuenciaId { get; set; }
    public Guid? LoteId { get; set; }
    public Guid? LoteSerialId { get; set; }
    public string? CodigoLoteSerie { get; set; }
    public Guid? UnidadMedidaOrigenId { get; set; }
    public List<string>? Series { get; set; }
    public decimal PrecioCosto { get; set; }
}

public class RecepcionResumenDTO
{
    public Guid TransaccionArticulosId { get; set; }
    /// <summary>
    /// Folio is an int number kept alongside the Guid key of the transaction.
    /// </summary>
    public int Folio { get; set; }
    public DateTime Fecha { get; set; }
    public string? ProveedorNombre { get; set; }
    public string? FacturaFolio { get; set; }
    public decimal FacturaTotal { get; set; }
    /// <summary>
    /// CantidadLineas counts lines, not units received.
    /// </summary>
    public int CantidadLineas { get; set; }
    public string? ContenedorNombre { get; set; }
    public string? AlmacenNombre { get; set; }
    public bool Cancelada { get; set; }

    // Campos que usan los controladores del servidor.
    public Guid TransaccionArticuloId { get; set; }
    public string? ConsecutivoCompuesto { get; set; }
    public Guid? AlmacenId { get; set; }
    public Guid? ProveedorClienteId { get; set; }
    public decimal CantidadTotal { get; set; }
    public decimal CantidadRecibida { get; set; }
    public string? Comentarios { get; set; }
    public string? Contenido { get; set; }
    public string? Estado { get; set; }
    public string? EstadoGeneral { get; set; }
    public string? NumeroControl { get; set; }
    public string? NumeroControlInterno { get; set; }
    public string? NumeroFactura { get; set; }
    public string? OrdenCompra { get; set; }
    public string? ReferenciaEntrada { get; set; }
    public string? Responsable { get; set; }
    public string? TelefonoResponsable { get; set; }
    public string? BookingOCEmpresa { get; set; }
    public DateTime? UltimaActualizacion { get; set; }
}

public class RecepcionDetalleDTO
{
    public Guid TransaccionArticulosId { get; set; }
    public int Folio { get; set; }
    public DateTime Fecha { get; set; }
    public Guid? ProveedorClienteId { get; set; }
    public string? ProveedorNombre { get; set; }
    public string? FacturaFolio { get; set; }
    public DateTime? FacturaFecha { get; set; }
    public decimal FacturaTotal { get; set; }
    public Guid? FacturaIdXml { get; set; }
    public Guid? ContenedorId { get; set; }
    public string? ContenedorNombre { get; set; }
    public string? AlmacenNombre { get; set; }
    public string? Comentarios { get; set; }
    public bool Cancelada { get; set; }
    public List<RecepcionLineaDetalleDTO> Lineas { get; set; } = new();

    // Campos que usan los controladores del servidor.
    public int CantidadLineas { get; set; }
    public decimal CantidadTotal { get; set; }
}

public class RecepcionLineaDetalleDTO
{
    public Guid DetalleId { get; set; }
    public Guid ProductoId { get; set; }
    public string ProductoNombre { get; set; }
    public decimal Cantidad { get; set; }
    public decimal CostoUnitario { get; set; }
    /// <summary>
    /// Both are nullable, so a line without a lot or serial leaves them empty.
    /// </summary>
    public Guid? LoteSerialId { get; set; }
    public string? LoteSerialCodigo { get; set; }

    // El detalle de la recepción también muestra el código del producto.
    public string? ProductoCodigo { get; set; }
}

public class ExistenciaProductoDTO
{
    public Guid ProductoId { get; set; }
    public Guid ContenedorId { get; set; }
    public string ContenedorNombre { get; set; }
    public Guid AlmacenId { get; set; }
    public string AlmacenNombre { get; set; }
    public decimal Cantidad { get; set; }
    public decimal CostoPromedio { get; set; }
    public DateTime UltimaActualizacion { get; set; }
}

public class KardexEntryDTO
{
    public Guid DetalleId { get; set; }
    public Guid TransaccionArticulosId { get; set; }
    public int Folio { get; set; }
    public DateTime Fecha { get; set; }
    public TipoDeOperacion TipoDeOperacion { get; set; }
    /// <summary>+1 entrada, -1 salida, 0 neutral (traspaso, ajuste neutral).</summary>
    public int Signo { get; set; }
    /// <summary>
    /// The direction lives in Signo, so a running balance adds Signo × Cantidad. For example, an
    /// exit of 3 with Signo -1 lowers it by 3, while a transfer with Signo 0 leaves the product
    /// total unchanged.
    /// </summary>
    public decimal Cantidad { get; set; }
    public decimal CostoUnitario { get; set; }
    /// <summary>
    /// Origin and destination are both nullable, because a movement may involve only one container.
    /// </summary>
    public Guid? ContenedorOrigenId { get; set; }
    public string? ContenedorOrigenNombre { get; set; }
    public Guid? ContenedorDestinoId { get; set; }
    public string? ContenedorDestinoNombre { get; set; }
    public Guid? LoteSerialId { get; set; }
    public string? LoteSerialCodigo { get; set; }
    /// <summary>
    /// Nullable, so a ledger entry may have no order behind it.
    /// </summary>
    public Guid? OrdenId { get; set; }
    public int? OrdenFolio { get; set; }
    public string? Comentarios { get; set; }
    public bool Cancelada { get; set; }
}

/// <summary>
/// Vista reducida de un producto, optimizada para el flujo de captura de inventario
/// (búsqueda en combo, list de recepciones, etc.) sin arrastrar todo el catálogo GET Producto.
/// </summary>
public class ProductoLiteDTO
{
    public Guid ProductoId { get; set; }
    public string Nombre { get; set; }
    public string? CodigoSKU { get; set; }
    public decimal Costo { get; set; }
    public bool Es_Servicio { get; set; }
    public bool Activo { get; set; }
    /// <summary>
    /// Non-nullable here, unlike the nullable tracking fields on create lines, so every product
    /// reports a tracking mode.
    /// </summary>
    public TipoTracking TrackingMode { get; set; }
    public Guid? ContenedorDefaultId { get; set; }
}

/// <summary>
/// Sugerencia de un lote/serial existente cuando el usuario está dando de alta una recepción
/// o traspaso, para que pueda reusar uno en vez de capturar uno nuevo desde cero.
/// </summary>
public class SugerenciaLoteSerial
{
    public Guid LoteSerialId { get; set; }
    public Guid ContenedorId { get; set; }
    public TipoTracking Tipo { get; set; }
    public string? Codigo { get; set; }
    /// <summary>
    /// Disponible and Sugerido are independent values. This class neither derives one from the
    /// other nor caps Sugerido at Disponible.
    /// </summary>
    public decimal Disponible { get; set; }
    public decimal Sugerido { get; set; }
    public DateTime FechaIngreso { get; set; }
    public DateTime? FechaCaducidad { get; set; }
}

public class CrearTraspasoDTO
{
    public Guid? IdempotencyKey { get; set; }
    /// <summary>
    /// Every line is moved from ContenedorOrigenId to ContenedorDestinoId. Both are non-nullable
    /// Guids, so an unset one is Guid.Empty.
    /// </summary>
    public Guid ContenedorOrigenId { get; set; }
    public Guid ContenedorDestinoId { get; set; }
    public DateTime? Fecha { get; set; }
    public string? Comentarios { get; set; }
    public List<CrearMovimientoLineaDTO> Lineas { get; set; } = new();
}

public class CrearAjusteDTO
{
    public Guid? IdempotencyKey { get; set; }
    /// <summary>
    /// Picks which kind of adjustment the lines represent within the single ContenedorId, unlike a
    /// transfer, which names two containers.
    /// </summary>
    public TipoDeOperacion TipoDeOperacion { get; set; }
    public Guid ContenedorId { get; set; }
    public DateTime? Fecha { get; set; }
    public string? Comentarios { get; set; }
    public List<CrearMovimientoLineaDTO> Lineas { get; set; } = new();
}

/// <summary>
/// Line shape shared by transfers and adjustments.
/// </summary>
public class CrearMovimientoLineaDTO
{
    public Guid ProductoId { get; set; }
    public decimal Cantidad { get; set; }
    /// <summary>Costo unitario (para entradas; ignorado en salidas).</summary>
    public decimal CostoUnitario { get; set; }
    /// <summary>
    /// A line either points at an existing lot or serial through LoteSerialId or describes a new
    /// one with the Nuevo fields. All four are nullable, and this class does not force a choice
    /// between them.
    /// </summary>
    public Guid? LoteSerialId { get; set; }
    public TipoTracking? NuevoTipoTracking { get; set; }
    public string? NuevoCodigo { get; set; }
    public DateTime? NuevaFechaCaducidad { get; set; }
}

public class MovimientoResumenDTO
{
    public Guid TransaccionArticulosId { get; set; }
    public int Folio { get; set; }
    public DateTime Fecha { get; set; }
    public TipoDeOperacion TipoDeOperacion { get; set; }
    public string? ContenedorOrigenNombre { get; set; }
    public string? ContenedorDestinoNombre { get; set; }
    public int CantidadLineas { get; set; }
    /// <summary>
    /// CantidadTotal is the decimal sum of units, while CantidadLineas is only a count of lines.
    /// </summary>
    public decimal CantidadTotal { get; set; }
    public string? Comentarios { get; set; }
    public bool Cancelada { get; set; }
}

public class LoteSerialResumenDTO
{
    public Guid LoteSerialId { get; set; }
    public TipoTracking Tipo { get; set; }
    public string? Codigo { get; set; }
    public DateTime FechaIngreso { get; set; }
    public DateTime? FechaCaducidad { get; set; }
    public decimal CostoUnitario { get; set; }
    public EstadoSerial EstadoSerial { get; set; }
    /// <summary>
    /// Nullable, so a lot or serial summary may have no current container.
    /// </summary>
    public Guid? ContenedorId { get; set; }
    public string? ContenedorNombre { get; set; }
    public decimal Cantidad { get; set; }

    // Campos que usan los controladores del servidor.
    public Guid? UbicacionId { get; set; }
    public decimal CantidadDisponible { get; set; }
}

/// <summary>
/// Stock actual frente al total pedido, agrupado por producto.
/// Faltante = StockActual - TotalPedido.
/// </summary>
public class FaltanteAlmacenDTO
{
    public Guid ProductoId { get; set; }
    /// <summary>
    /// Defaults to an empty string, so Nombre is never null after construction.
    /// </summary>
    public string Nombre { get; set; } = "";
    /// <summary>
    /// StockActual and TotalPedido are the only inputs of Faltante, which has no setter and is
    /// worked out on every read. Stock 5 against orders 8 gives -3, three units to buy, while 10
    /// against 8 gives 2.
    /// </summary>
    public decimal StockActual { get; set; }
    public decimal TotalPedido { get; set; }

    /// <summary>Negativo = faltan por comprar; cero o positivo = suficiente.</summary>
    public decimal Faltante => StockActual - TotalPedido;
}

/// <summary>
/// Una orden aún no aplicada al kardex ("Pendientes de enviar").
/// </summary>
public class OrdenPendienteDTO
{
    public Guid OrdenId { get; set; }
    public int FolioOrden { get; set; }
    public DateTime? FechaOrden { get; set; }
    /// <summary>
    /// Defaults to an empty string. FechaOrden may be null.
    /// </summary>
    public string Cliente { get; set; } = "";
    public int TotalArticulos { get; set; }
}

/// <summary>Resultado de aplicar en lote todas las órdenes en "Pendientes de enviar".</summary>
public class AplicarOrdenesPendientesResult
{
    /// <summary>
    /// Counts only: how many orders were applied and how many warnings were produced in total, with
    /// no per-order detail.
    /// </summary>
    public int OrdenesAplicadas { get; set; }
    public int TotalAdvertencias { get; set; }
}
