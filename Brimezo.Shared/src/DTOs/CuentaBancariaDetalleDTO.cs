/*
 * Data shapes for one bank account's detail screen and for recording a statement balance cut-off.
 * RegistrarCorteCuentaBancariaDTO carries a date, a balance and an optional comment inbound.
 * CuentaBancariaDetalleDTO returns the account summary with its computed balance, the latest
 * statement balance and their difference, movement counts by status, and lists of recent
 * movements, statement imports and log entries, all filled in outside these classes.
 */
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Shared.DTOs;

public class RegistrarCorteCuentaBancariaDTO
{
    public DateTime Fecha { get; set; }
    public decimal Saldo { get; set; }
    public string? Comentario { get; set; }
    public byte[]? RowVersion { get; set; }
}

public class CuentaBancariaDetalleDTO
{
    public CuentaBancariaResumenDTO Cuenta { get; set; } = null!;
    public string Empresa { get; set; } = null!;
    public decimal SaldoCalculado { get; set; }
    public decimal? UltimoSaldoEstadoCuenta { get; set; }
    /// <summary>
    /// Nullable like UltimoSaldoEstadoCuenta, so it can stay null when no statement balance is
    /// known; nothing here derives it from SaldoCalculado.
    /// </summary>
    public decimal? DiferenciaSaldoEstadoCuenta { get; set; }
    public int TotalMovimientos { get; set; }
    public int MovimientosPendientes { get; set; }
    public int MovimientosConciliados { get; set; }
    public int MovimientosClasificados { get; set; }
    public int MovimientosIgnorados { get; set; }
    /// <summary>
    /// The lists start empty rather than null, so an account with no movements, imports or log
    /// entries still yields empty lists.
    /// </summary>
    public List<MovimientoBancarioDTO> MovimientosRecientes { get; set; } = new();
    public List<ImportacionCuentaBancariaDTO> Importaciones { get; set; } = new();
    public List<CuentaBancariaBitacoraDTO> Bitacora { get; set; } = new();
}
public class ImportacionCuentaBancariaDTO
{
    public Guid ImportacionEstadoCuentaId { get; set; }
    public string NombreArchivo { get; set; } = null!;
    public DateTime FechaImportacion { get; set; }
    public DateTime? PeriodoInicio { get; set; }
    public DateTime? PeriodoFin { get; set; }
    public decimal? SaldoInicial { get; set; }
    public decimal? SaldoFinal { get; set; }
    public int TotalMovimientos { get; set; }
    public int Pendientes { get; set; }
}
public class CuentaBancariaBitacoraDTO
{
    public Guid CuentaBancariaBitacoraId { get; set; }
    public AccionCuentaBancaria Accion { get; set; }
    public string? EstadoAnterior { get; set; }
    public string? EstadoNuevo { get; set; }
    public string? Comentario { get; set; }
    public DateTime Fecha { get; set; }
    public string? UsuarioId { get; set; }
    public string? Usuario { get; set; }
}
