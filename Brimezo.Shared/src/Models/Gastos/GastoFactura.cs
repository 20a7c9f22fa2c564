/*
 * Models supplier expenses that extend existing invoices and payments. GastoFactura and GastoPago
 * use FacturaProveedorId and PagoProveedorId as their own keys. Distributions, documents and
 * accounting events carry FacturaProveedorId to group under an expense. ConfiguracionGastos holds
 * default accounts per tenant, and GastoNominaAsignacion holds the dimensions for a stamped
 * payroll receipt's journal entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Shared.Models.Gastos
{
    /// <summary>
    /// Extensión financiera de una factura de proveedor/servicio. La factura
    /// conserva el documento y el CFDI; esta ficha representa la obligación
    /// económica y el instante en que el gasto reconoce costo.
    /// </summary>
    public class GastoFactura
    {
        /// <summary>
        /// The invoice id is the key itself, so an invoice can have at most one expense row.
        /// </summary>
        [Key]
        public Guid FacturaProveedorId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid? ServicioRecurrenteId { get; set; }
        public TipoServicioRecurrente Tipo { get; set; }
        /// <summary>
        /// Three characters fit an ISO 4217 code, and the optional exchange rate to pesos comes
        /// with its source text and date.
        /// </summary>
        [MaxLength(3)] public string? Moneda { get; set; }
        public decimal? TipoCambioMxn { get; set; }
        [MaxLength(200)] public string? FuenteTipoCambio { get; set; }
        public DateTime? FechaTipoCambio { get; set; }
        public DateTime PeriodoDesde { get; set; }
        public DateTime PeriodoHasta { get; set; }
        /// <summary>
        /// DistribuirPorPeriodo is only stored here; nothing in this class spreads cost across the
        /// span from PeriodoDesde to PeriodoHasta.
        /// </summary>
        public bool DistribuirPorPeriodo { get; set; }
        public bool Anulada { get; set; }
        [MaxLength(500)] public string? MotivoAnulacion { get; set; }
        [MaxLength(1000)] public string? Notas { get; set; }
        [MaxLength(100)] public string? Contrato { get; set; }
        [MaxLength(64)] public string? ClaveDocumento { get; set; }
        public DateTime CreadaUtc { get; set; }

        public virtual FacturaProveedor? Factura { get; set; }
        /// <summary>
        /// Starts as an empty list, so lines can be added without a null check.
        /// </summary>
        public virtual List<GastoDistribucion> Distribuciones { get; set; } = new();
    }

    /// <summary>
    /// One slice of an expense, assigned to an optional account, branch, cost center and warehouse.
    /// Nothing here checks that the slices add up to the invoice, so a 1,000 invoice split into 600
    /// and 400 depends on the caller to keep the total.
    /// </summary>
    public class GastoDistribucion
    {
        [Key]
        public Guid GastoDistribucionId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid FacturaProveedorId { get; set; }
        [MaxLength(200)] public string? Concepto { get; set; }
        public decimal Importe { get; set; }
        public Guid? CuentaContableId { get; set; }
        public Guid? SucursalId { get; set; }
        public Guid? CentroCostosId { get; set; }
        public Guid? AlmacenId { get; set; }
    }

    /// <summary>
    /// Keyed by the payment id, so each PagoProveedor gets at most one expense extension. That
    /// extension adds the exchange rate, the source account, the payment medium and a sequence
    /// number.
    /// </summary>
    public class GastoPago
    {
        [Key]
        public Guid PagoProveedorId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid FacturaProveedorId { get; set; }
        public decimal? TipoCambioMxn { get; set; }
        [MaxLength(200)] public string? FuenteTipoCambio { get; set; }
        public Guid? CuentaSalidaId { get; set; }
        [MaxLength(80)] public string? Medio { get; set; }
        public int Secuencia { get; set; }
        public bool Anulado { get; set; }
        [MaxLength(500)] public string? MotivoAnulacion { get; set; }

        public virtual PagoProveedor? Pago { get; set; }
    }

    /// <summary>
    /// PagoProveedorId is optional, so a file can belong to the expense as a whole or to one
    /// payment; 64 characters fit a hex SHA-256 digest.
    /// </summary>
    public class GastoDocumento
    {
        [Key]
        public Guid GastoDocumentoId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid FacturaProveedorId { get; set; }
        public Guid? PagoProveedorId { get; set; }
        [MaxLength(150)] public string? Nombre { get; set; }
        [MaxLength(80)] public string? ContentType { get; set; }
        [MaxLength(64)] public string? Sha256 { get; set; }
        public byte[]? Contenido { get; set; }
        public DateTime CreadoUtc { get; set; }
    }

    /// <summary>
    /// Keyed by tenant, so each tenant has at most one set of default accounts, and any of those
    /// accounts may be unset.
    /// </summary>
    public class ConfiguracionGastos
    {
        [Key]
        public Guid InquilinoId { get; set; }
        public Guid? CuentaProveedoresId { get; set; }
        public Guid? CuentaAnticipadosId { get; set; }
        public Guid? CuentaPerdidaCambiariaId { get; set; }
        public Guid? CuentaGananciaCambiariaId { get; set; }
    }

    /// <summary>
    /// Links an expense to a journal entry under a text Clave of up to 100 characters.
    /// </summary>
    public class GastoEventoContable
    {
        [Key]
        public Guid GastoEventoContableId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid FacturaProveedorId { get; set; }
        [MaxLength(100)] public string Clave { get; set; }
        public Guid PolizaContableId { get; set; }
    }

    /// <summary>
    /// Dimensiones contables, en RRHH y multisucursal propuestas para un
    /// recibo de nómina timbrado. Se aplican al generar (o actualizar) su
    /// póliza.
    /// </summary>
    public class GastoNominaAsignacion
    {
        /// <summary>
        /// Keyed by the receipt id, so a stamped payroll receipt has at most one assignment.
        /// </summary>
        [Key]
        public Guid ReciboNominaTimbradoId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid? SucursalId { get; set; }
        public Guid? CentroCostosId { get; set; }
        public Guid? CuentaContableId { get; set; }
        /// <summary>
        /// Póliza existente a la que los totales (sueldo, cesantía/SAR e INFONAVIT)
        /// se traspasaron al seleccionarla, en vez de generar líneas propias.
        /// </summary>
        public Guid? PolizaExistenteId { get; set; }
        [MaxLength(500)] public string? Nota { get; set; }
        public DateTime ActualizadaUtc { get; set; }
    }
}
