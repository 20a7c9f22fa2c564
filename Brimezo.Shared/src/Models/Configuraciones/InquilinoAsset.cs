/*
 * Stores one branding file for a tenant: Tipo tells which kind, and the row carries the file name,
 * the content type, the bytes and a content hash.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Configuraciones;

/// <summary>
/// Identidad visual por Franquicia (InquilinoId): logo y hoja de estilos.
/// </summary>
public class InquilinoAsset
{
    public Guid InquilinoAssetId { get; set; }
    public Guid InquilinoId { get; set; }
    public TipoActivo Tipo { get; set; }
    [Required]
    public string FileName { get; set; }
    public string? ContentType { get; set; }
    public byte[]? Content { get; set; }
    /// <summary>Huella del contenido.</summary>
    public string? Sha256 { get; set; }
    /// <summary>
    /// Nothing here sets this automatically; whoever writes the row supplies it.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}
