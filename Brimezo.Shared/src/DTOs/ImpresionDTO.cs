/*
 * Defines the print-agent inputs checked by DataAnnotations attributes and the print-job row
 * returned to the client. A new agent is linked by the code it displays plus a name. It can later
 * be renamed or deactivated, and it receives jobs or test prints addressed by AgenteId and an
 * optional printer name. TrabajoImpresionDTO reports a job's state, error and its creation and
 * completion times.
 */
using System.ComponentModel.DataAnnotations;
using Brimezo.Shared.Impresion;

namespace Brimezo.Shared.DTOs;

/// <summary>Vincular un agente recién instalado usando el código que muestra en pantalla.</summary>
public class VincularAgenteInput
{
    /// <summary>
    /// The pattern on Codigo allows surrounding spaces, then four letters or digits, an optional
    /// hyphen and four more. So " ab12-CD34 " and "AB12CD34" pass, while "AB1-CD34" fails.
    /// </summary>
    [Required(ErrorMessage = "Captura el código que muestra el agente.")]
    [RegularExpression(@"^\s*[A-Za-z0-9]{4}-?[A-Za-z0-9]{4}\s*$", ErrorMessage = "El código tiene el formato XXXX-XXXX.")]
    public string Codigo { get; set; }

    [Required(ErrorMessage = "Ponle un nombre al equipo (ej. Caja 1)."), MaxLength(120)]
    public string Nombre { get; set; }
}

public class ActualizarAgenteInput
{
    [Required, MaxLength(120)] public string Nombre { get; set; }
    public bool Activo { get; set; } = true;
}

public class EnviarTrabajoImpresionInput
{
    public Guid AgenteId { get; set; }
    [MaxLength(260)] public string? Impresora { get; set; }   // null = predeterminada del equipo
    public FormatoImpresion Formato { get; set; }
    [Required, MaxLength(200)] public string Documento { get; set; }
    /// <summary>
    /// Required base64 text of the document, with no length limit set, unlike Documento.
    /// </summary>
    [Required] public string ContenidoBase64 { get; set; }
    /// <summary>
    /// Range rejects 0 and anything above 20. An unset value stays at the default of 1.
    /// </summary>
    [Range(1, 20)] public int Copias { get; set; } = 1;
}

public class PruebaImpresionInput
{
    public Guid AgenteId { get; set; }
    [MaxLength(260)] public string? Impresora { get; set; }
}

public class TrabajoImpresionDTO
{
    public Guid Id { get; set; }
    public Guid AgenteId { get; set; }
    public string Agente { get; set; }
    public string? Impresora { get; set; }
    public string Documento { get; set; }
    public FormatoImpresion Formato { get; set; }
    public int Copias { get; set; }
    public EstadoTrabajoImpresion Estado { get; set; }
    public string? Error { get; set; }
    public string? CreadoPor { get; set; }
    public DateTime CreadoUtc { get; set; }
    /// <summary>
    /// Nullable, so it stays null while the job has no completion time. Both times are UTC.
    /// </summary>
    public DateTime? CompletadoUtc { get; set; }
}
