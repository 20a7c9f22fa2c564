/*
 * Freight waybill payloads in two shapes: a read model with computed peso amounts and a save
 * request.
 */
using System;

namespace Brimezo.Shared.DTOs;

public class GuiaFleteDTO
{
    public Guid GuiaFleteId { get; set; }
    public Guid ProveedorClienteId { get; set; }
    public string? ProveedorNombre { get; set; }
    public string? NumeroGuia { get; set; }
    public DateTime? FechaEmbarque { get; set; }
    public decimal MontoUsd { get; set; }
    public decimal TipoCambio { get; set; }
    public decimal ConversionMxn { get; set; }
    public decimal EnvioPaqueteriaMxn { get; set; }
    public decimal TotalMxn { get; set; }
    public DateTime? FechaPago { get; set; }
    public bool Pagada { get; set; }
    public string? Notas { get; set; }
    public Guid? CajaChicaMovimientoId { get; set; }
}

/// <summary>
/// Omits ProveedorNombre, ConversionMxn and TotalMxn, which the read model carries, so those values
/// are filled in outside this request.
/// </summary>
public class GuardarGuiaFleteDTO
{
    public Guid? GuiaFleteId { get; set; }
    public Guid ProveedorClienteId { get; set; }
    public string? NumeroGuia { get; set; }
    public DateTime? FechaEmbarque { get; set; }
    public decimal MontoUsd { get; set; }
    public decimal TipoCambio { get; set; }
    public decimal EnvioPaqueteriaMxn { get; set; }
    public DateTime? FechaPago { get; set; }
    public bool Pagada { get; set; }
    public string? Notas { get; set; }
    public Guid? CajaChicaMovimientoId { get; set; }
}
