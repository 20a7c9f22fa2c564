/*
 * Carries a tenant asset both ways. An upload sends the type, file name and raw byte content,
 * while the summary returns metadata instead: the SHA-256 hash as a string, the update time and
 * the size in bytes.
 */
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Shared.DTOs;

public class InquilinoAssetUploadDTO
{
    public TipoActivo Tipo { get; set; }
    public string FileName { get; set; }
    public string? ContentType { get; set; }
    public byte[]? Content { get; set; }
}

public class InquilinoAssetSummaryDTO
{
    public TipoActivo Tipo { get; set; }
    public string FileName { get; set; }
    public string? ContentType { get; set; }
    public string Sha256 { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int SizeBytes { get; set; }
}
