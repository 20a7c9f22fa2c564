/*
 * Carries the expense module between client and server. That covers catalogs of selectable options
 * for capture, recurring services with per-month state and past payments, and supplier invoices
 * with their cost distributions, payments, attached documents and journal entries, plus payroll
 * receipts. The save shapes GuardarGastoFacturaDTO and GuardarGastoPagoDTO hold only what a caller
 * sends, and the read shapes inherit them and add identifiers and computed amounts, so one type
 * serves both editing and display. GastosMesDTO bundles the services and invoices of one month.
 */
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Shared.DTOs;

/// <summary>Opción seleccionable del módulo de gastos.</summary>
public class GastoOpcionDTO
{
    public Guid Id { get; set; }
    public string? Nombre { get; set; }
    /// <summary>
    /// Optional link to another option's Id, so options can nest, while a root option has none.
    /// </summary>
    public Guid? PadreId { get; set; }
}

/// <summary>Catálogos y configuración disponibles para capturar gastos.</summary>
public class GastosCatalogosDTO
{
    public List<GastoOpcionDTO> Proveedores { get; set; } = new();
    public List<GastoOpcionDTO> Sucursales { get; set; } = new();
    public List<GastoOpcionDTO> Centros { get; set; } = new();
    public List<GastoOpcionDTO> Almacenes { get; set; } = new();
    public List<GastoOpcionDTO> Cuentas { get; set; } = new();
    public List<GastoOpcionDTO> Empleados { get; set; } = new();
    public ConfiguracionGastos Configuracion { get; set; } = new();
}

/// <summary>Servicio recurrente con estado calculado para un mes.</summary>
public class GastoServicioDTO
{
    public Guid ServicioRecurrenteId { get; set; }
    public string Nombre { get; set; }
    public TipoServicioRecurrente Tipo { get; set; }
    public string? Proveedor { get; set; }
    public string? Referencia { get; set; }
    public decimal MontoEstimado { get; set; }
    public string Moneda { get; set; }
    public FrecuenciaServicio Frecuencia { get; set; }
    public int? MesCobro { get; set; }
    public DateTime? VigenciaDesde { get; set; }
    public DateTime? VigenciaHasta { get; set; }
    /// <summary>
    /// Defaults to true, so a newly built service counts as active unless the caller says
    /// otherwise.
    /// </summary>
    public bool Activo { get; set; } = true;
    public string? Notas { get; set; }
    /// <summary>
    /// Defaults to 1, so a service built without a deadline day gets the first of the month. The
    /// value is a plain int with no range attribute, so nothing in this class limits it to real
    /// days.
    /// </summary>
    public int DiaLimitePago { get; set; } = 1;
    public Guid? EmpleadoId { get; set; }
    public Guid? ProveedorClienteId { get; set; }
    public Guid? SucursalId { get; set; }
    public Guid? CentroCostosId { get; set; }
    public Guid? AlmacenId { get; set; }
    public Guid? CuentaGastoId { get; set; }
    /// <summary>
    /// CorrespondeAlMes and VencimientoEstimado are the per-month state this DTO carries. They
    /// describe the month the service was evaluated for, not the service itself.
    /// </summary>
    public bool CorrespondeAlMes { get; set; }
    public DateTime? VencimientoEstimado { get; set; }
    public List<GastoPagoHistoricoDTO> PagosHistoricos { get; set; } = new();
}

/// <summary>Monto pagado de un servicio en un mes.</summary>
public class GastoPagoHistoricoDTO
{
    public Guid Id { get; set; }
    public Guid ServicioId { get; set; }
    public string Servicio { get; set; }
    public string Moneda { get; set; }
    public decimal Monto { get; set; }
    public DateTime Fecha { get; set; }
    public string? Comentarios { get; set; }
}

public class GastoDistribucionDTO
{
    public string Concepto { get; set; }
    public decimal Importe { get; set; }
    public Guid? CuentaContableId { get; set; }
    public Guid? SucursalId { get; set; }
    public Guid? CentroCostosId { get; set; }
    public Guid? AlmacenId { get; set; }
}

