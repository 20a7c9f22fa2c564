/*
 * Holds the result of a payment audit over a date range: summary counts, one entry per payment
 * with its alerts and possible duplicates, and under each payment the invoices it touches with
 * amounts from two sources side by side. Every list starts empty, so a freshly built object never
 * exposes null collections.
 */
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs;

public class AuditoriaPagosRespuestaDTO
{
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public int TotalPagos { get; set; }
    public decimal ImporteRecibido { get; set; }
    public int PagosConAlerta { get; set; }
    public int PosiblesDuplicados { get; set; }
    public int PagosSinFactura { get; set; }
    public int FacturasSobrepagadas { get; set; }

    public List<PagoFacturaAuditoriaDTO> Pagos { get; set; } = new();

    // Campos que llena la auditoría de pagos por factura.
    public List<PagoFacturaAuditoriaDTO> Filas { get; set; } = new();
    public int TotalFacturasRevisadas { get; set; }
    public int TotalSinFacturaLigada { get; set; }
    public int TotalConAlertas { get; set; }
}

public class PagoFacturaAuditoriaDTO
{
    public Guid PagoId { get; set; }
    public int FolioPago { get; set; }
    public DateTime? FechaPago { get; set; }
    public string ClienteNombre { get; set; } = string.Empty;
    public string ClienteRfc { get; set; } = string.Empty;
    public decimal TotalPagado { get; set; }
    public string FormaPago { get; set; } = string.Empty;
    public string CuentaBancaria { get; set; } = string.Empty;
    public Guid? ComplementoPagoUuid { get; set; }
    public bool PosibleDuplicado { get; set; }

    /// <summary>
    /// Guids of the other payments this one is flagged against.
    /// </summary>
    public List<Guid> DuplicadoCon { get; set; } = new();
    public List<string> Alertas { get; set; } = new();
    public List<PagoFacturaAuditoriaDetalleDTO> Facturas { get; set; } = new();

    // Campos que llena la auditoría de pagos por factura.
    public string GrupoCobro { get; set; } = string.Empty;
    public Guid? ClienteId { get; set; }
    public Brimezo.Shared.Models.Ordenes.ModalidaddePago Modalidad { get; set; }
    public decimal ImportePagadoTotal { get; set; }
    public string FirmaFacturasPago { get; set; } = string.Empty;
    public Guid? OrdenId { get; set; }
    public Guid? FacturaOrdenId { get; set; }
    public Guid FacturaId { get; set; }
    public string SerieFolio { get; set; } = string.Empty;
    public string UUID { get; set; } = string.Empty;
    public DateTime? FechaCreacionFactura { get; set; }
    public decimal TotalFactura { get; set; }
    public decimal? PendienteActual { get; set; }
    public string FirmaFactura { get; set; } = string.Empty;
    public string Estatus { get; set; } = string.Empty;
    public List<PagoAuditoriaDTO> Pagos { get; set; } = new();
}

public class PagoFacturaAuditoriaDetalleDTO
{
    public Guid FacturaUuid { get; set; }
    public string SerieFolio { get; set; } = string.Empty;
    /// <summary>
    /// ImporteEnBrimezo and ImporteEnRep sit beside the EnDetalleBrimezo, EnRep and
    /// CoincideConRep flags for the same invoice.
    /// </summary>
    public decimal ImporteEnBrimezo { get; set; }
    public decimal ImporteEnRep { get; set; }
    /// <summary>
    /// TotalFactura and SaldoCalculado are nullable, unlike TotalAplicado, so either may be absent
    /// for an invoice.
    /// </summary>
    public decimal? TotalFactura { get; set; }
    public decimal TotalAplicado { get; set; }
    public decimal? SaldoCalculado { get; set; }
    public bool EnDetalleBrimezo { get; set; }
    public bool EnRep { get; set; }
    public bool CoincideConRep { get; set; }
    public bool Sobrepagada { get; set; }
    public bool CfdiDisponible { get; set; }
}

/// <summary>Otro pago aplicado a la misma factura, con la observación que lo marca.</summary>
public class PagoAuditoriaDTO
{
    public Guid PagoId { get; set; }
    public string GrupoCobro { get; set; } = string.Empty;
    public DateTime? FechaPago { get; set; }
    public Brimezo.Shared.Models.Ordenes.ModalidaddePago Modalidad { get; set; }
    public decimal ImportePagado { get; set; }
    public string Observacion { get; set; } = string.Empty;
    public List<string> Alertas { get; set; } = new();
}
