/*
 * Bank-reconciliation payloads: importing a statement file and its outcome, the imported
 * movements, a per-import summary, requests and results for generating pólizas and applying
 * classification rules, the rules themselves, and a per-account classification total. Requests
 * that act on an import take its id plus an optional movement id. States come from the Estado,
 * AplicaA and Accion enums in the conciliation models.
 */
using Brimezo.Shared.Models.Conciliacion;
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs;

public class ImportarEstadoCuentaDTO
{
    public Guid? CuentasBancariasId { get; set; }
    public string? NombreArchivo { get; set; }
    /// <summary>
    /// The file travels as base64 text beside its name; these and the account id are all nullable,
    /// so nothing here guarantees a file was sent.
    /// </summary>
    public string? ContenidoBase64 { get; set; }
    public bool SoloVistaPrevia { get; set; }
}

public class ImportarEstadoCuentaResultadoDTO
{
    /// <summary>
    /// Nullable, unlike the id in ImportacionResumenDTO.
    /// </summary>
    public Guid? ImportacionEstadoCuentaId { get; set; }
    public string FormatoDetectado { get; set; }
    public int MovimientosEnArchivo { get; set; }
    public int MovimientosNuevos { get; set; }
    public int MovimientosDuplicados { get; set; }
    /// <summary>
    /// Depositos and Retiros count movements; SumaDepositos and SumaRetiros hold their amounts.
    /// </summary>
    public int Depositos { get; set; }
    public int Retiros { get; set; }
    public decimal SumaDepositos { get; set; }
    public decimal SumaRetiros { get; set; }
    public DateTime? PeriodoInicio { get; set; }
    public DateTime? PeriodoFin { get; set; }
    /// <summary>
    /// Errores, Advertencias and VistaPrevia start empty, so callers can read them without null
    /// checks.
    /// </summary>
    public List<string> Errores { get; set; } = new();
    public List<string> Advertencias { get; set; } = new();
    public List<MovimientoBancarioDTO> VistaPrevia { get; set; } = new();
}

public class MovimientoBancarioDTO
{
    public Guid MovimientoBancarioId { get; set; }
    public Guid ImportacionEstadoCuentaId { get; set; }
    public string NumeroMovimiento { get; set; }
    public DateTime Fecha { get; set; }
    public int CodigoTransaccion { get; set; }
    public string Concepto { get; set; }
    /// <summary>
    /// Retiro, Deposito and Saldo are each nullable, so any of them may be missing on a movement.
    /// </summary>
    public decimal? Retiro { get; set; }
    public decimal? Deposito { get; set; }
    public decimal? Saldo { get; set; }
    public bool EsCheque { get; set; }
    public string? RfcDetectado { get; set; }
    public string? NombreDetectado { get; set; }
    public string? CveRastreo { get; set; }
    public string? Referencia { get; set; }
    public string? FoliosDetectados { get; set; }
    public string? CuentaContraparte { get; set; }
    public string? BancoContraparte { get; set; }
    public EstadoMovimientoBancario Estado { get; set; }
    public string? MotivoIgnorado { get; set; }
    /// <summary>
    /// The payment, account and póliza links are all nullable, so any of them may be absent.
    /// </summary>
    public Guid? PagoId { get; set; }
    public int? FolioPago { get; set; }
    public bool PagoTimbrado { get; set; }
    public Guid? CuentaContableId { get; set; }
    public string? CuentaContableNombre { get; set; }
    public Guid? PolizaContableId { get; set; }
    public int? PolizaNumero { get; set; }
    public bool EsDuplicado { get; set; }
}

public class ImportacionResumenDTO
{
    public Guid ImportacionEstadoCuentaId { get; set; }
    public string NombreArchivo { get; set; }
    public DateTime FechaImportacion { get; set; }
    public string CuentaNombre { get; set; }
    public Guid? CuentasBancariasId { get; set; }
    public DateTime? PeriodoInicio { get; set; }
    public DateTime? PeriodoFin { get; set; }

