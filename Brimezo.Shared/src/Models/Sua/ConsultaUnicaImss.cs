/*
 * The log of each query file generated for the IMSS, and the kinds the missing-payroll query uses.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Sua;

/// <summary>Bitácora de cada archivo de consulta única generado para el IMSS.</summary>
public class ConsultaUnicaImss
{
    [Key]
    public Guid ConsultaUnicaImssId { get; set; }
    public Guid RegistroPatronalId { get; set; }
    public string? RegistroPatronalClave { get; set; }
    public DateTime FechaConsulta { get; set; }
    public string? UserId { get; set; }
    /// <summary>Consecutivos (o alias) incluidos, separados por coma.</summary>
    public string? ConsNos { get; set; }
    public int TotalEncontrados { get; set; }
    /// <summary>"PT" parte del trabajador, "NFI" nómina faltante.</summary>
    public string? Metodo { get; set; }
}

/// <summary>De qué consulta viene una ocurrencia registrada ante el IMSS.</summary>
public enum FuenteOcurrenciaImss
{
    NominaFaltantesIMSS
}

/// <summary>Cómo se arma el archivo de nómina faltante: detalle previo al 04 o masivo.</summary>
public enum TpMetodoMasivoFaltantesIMSS
{
    DetalleAntesDe04,
    Masivo
}
