/*
 * Carries data for bank-movement reconciliation, purchase matching with supplier payables,
 * payments and returns, order accounting settings and checks, quotes and company bank accounts.
 * Every type is a plain property bag with no behavior, so the only logic lies in initializers and
 * validation attributes. Lists start as empty lists, so a newly built object never has a null
 * collection. Strings initialized with null! are still null at runtime until assigned.
 * ConciliacionCompraDetalleDTO nests most of the purchase-matching types into one payload. Several
 * request types also carry an IdempotencyKey or a RowVersion byte array next to their data.
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.DTOs
{
    /// <summary>
    /// One per-client line of a payment summary: Pagos is an integer count and Total a decimal
    /// amount, and both sit beside the client id and name.
    /// </summary>
    public class ResumenClientePagoDTO
    {
        public Guid ClienteId { get; set; }
        /// <summary>
        /// The null! initializer only silences the nullable warning, so this property holds null
        /// until a value is assigned.
        /// </summary>
        public string ClienteNombre { get; set; } = null!;
        public int Pagos { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>
    /// Holds two separate breakdowns of the same summary, one by accounting account and one by
    /// client; both lists start empty, so consumers can iterate without null checks.
    /// </summary>
    public class ResumenDetalleDTO
    {
        public List<ResumenClasificacionDTO> PorCuentaContable { get; set; } = new();
        public List<ResumenClientePagoDTO> PorCliente { get; set; } = new();

        // Campos que usan los controladores del servidor.
        public List<ResumenClasificacionDTO> Clasificacion { get; set; } = new();
        public List<ResumenClientePagoDTO> Clientes { get; set; } = new();
    }

    /// <summary>
    /// FolioOrden is always present, while FacturaOrdenId and FacturaFolio are nullable, so a
    /// suggested document can point at an order that has no invoice yet.
    /// </summary>
    public class DocumentoSugeridoDTO
    {
        // Orden/Cotización = FUENTE DE OPERACIÓN (folio, lo que ve el operador).
        public Guid OrdenId { get; set; }
        public Guid? FacturaOrdenId { get; set; }   // null si aún no se factura
        public int FolioOrden { get; set; }          // Orden.FolioOrden (operativo)
        public string? FacturaFolio { get; set; }    // FacturaOrden.Folio
        public decimal Total { get; set; }        // total de la orden/factura
        public decimal Pendiente { get; set; }        // saldo pendiente de la orden
        public decimal ImporteAsignado { get; set; }
    }

    /// <summary>
    /// Tipo and Confianza are the only non-nullable classifiers. The payment fields (PagoId through
    /// ClienteNombre) and the rule fields (ReglaId, AccionRegla, CuentaContableNombre) are all
    /// nullable, so one suggestion can carry either group, both or neither.
    /// </summary>
    public class SugerenciaConciliacionDTO
    {
        public Guid MovimientoBancarioId { get; set; }
        public TipoSugerenciaConciliacion Tipo { get; set; }
        public ConfianzaSugerencia Confianza { get; set; }
        public string? Motivo { get; set; }

        public Guid? PagoId { get; set; }
        public int? FolioPago { get; set; }
        public DateTime? FechaPago { get; set; }
        public decimal? MontoPago { get; set; }
        public Guid? ClienteId { get; set; }
        public string? ClienteNombre { get; set; }
        /// <summary>
        /// Starts empty, so a suggestion without documents serializes as an empty list rather than
        /// null.
        /// </summary>
        public List<DocumentoSugeridoDTO> Documentos { get; set; } = new();

        // Regla de clasificación que propuso la sugerencia y su acción.
        public Guid? ReglaId { get; set; }
        public Brimezo.Shared.Models.Conciliacion.AccionReglaClasificacion? AccionRegla { get; set; }
        public string? CuentaContableNombre { get; set; }
    }

    /// <summary>
    /// Both ids are non-nullable Guids, so unlike a suggestion, this request always names exactly
    /// one movement and one payment.
    /// </summary>
    public class ConciliarMovimientoDTO
    {
        public Guid MovimientoBancarioId { get; set; }
        public Guid PagoId { get; set; }
        /// <summary>True si el usuario acepta la ayuda "aprender de conciliaciones anteriores".</summary>
        public bool AprenderContraparte { get; set; }
    }

    /// <summary>
    /// Only the movement id is needed; Motivo is optional and may stay null.
    /// </summary>
    public class IgnorarMovimientoDTO
    {
        public Guid MovimientoBancarioId { get; set; }
        public string? Motivo { get; set; }
    }

    /// <summary>
    /// PagoId, FolioPago and Monto are non-nullable here, unlike in SugerenciaConciliacionDTO.
    /// FechaPago, OrdenId and FolioOrden can each be null independently.
    /// </summary>
    public class ComplementoPendienteDTO
    {
        public Guid PagoId { get; set; }
        public int FolioPago { get; set; }
        public DateTime? FechaPago { get; set; }
        public decimal Monto { get; set; }
        public string ClienteNombre { get; set; } = null!;
        /// <summary>Orden asociada — null si el pago no tiene orden.</summary>
        public Guid? OrdenId { get; set; }
        public int? FolioOrden { get; set; }
        /// <summary>
        /// Si true, el comprobante de pago ya fue timbrado.
        /// </summary>
        public bool Timbrado { get; set; }
    }
/// <summary>
/// The two tolerances have no initializer and start at 0, while DiasAlertaVencimiento starts at 7.
/// A JSON payload that omits that field leaves 7 in place, because System.Text.Json keeps
/// initializer values for missing properties.
/// </summary>
public class ConfiguracionConciliacionCompraDTO
    {
        public decimal ToleranciaCantidad { get; set; }
        public decimal ToleranciaMonto { get; set; }

        // Alertas de vencimiento de cuentas por pagar (Compras).
        public int DiasAlertaVencimiento { get; set; } = 7;
    }

    /// <summary>
    /// [Required] on a non-nullable Guid is always satisfied, because a value type is never null.
    /// Of the three attributes here, only the one on Folio can fail validation, when Folio is null,
    /// empty or whitespace.
    /// </summary>
    public class RegistrarFacturaProveedorDTO
    {
        [System.ComponentModel.DataAnnotations.Required]
        public Guid ProveedorClienteId { get; set; }

        public Guid? CfdiComprobanteId { get; set; }
        public string? UuidCfdi { get; set; }
        public string? Serie { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Folio { get; set; } = null!;
        /// <summary>
        /// Both defaults read DateTime.Today (local date, midnight) when the object is constructed.
        /// An instance built on any day gets a due date 30 days after that day, and the two are not
        /// linked afterward, so changing FechaEmision later does not move FechaVencimiento.
        /// </summary>
        public DateTime FechaEmision { get; set; } = DateTime.Today;
        public DateTime FechaVencimiento { get; set; } = DateTime.Today.AddDays(30);
        /// <summary>
        /// Subtotal, Impuestos and Total are three independent values; this type computes none of
        /// them from the others.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal Impuestos { get; set; }
        public decimal Total { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public Guid IdempotencyKey { get; set; }

        /// <summary>
        /// Orders and receipts are listed at invoice level here, while each line can also point at
        /// one order and one receipt of its own; all three lists start empty.
        /// </summary>
        public List<Guid> OrdenIds { get; set; } = new();
        public List<Guid> RecepcionIds { get; set; } = new();
        public List<RegistrarFacturaProveedorLineaDTO> Lineas { get; set; } = new();
    }

    /// <summary>
    /// Every reference on a line is nullable, so a line can name no order, receipt or product and
    /// carry only Descripcion. Total is sent as its own value: for 2 units at 50 with 16 of tax,
    /// the parts add to 116, but nothing here sets Total from them.
    /// </summary>
    public class RegistrarFacturaProveedorLineaDTO
    {
        public Guid? OrdenId { get; set; }
        public Guid? TransaccionRecepcionId { get; set; }
        public Guid? ProductoId { get; set; }
        public string? Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal ImporteImpuestos { get; set; }
        public decimal Total { get; set; }

        // Campos que usan los controladores del servidor.
        public string ConceptoSAT { get; set; } = string.Empty;
        public string UnidadSAT { get; set; } = string.Empty;
        public decimal ValorUnitario { get; set; }
        public decimal Importe { get; set; }
        public decimal Descuento { get; set; }
        public Guid? CuentaContableSugeridaId { get; set; }
        public Guid? CCOSugeridoId { get; set; }
    }

    /// <summary>
    /// Single payload for one purchase order's matching view. It repeats the tolerance and alert
    /// settings from ConfiguracionConciliacionCompraDTO and carries the ordered, received and
    /// invoiced totals with the pending balance. It also nests payables, comparison lines,
    /// invoices, differences, events, audit rows, linkable receipts and returnable lots.
    /// </summary>
    public class ConciliacionCompraDetalleDTO
    {
        public Guid OrdenId { get; set; }
        public int FolioCotizacion { get; set; }
        public DateTime? FechaCotizacion { get; set; }
        public int FolioOrden { get; set; }
        public DateTime? FechaOrden { get; set; }
        public Guid ProveedorClienteId { get; set; }
        public string? Proveedor { get; set; }
        public EstadoCompraOrden EstadoOperativo { get; set; }
        public EstadoFinancieroCompra EstadoFinanciero { get; set; }
        public decimal ToleranciaCantidad { get; set; }
        public decimal ToleranciaMonto { get; set; }
        public int DiasAlertaVencimiento { get; set; }
        public decimal TotalOrdenado { get; set; }
        public decimal TotalRecibido { get; set; }
        public decimal TotalFacturado { get; set; }
        public decimal SaldoPendiente { get; set; }
        /// <summary>
        /// A single optional payable id sits next to the CuentasPorPagar list, so the detail can
        /// carry several payables and still single one out.
        /// </summary>
        public Guid? CuentaPorPagarId { get; set; }
        public List<CuentaPorPagarResumenDTO> CuentasPorPagar { get; set; } = new();
        public List<LineaComparacionCompraDTO> Lineas { get; set; } = new();
        public List<FacturaProveedorResumenDTO> Facturas { get; set; } = new();
        public List<DiferenciaConciliacionCompraDTO> Diferencias { get; set; } = new();
        public List<EventoCompraOrdenDTO> EventosOperativos { get; set; } = new();
        public List<AuditoriaCompraDTO> Auditoria { get; set; } = new();
        // Recepciones disponibles para vincular (para el modal Registrar factura).
        public List<RecepcionVinculableDTO> Recepciones { get; set; } = new();
        // Lotes ya recibidos disponibles para devolver (para el modal Devolver producto).
        public List<LoteDisponibleDevolucionDTO> LotesDisponibles { get; set; } = new();
    }

    /// <summary>
    /// Adds no members and inherits every public member of LineaComparacionCompra, so any change to
    /// that model's members also changes this contract.
    /// </summary>
    public class LineaComparacionCompraDTO : LineaComparacionCompra
    {
    }

    /// <summary>
    /// Both dates are non-nullable here, whereas CuentaPorPagarResumenDTO allows a null
    /// FechaVencimiento.
    /// </summary>
    public class FacturaProveedorResumenDTO
    {
        public Guid FacturaProveedorId { get; set; }
        public string? UuidCfdi { get; set; }
        public string? Folio { get; set; }
        public DateTime FechaEmision { get; set; }
        public DateTime FechaVencimiento { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Impuestos { get; set; }
        public decimal Total { get; set; }
        public EstadoFacturaProveedor Estado { get; set; }
    }

    /// <summary>
    /// The id is named CuentasPorPagarId (plural), while ConciliacionCompraDetalleDTO uses
    /// CuentaPorPagarId. Serializers bind by name, so the two properties are not interchangeable.
    /// Estado reuses EstadoFinancieroCompra, the enum also used for the order's financial state.
    /// </summary>
    public class CuentaPorPagarResumenDTO
    {
        public Guid CuentasPorPagarId { get; set; }
        public string? FacturaFolio { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public decimal Importe { get; set; }
        public decimal Saldo { get; set; }
        public EstadoFinancieroCompra Estado { get; set; }
        public List<PagoProveedorResumenDTO> Pagos { get; set; } = new();

        // Campos que usan los controladores del servidor.
        public Guid? ProveedorClienteId { get; set; }
        public decimal ImporteOriginal { get; set; }
        public DateTime? FechaEmision { get; set; }
    }

    /// <summary>
    /// UsuarioId is a string rather than a Guid, matching UsuarioDecisionId and the audit rows.
    /// </summary>
    public class PagoProveedorResumenDTO
    {
        public Guid PagoProveedorId { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Importe { get; set; }
        public string? Referencia { get; set; }
        public string? Comentario { get; set; }
        public string? UsuarioId { get; set; }
    }

    /// <summary>
    /// Expected and real values are paired, so a shortage of 10 ordered against 8 received travels
    /// as CantidadEsperada 10 and CantidadReal 8. The three decision fields are nullable, so a
    /// difference can be sent with no decision recorded.
    /// </summary>
    public class DiferenciaConciliacionCompraDTO
    {
        public Guid DiferenciaConciliacionCompraId { get; set; }
        public Guid? ProductoId { get; set; }
        public string? Producto { get; set; }
        public TipoDiferenciaCompra Tipo { get; set; }
        public EstadoDecisionDiferencia Estado { get; set; }
        public string? Descripcion { get; set; }
        public decimal CantidadEsperada { get; set; }
        public decimal CantidadReal { get; set; }
        public decimal MontoEsperado { get; set; }
        public decimal MontoReal { get; set; }
        public DateTime? FechaDecision { get; set; }
        public string? UsuarioDecisionId { get; set; }
        public string? ComentarioDecision { get; set; }
    }

    /// <summary>
    /// Estado has no initializer, so an omitted value arrives as the enum's zero value. Comentario
    /// carries [Required] and is the only validated field.
    /// </summary>
    public class DecisionDiferenciaCompraDTO
    {
        public EstadoDecisionDiferencia Estado { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Comentario { get; set; } = null!;
    }

    /// <summary>
    /// Has the same type, quantity and amount fields as DiferenciaConciliacionCompraDTO, without
    /// the id and decision fields. ProductoId is optional, so an incident need not name a product.
    /// </summary>
    public class RegistrarIncidenciaConciliacionCompraDTO
    {
        public Guid? ProductoId { get; set; }
        public TipoDiferenciaCompra Tipo { get; set; }
        public decimal CantidadEsperada { get; set; }
        public decimal CantidadReal { get; set; }
        public decimal MontoEsperado { get; set; }
        public decimal MontoReal { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Comentario { get; set; } = null!;
    }

    /// <summary>
    /// GenerarCuentaPorPagar reads true unless the caller sets it to false. IdempotencyKey carries
    /// no [Required] here, unlike in RegistrarFacturaProveedorDTO.
    /// </summary>
    public class AprobarConciliacionCompraDTO
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string Comentario { get; set; } = null!;
        public bool GenerarCuentaPorPagar { get; set; } = true;
        public Guid IdempotencyKey { get; set; }
    }

    public class ComentarioCompraDTO
    {
        [System.ComponentModel.DataAnnotations.Required]
        public string Comentario { get; set; } = null!;
    }

    /// <summary>
    /// Fecha defaults to today's local date at construction. Importe has no initializer and starts
    /// at 0.
    /// </summary>
    public class RegistrarPagoProveedorDTO
    {
        public Guid IdempotencyKey { get; set; }
        public DateTime Fecha { get; set; } = DateTime.Today;
        public decimal Importe { get; set; }
        public string? Referencia { get; set; }
        public string? Comentario { get; set; }

        // Campos que usan los controladores del servidor.
        public decimal Monto { get; set; }
        public DateTime? FechaPago { get; set; }
        public Guid? BancoId { get; set; }
        public string? CuentaBancoCodigo { get; set; }
        public string? NumeroComprobante { get; set; }
        public string? Notes { get; set; }
        public string? Detalle { get; set; }
    }

    /// <summary>
    /// A return names one ContenedorId for all of its lines and can optionally point at a recorded
    /// difference. Motivo is the only [Required] field.
    /// </summary>
    public class RegistrarDevolucionProveedorDTO
    {
        public Guid IdempotencyKey { get; set; }
        public Guid ContenedorId { get; set; }
        public Guid? DiferenciaConciliacionCompraId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        public string Motivo { get; set; } = null!;
        public List<RegistrarDevolucionProveedorLineaDTO> Lineas { get; set; } = new();
    }

    /// <summary>
    /// Each line has its own optional LoteSerialId and a unit cost. The type holds no line total.
    /// </summary>
    public class RegistrarDevolucionProveedorLineaDTO
    {
        public Guid ProductoId { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }
        public Guid? LoteSerialId { get; set; }
    }

    /// <summary>
    /// A receipt offered for linking; its id is what the invoice request's RecepcionIds and
    /// TransaccionRecepcionId hold.
    /// </summary>
    public class RecepcionVinculableDTO
    {
        public Guid TransaccionArticulosId { get; set; }
        public int Folio { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>
    /// Carries ProductoId, ContenedorId and LoteSerialId, the same three ids that a return request
    /// and its lines take. Disponible is a decimal quantity, so fractional amounts are allowed.
    /// </summary>
    public class LoteDisponibleDevolucionDTO
    {
        public Guid LoteSerialId { get; set; }
        public Guid ProductoId { get; set; }
        public Guid ContenedorId { get; set; }
        public string? Codigo { get; set; }
        public decimal Disponible { get; set; }
        public Brimezo.Shared.Models.Inventario.TipoTracking Tipo { get; set; }

        // Campos que usan los controladores del servidor.
        public string? Lote { get; set; }
        public Guid? AlmacenId { get; set; }
        public decimal DisponibleDevolucion { get; set; }
    }

    /// <summary>
    /// Previous and new states are free strings rather than enums, so an audit row can record any
    /// state name.
    /// </summary>
    public class AuditoriaCompraDTO
    {
        public TipoAccionAuditoriaCompra Accion { get; set; }
        public string? EstadoAnterior { get; set; }
        public string? EstadoNuevo { get; set; }
        public DateTime Fecha { get; set; }
        public string? UsuarioId { get; set; }
        public string? Comentario { get; set; }
    }



    /// <summary>
    /// Configuración contable de las órdenes: el interruptor global y la cuenta
    /// asignada a cada operación.
    /// </summary>
    public class ContabilidadConfigDTO
    {
        /// <summary>false = shadow mode (sin pólizas).</summary>
        public bool ContabilidadOrdenesActiva { get; set; }
        /// <summary>
        /// Nullable, so a configuration that has never been activated carries no timestamp.
        /// </summary>
        public DateTime? ActivadaUtc { get; set; }
        public List<AsignacionContableDTO> Asignaciones { get; set; } = new();
    }

    public class AsignacionContableDTO
    {
        public string Llave { get; set; } = null!;              // 'costo_servicio'
        public Guid? CuentasContablesId { get; set; }           // null = sin asignar
        /// <summary>
        /// A decimal account number, the same type used for NumeroCuentaContable on bank accounts.
        /// </summary>
        public decimal? Numero { get; set; }                    // del catálogo
        public string Nombre { get; set; } = null!;             // resuelto del catálogo
        /// <summary>
        /// Marks assignments that must have an account; with CuentasContablesId null it identifies
        /// a required slot that is still empty.
        /// </summary>
        public bool Requerida { get; set; }
    }

    /// <summary>
    /// Here CuentasContablesId is non-nullable, unlike in AsignacionContableDTO, so this request
    /// can set an account but cannot express "unassigned".
    /// </summary>
    public class GuardarAsignacionContableDTO
    {
        public string Llave { get; set; } = null!;
        public Guid CuentasContablesId { get; set; }
    }

    /// <summary>Resultado de un sincronizador por lotes (el endpoint se invoca en bucle).</summary>
    public class SincronizacionLoteResultadoDTO
    {
        /// <summary>
        /// Three plain integer counts with no relation enforced between them; Errores starts empty
        /// and collects one string per reported error.
        /// </summary>
        public int Saltar { get; set; }
        public int Procesados { get; set; }
        public int Total { get; set; }
        public List<string> Errores { get; set; } = new();
    }

    // ── Verificador de consistencia ──────────────────────────────────────────
    public class VerificadorFilaDTO
    {
        public Guid OrdenId { get; set; }
        public int FolioOrden { get; set; }
        public string Cliente { get; set; } = null!;
        public bool Cancelada { get; set; }
        /// <summary>
        /// The calculated and accounting debts sit side by side with Diferencia and a free-text
        /// Causa. None of these values is derived inside this type.
        /// </summary>
        public decimal AdeudoCalculado { get; set; }
        public decimal AdeudoContable { get; set; }
        public decimal Diferencia { get; set; }
        public string Causa { get; set; } = null!;

        // Campos que usan los controladores del servidor.
        public decimal ClientesCargo { get; set; }
        public string? Flags { get; set; }
    }

    /// <summary>
    /// Activa is sent alongside three balances and the accounting debt, with the movement rows that
    /// back them; the list starts empty.
    /// </summary>
    public class EstadoCuentaOrdenDTO
    {
        public bool Activa { get; set; }
        public decimal SaldoClientes { get; set; }
        public decimal SaldoCuentasOrden { get; set; }
        public decimal SaldoAnticipos { get; set; }
        public decimal AdeudoContable { get; set; }
        public List<MovimientoContableOrdenDTO> Movimientos { get; set; } = new();

        // Campos que usan los controladores del servidor.
        public Guid OrdenId { get; set; }
        public decimal TotalFacturado { get; set; }
        public decimal TotalPagado { get; set; }
        public decimal Saldo { get; set; }
        public decimal IvaGeneradoFactura { get; set; }
        public decimal IvaCausadoAlCobrar { get; set; }
        public decimal RetIsrAlPagar { get; set; }
        public List<PagoOrdenDTO> Pagos { get; set; } = new();
    }

    /// <summary>
    /// Every row carries both Cargo and Abono. Origen and CuentaNombre are non-nullable strings
    /// initialized with null!.
    /// </summary>
    public class MovimientoContableOrdenDTO
    {
        public DateTime? Fecha { get; set; }
        public int NumeroPoliza { get; set; }
        public string Origen { get; set; } = null!;
        public string? Concepto { get; set; }
        public decimal CuentaNumero { get; set; }
        public string CuentaNombre { get; set; } = null!;
        public decimal Cargo { get; set; }
        public decimal Abono { get; set; }
    }

    /// <summary>
    /// Aggregate counts and totals are carried next to the per-order rows they summarize.
    /// </summary>
    public class VerificadorResultadoDTO
    {
        public int TotalOrdenes { get; set; }
        public int ConDiferencia { get; set; }
        public int PolizasDesbalanceadas { get; set; }
        public decimal AdeudoCalculadoTotal { get; set; }
        public decimal AdeudoContableTotal { get; set; }
        public List<VerificadorFilaDTO> Filas { get; set; } = new();

        // Campos que usan los controladores del servidor.
        public int Ordenes { get; set; }
    }


    // Fila del pipeline de cotizaciones.
    public class CotizacionPipelineDTO
    {
        public Guid OrdenId { get; set; }
        public int FolioCotizacion { get; set; }
        public int FolioOrden { get; set; }

        // Cliente del prospecto
        public Shared.Models.ClienteModel.ClienteProveedor ClienteProveedor { get; set; }
        /// <summary>
        /// Name and email travel as flat strings beside the customer-or-supplier kind.
        /// </summary>
        public string? ClienteNombre { get; set; }
        public string? ClienteEmail { get; set; }

        // Fechas del pipeline
        public DateTime? FechaCotizacion { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public DateTime? FechaOrden { get; set; }

        // Valor (dinero) e indicadores
        public decimal Total { get; set; }
        /// <summary>
        /// Aceptada, Cancelada and EsBorrador are independent booleans rather than one state, so a
        /// row can carry any combination of them.
        /// </summary>
        public bool Aceptada { get; set; }
        public bool Cancelada { get; set; }
        public bool EsBorrador { get; set; }
        public int CantidadArticulos { get; set; }

        // Auditoría: quién creó la cotización
        public string? CreadoPorNombre { get; set; }
    }

    // Resultado de la verificación de duplicados en la captura del prospecto.
    public class CotizacionExistenteDTO
    {
        /// <summary>
        /// A subset of CotizacionPipelineDTO fields, returned when a matching quote already exists
        /// for the prospect being captured.
        /// </summary>
        public Guid OrdenId { get; set; }
        public int FolioCotizacion { get; set; }
        public DateTime? FechaCotizacion { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public decimal Total { get; set; }
        public string? CreadoPorNombre { get; set; }
    }

    // Petición para enviar una cotización por correo.
    public class EnviarCotizacion2DTO
    {
        /// <summary>
        /// Only OrdenId is non-nullable; the recipient, subject and message can each be left null.
        /// </summary>
        public Guid OrdenId { get; set; }
        public string? Destinatario { get; set; }
        public string? Asunto { get; set; }
        public string? Mensaje { get; set; }
    }

    // Avance de una cotización en captura.
    public class ActualizarCotizacionActividadDTO
    {
        /// <summary>
        /// OrdenId and ClienteId are nullable, so progress can be reported before a quote or client
        /// exists. PasoActual is an integer step number.
        /// </summary>
        public Guid CotizacionActividadId { get; set; }
        public Guid? OrdenId { get; set; }
        public Guid? ClienteId { get; set; }
        public int PasoActual { get; set; }
        public int CantidadArticulos { get; set; }
        public decimal TotalEstimado { get; set; }
    }

    /// <summary>
    /// The read form of a capture activity adds the user name, folio, client name, start and
    /// last-activity times, and the two per-viewer flags EsPropia and PuedeAbrir.
    /// </summary>
    public class CotizacionActividadDTO
    {
        public Guid CotizacionActividadId { get; set; }
        public string UsuarioNombre { get; set; } = null!;

        public Guid? OrdenId { get; set; }
        public int? FolioCotizacion { get; set; }

        public Guid? ClienteId { get; set; }
        public string? ClienteNombre { get; set; }

        public int PasoActual { get; set; }
        public int CantidadArticulos { get; set; }
        public decimal TotalEstimado { get; set; }

        public DateTime IniciadaEnUtc { get; set; }
        public DateTime UltimaActividadUtc { get; set; }

        public bool EsPropia { get; set; }
        public bool PuedeAbrir { get; set; }
    }

    public class CotizacionActividadCambioDTO
    {
        /// <summary>
        /// Tipo is a plain string, and the class's ACTUALIZADA and FINALIZADA constants give the
        /// values to compare it with. Being const, those values are compiled into every caller that
        /// uses them.
        /// </summary>
        public string Tipo { get; set; } = null!;
        public Guid CotizacionActividadId { get; set; }
        /// <summary>
        /// A separate flag, so a change can say whether the pipeline list needs reloading,
        /// independently of Tipo.
        /// </summary>
        public bool RefrescarPipeline { get; set; }

        public const string ACTUALIZADA = "actualizada";
        public const string FINALIZADA = "finalizada";
    }

    /// <summary>
    /// Carries only the role name.
    /// </summary>
    public class CrearRolDTO
    {
        public string Nombre { get; set; } = null!;
    }

    // ── CSF del cliente (Constancia de Situación Fiscal) ──
    public class CsfUploadDTO
    {
        /// <summary>
        /// The whole file travels in memory as one byte array; System.Text.Json writes a byte[] as
        /// a Base64 string.
        /// </summary>
        public string FileName { get; set; } = null!;
        public string? ContentType { get; set; }
        public byte[] Content { get; set; } = null!;
    }

    /// <summary>
    /// Every field is nullable. PersonaMoral is a bool?, so "unknown" stays distinct from false.
    /// </summary>
    public class CsfClienteDataDTO
    {
        public string? Rfc { get; set; }
        public string? Curp { get; set; }
        public string? Nombres { get; set; }
        public string? PrimerApellido { get; set; }
        public string? SegundoApellido { get; set; }
        public string? NombreCompleto { get; set; }
        public string? RazonSocial { get; set; }
        public bool? PersonaMoral { get; set; }
        public string? RegimenFiscalCodigo { get; set; }
        public string? RegimenFiscalDescripcion { get; set; }
        public CsfDireccionDTO? Direccion { get; set; }
    }

    public class CsfDireccionDTO
    {
        /// <summary>
        /// Numeric address parts are int?, so each can be absent independently of the text fields.
        /// </summary>
        public int? CodigoPostal { get; set; }
        public string? Estado { get; set; }
        public string? Municipio { get; set; }
        public string? Localidad { get; set; }
        public string? Colonia { get; set; }
        public string? TipoVialidad { get; set; }
        public string? Calle { get; set; }
        public int? NumeroExterior { get; set; }
        public int? NumeroInterior { get; set; }
        public string? EntreCalle { get; set; }
        public string? YCalle { get; set; }
    }

    /// <summary>
    /// Metadata of a stored client document only; unlike CsfUploadDTO, it has no file content.
    /// </summary>
    public class ClienteDocumentoDTO
    {
        public Guid ClienteDocumentoId { get; set; }
        public Brimezo.Shared.Models.ClienteModel.TipoDocumentoCliente Tipo { get; set; }
        public string FileName { get; set; } = null!;
        public string? ContentType { get; set; }
        public DateTime FechaDeSubida { get; set; }
    }

    // ========================= Cuentas bancarias =========================

    public class CuentaBancariaEmpresaDTO
    {
        /// <summary>
        /// Groups bank accounts by tenant; EsEmpresaActual marks the group that belongs to the
        /// current company.
        /// </summary>
        public Guid InquilinoId { get; set; }
        public string? Empresa { get; set; }
        public bool EsEmpresaActual { get; set; }
        public List<CuentaBancariaResumenDTO> Cuentas { get; set; } = new();
    }

    public class CuentaBancariaResumenDTO
    {
        /// <summary>
        /// RowVersion appears on this summary, on the save request and on the state-change request,
        /// so a client can send back the value it read.
        /// </summary>
        public Guid CuentasBancariasId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; } = null!;
        public string NumeroCuenta { get; set; } = null!;
        public string Clabe { get; set; } = null!;
        public Shared.Models.CuentasparaBancos.TipodeCuentaBancaria TipoCuenta { get; set; }
        public bool ChequeAutomatico { get; set; }
        public bool SiguienteChequeAutomatico { get; set; }
        public int NumeroCheque { get; set; }
        public bool ConciliarConBanco { get; set; }
        public Guid BancosId { get; set; }
        public string? Banco { get; set; }
        public Guid CuentasContablesId { get; set; }
        public string? CuentaContable { get; set; }
        public decimal? NumeroCuentaContable { get; set; }
        public Guid MonedaId { get; set; }
        public string? Moneda { get; set; }
        public Shared.Models.CuentasparaBancos.EstadoCuentaBancaria Estado { get; set; }
        public Shared.Models.CuentasparaBancos.PropositoCuentaBancaria Proposito { get; set; }
        public bool EsPredeterminada { get; set; }
        public decimal SaldoInicial { get; set; }
        public DateTime? FechaSaldoInicial { get; set; }
        public DateTime? FechaUltimaConciliacion { get; set; }
        public decimal? SaldoUltimaConciliacion { get; set; }
        /// <summary>
        /// SaldoCalculado is non-nullable, while the statement balance and its difference are
        /// nullable and can be absent together.
        /// </summary>
        public decimal SaldoCalculado { get; set; }
        public decimal? UltimoSaldoEstadoCuenta { get; set; }
        public decimal? DiferenciaSaldoEstadoCuenta { get; set; }
        public int TotalMovimientos { get; set; }
        public int MovimientosPendientes { get; set; }
        public DateTime? FechaUltimoMovimiento { get; set; }
        public DateTime? FechaCierre { get; set; }
        public string? MotivoCierre { get; set; }
        public byte[]? RowVersion { get; set; }
    }

    /// <summary>
    /// The catalog lists hold model entities directly rather than DTOs.
    /// </summary>
    public class CuentaBancariaCatalogosDTO
    {
        public List<Shared.Models.CuentasparaBancos.Bancos> Bancos { get; set; } = new();
        public List<Shared.Models.CuentasparaBancos.CuentasContables> CuentasContables { get; set; } = new();
        public List<Shared.Models.Sat.Moneda> Monedas { get; set; } = new();
    }

    public class GuardarCuentaBancariaDTO
    {
        /// <summary>
        /// Nullable, unlike the summary's CuentasBancariasId, so the same request shape can arrive
        /// with or without an existing account id.
        /// </summary>
        public Guid? CuentasBancariasId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; } = null!;
        public string NumeroCuenta { get; set; } = null!;
        public string Clabe { get; set; } = null!;
        public Shared.Models.CuentasparaBancos.TipodeCuentaBancaria TipoCuenta { get; set; }
        public bool ChequeAutomatico { get; set; }
        public bool SiguienteChequeAutomatico { get; set; }
        public int NumeroCheque { get; set; }
        public bool ConciliarConBanco { get; set; }
        public Guid BancosId { get; set; }
        public Guid CuentasContablesId { get; set; }
        public Guid MonedaId { get; set; }
        /// <summary>
        /// There is no Estado field here; the state is carried by CambiarEstadoCuentaBancariaDTO
        /// instead.
        /// </summary>
        public Shared.Models.CuentasparaBancos.PropositoCuentaBancaria Proposito { get; set; }
        public bool EsPredeterminada { get; set; }
        public decimal SaldoInicial { get; set; }
        public DateTime? FechaSaldoInicial { get; set; }
        public byte[]? RowVersion { get; set; }
        /// <summary>Nota asociada al cambio de la cuenta.</summary>
        public string? Comentario { get; set; }
    }

    /// <summary>
    /// Carries the new state, an optional comment and the RowVersion the client read.
    /// </summary>
    public class CambiarEstadoCuentaBancariaDTO
    {
        public Shared.Models.CuentasparaBancos.EstadoCuentaBancaria Estado { get; set; }
        public string? Comentario { get; set; }
        public byte[]? RowVersion { get; set; }
    }
}
