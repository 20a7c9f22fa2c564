/*
 * Per-tenant switch for order accounting; InquilinoId is the key, so each tenant has at most one
 * row.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Contabilidad;

public class ConfiguracionContabilidad
{
    [Key]
    public Guid InquilinoId { get; set; }
    public bool ContabilidadOrdenesActiva { get; set; }
    /// <summary>
    /// Nullable, so a row that was never activated can leave the time and the user empty.
    /// </summary>
    public DateTime? ActivadaUtc { get; set; }
    public string? ActivadaPorUserId { get; set; }
}