public class GuardarGastoFacturaDTO
{
    public TipoServicioRecurrente Tipo { get; set; }
    /// <summary>
    /// Non-nullable, so a caller that never assigns it sends Guid.Empty. The key identifies one
    /// logical save, so a resend of the same invoice reuses it and a new invoice needs a new one.
    /// </summary>
    public Guid IdempotencyKey { get; set; }
    /// <summary>
    /// Nullable, so an invoice can be saved without being tied to a recurring service.
    /// </summary>
    public Guid? ServicioRecurrenteId { get; set; }
    public Guid ProveedorClienteId { get; set; }
    public string? Contrato { get; set; }
    public string Folio { get; set; }
    public DateTime FechaEmision { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public DateTime PeriodoDesde { get; set; }
    public DateTime PeriodoHasta { get; set; }
    public bool DistribuirPorPeriodo { get; set; }
    public string Moneda { get; set; }
    /// <summary>
    /// All three exchange-rate fields are nullable, so an invoice can be saved with no rate at all.
    /// </summary>
    public decimal? TipoCambioMxn { get; set; }
    public string? FuenteTipoCambio { get; set; }
    public DateTime? FechaTipoCambio { get; set; }
    /// <summary>
    /// Subtotal and Impuestos are sent separately. Total appears only on the read shape
    /// GastoFacturaDTO.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal Impuestos { get; set; }
    public string? Notas { get; set; }
    /// <summary>
    /// Each distribution line has its own Importe and optional account, branch, cost-center and
    /// warehouse, so one invoice can be split over several of them. The list starts empty.
    /// </summary>
    public List<GastoDistribucionDTO> Distribuciones { get; set; } = new();
}

/// <summary>
/// Inherits every save field, so reading an invoice back yields something that can be edited and
/// resubmitted. The added members are identity, names and server-side figures.
/// </summary>
public class GastoFacturaDTO : GuardarGastoFacturaDTO
{
    public Guid FacturaProveedorId { get; set; }
    public string ProveedorNombre { get; set; }
    public string? ServicioNombre { get; set; }
    /// <summary>
    /// Total, Pagado, Saldo and DevengadoMes are plain stored values. This class computes none of
    /// them, so whoever fills it sets all four.
    /// </summary>
    public decimal Total { get; set; }
    public decimal Pagado { get; set; }
    public decimal Saldo { get; set; }
    public decimal DevengadoMes { get; set; }
    public bool Anulada { get; set; }
    public string? MotivoAnulacion { get; set; }
    public bool Contabilizada { get; set; }
    /// <summary>
    /// Payments, attached documents and journal entries of the invoice all start as empty lists,
    /// never null, after construction.
    /// </summary>
    public List<GastoPagoDTO> Pagos { get; set; } = new();
    public List<GastoDocumentoDTO> Documentos { get; set; } = new();
    public List<GastoPolizaDTO> Polizas { get; set; } = new();
}

public class GuardarGastoPagoDTO
{
    /// <summary>
    /// Same rule as the invoice key: Guid.Empty when unset, and one value per logical payment.
    /// </summary>
    public Guid IdempotencyKey { get; set; }
    public decimal Monto { get; set; }
    public DateTime Fecha { get; set; }
    public string? Referencia { get; set; }
    public string? Medio { get; set; }
    public Guid? CuentaSalidaId { get; set; }
    /// <summary>
    /// Optional exchange rate for this payment, held apart from the invoice's own rate.
    /// </summary>
    public decimal? TipoCambioMxn { get; set; }
    public string? FuenteTipoCambio { get; set; }
}

/// <summary>
/// Read shape of a payment. It adds the payment's Id and the cancellation flag and reason to what
/// was sent.
/// </summary>
public class GastoPagoDTO : GuardarGastoPagoDTO
{
    public Guid PagoProveedorId { get; set; }
    public bool Anulado { get; set; }
    public string? MotivoAnulacion { get; set; }
}

public class GastoDocumentoDTO
{
    public Guid Id { get; set; }
    /// <summary>
    /// Nullable link to a payment, so a document may belong to the invoice without any payment.
    /// </summary>
    public Guid? PagoProveedorId { get; set; }
    public string Nombre { get; set; }
    public string? ContentType { get; set; }
    /// <summary>
    /// Contenido is nullable and Bytes is stored separately, so a document can report its size
    /// while the content is left out.
    /// </summary>
    public byte[]? Contenido { get; set; }
    public long Bytes { get; set; }
}

public class GastosMesDTO
{
    public List<GastoServicioDTO> Servicios { get; set; } = new();
    public List<GastoFacturaDTO> Facturas { get; set; } = new();
}

public class GastoNominaDTO {
    public Guid ReciboId { get; set; }
    public Guid? EmpleadoId { get; set; }
    public string Empleado { get; set; }
    public string Uuid { get; set; }
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public decimal Percepciones { get; set; }
    public decimal Deducciones { get; set; }
    public decimal Neto { get; set; }
    /// <summary>
    /// Nullable, so a payroll receipt can be listed before it has any assignment.
    /// </summary>
    public GastoNominaAsignacion? Asignacion { get; set; }
}

public class GastoPolizaDTO {
    public Guid Id { get; set; }
    public string Clave { get; set; }
    public string Concepto { get; set; }
    public DateTime Fecha { get; set; }
    public bool Reversada { get; set; }
    public List<GastoLineaPolizaDTO> Lineas { get; set; } = new();
}

public class GastoLineaPolizaDTO {
    public Guid CuentaId { get; set; }
    /// <summary>
    /// Each journal line has separate Cargo and Abono amounts and the same optional branch,
    /// cost-center and warehouse dimensions as invoice distribution lines.
    /// </summary>
    public decimal Cargo { get; set; }
    public decimal Abono { get; set; }
    public string? Concepto { get; set; }
    public Guid? SucursalId { get; set; }
    public Guid? CentroCostosId { get; set; }
    public Guid? AlmacenId { get; set; }
}

public class GastoMotivoDTO {
    /// <summary>
    /// Body that holds only an optional reason text.
    /// </summary>
    public string? Motivo { get; set; }
}