    /// <summary>
    /// Counts by state come first, then deposit amounts by state, then counts of complementos and
    /// pólizas.
    /// </summary>
    public int TotalMovimientos { get; set; }
    public int DepositosPendientes { get; set; }
    public int Conciliados { get; set; }
    public int Ignorados { get; set; }
    public int Clasificados { get; set; }
    public int Pendientes { get; set; }

    public decimal SumaDepositos { get; set; }
    public decimal SumaRetiros { get; set; }
    public decimal DepositosConciliadosMonto { get; set; }
    public decimal DepositosClasificadosMonto { get; set; }
    public decimal DepositosIgnoradosMonto { get; set; }
    public decimal DepositosPendientesMonto { get; set; }

    public int ComplementosTimbrados { get; set; }
    public int ComplementosPendientes { get; set; }
    public int PolizasPendientes { get; set; }

    // Campos que usan los controladores del servidor.
    public decimal? SaldoInicial { get; set; }
    public decimal? SaldoFinal { get; set; }
}

public class GenerarPolizasDTO
{
    public Guid ImportacionEstadoCuentaId { get; set; }
    /// <summary>
    /// Same shape as AplicarReglasDTO: a required import id and an optional movement id.
    /// </summary>
    public Guid? MovimientoBancarioId { get; set; }
}

public class GenerarPolizasResultadoDTO
{
    public int Generadas { get; set; }
    public int Omitidas { get; set; }
    public List<string> Avisos { get; set; } = new();

    // Campos que usan los controladores del servidor.
    public int Encabezados { get; set; }
    public int Movimientos { get; set; }
    public int Depositos { get; set; }
    public int Retiros { get; set; }
    public int Omitidos { get; set; }
}

public class ReglaClasificacionDTO
{
    public Guid ReglaClasificacionBancariaId { get; set; }
    public string Patron { get; set; }
    public AplicaAMovimiento AplicaA { get; set; }
    public AccionReglaClasificacion Accion { get; set; }
    public Guid? CuentaContableId { get; set; }
    public string? CuentaContableNombre { get; set; }
    /// <summary>
    /// The read model adds the account's name and number, which the save request leaves out and
    /// sends only the id.
    /// </summary>
    public string? CuentaContableNumero { get; set; }
    public string? Motivo { get; set; }
    public bool Activa { get; set; }
    public int Prioridad { get; set; }

    // Campos que usan los controladores del servidor.
    public string? CuentaContable { get; set; }
}

public class GuardarReglaClasificacionDTO
{
    public Guid? ReglaClasificacionBancariaId { get; set; }
    public string Patron { get; set; }
    public AplicaAMovimiento AplicaA { get; set; }
    public AccionReglaClasificacion Accion { get; set; }
    public Guid? CuentaContableId { get; set; }
    public string? Motivo { get; set; }
    /// <summary>
    /// New rules default to active; Prioridad starts at zero.
    /// </summary>
    public bool Activa { get; set; } = true;
    public int Prioridad { get; set; }
}

public class AplicarReglasDTO
{
    public Guid ImportacionEstadoCuentaId { get; set; }
    public Guid? MovimientoBancarioId { get; set; }
}

public class AplicarReglasResultadoDTO
{
    /// <summary>
    /// Three counts from one rules run: classified, ignored and unmatched movements.
    /// </summary>
    public int Clasificados { get; set; }
    public int Ignorados { get; set; }
    public int SinCoincidencia { get; set; }
}

/// <summary>
/// One row per account: movement count and total amount, with the account fields nullable.
/// </summary>
public class ResumenClasificacionDTO
{
    public Guid? CuentaContableId { get; set; }
    public string? CuentaNumero { get; set; }
    public string? CuentaNombre { get; set; }
    public int Movimientos { get; set; }
    public decimal Total { get; set; }

    // Campos que usan los controladores del servidor.
    public Guid? UsoCFDIId { get; set; }
    public string? Etiqueta { get; set; }
}
