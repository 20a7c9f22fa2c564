/*
 * Petty-cash payloads: a balance summary, a movement row for listings, a query result bundling
 * both with counts, a save request and a cost-center entry.
 */
using System;
using System.Collections.Generic;
using Brimezo.Shared.Models.CajaChica;

namespace Brimezo.Shared.DTOs;

public class CajaChicaSaldoDTO
{
    public decimal TotalEntradas { get; set; }
    public decimal TotalGastos { get; set; }
    public decimal TotalAjustes { get; set; }
    public decimal Saldo { get; set; }
    public DateTime? UltimoMovimiento { get; set; }
}

public class CajaChicaMovimientoDTO
{
    public Guid CajaChicaMovimientoId { get; set; }
    public TipoMovimientoCaja Tipo { get; set; }
    public string? Persona { get; set; }
    public string? Concepto { get; set; }
    public Guid? CentroCostosId { get; set; }
    public string? CentroCostosNombre { get; set; }
    public int? Dias { get; set; }
    public string? Semana { get; set; }
    public bool EsGasolina { get; set; }
    public decimal Monto { get; set; }
    public DateTime FechaPago { get; set; }
    public string? Comentario { get; set; }
    public string? OrigenImportacion { get; set; }
}

public class CajaChicaConsultaDTO
{
    public CajaChicaSaldoDTO Saldo { get; set; }
    public int TotalRegistros { get; set; }
    public decimal TotalFiltrado { get; set; }
    /// <summary>
    /// Movimientos starts empty, while Saldo has no initializer and stays null until assigned.
    /// </summary>
    public List<CajaChicaMovimientoDTO> Movimientos { get; set; } = new();
}

public class GuardarMovimientoCajaDTO
{
    /// <summary>
    /// Nullable here, while the listing DTO's id is not.
    /// </summary>
    public Guid? CajaChicaMovimientoId { get; set; }
    public TipoMovimientoCaja Tipo { get; set; } = TipoMovimientoCaja.Gasto;
    /// <summary>
    /// Defaults are set at construction: a new request is a Gasto dated the local current day at
    /// midnight.
    /// </summary>
    public DateTime FechaPago { get; set; } = DateTime.Today;
    public string? Persona { get; set; }
    public string? Concepto { get; set; }
    public Guid? CentroCostosId { get; set; }
    public int? Dias { get; set; }
    public string? Semana { get; set; }
    public bool EsGasolina { get; set; }
    public decimal Monto { get; set; }
    public string? Comentario { get; set; }
}

public class CentroCostosDTO
{
    public Guid CentroCostosId { get; set; }
    public string Nombre { get; set; }
    public bool Activo { get; set; }
}
