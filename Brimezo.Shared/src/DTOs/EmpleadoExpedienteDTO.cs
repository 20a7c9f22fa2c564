/*
 * Contracts for an employee's document file: a summary row with document counts, the full file
 * with its document list, per-document metadata, and an upload carrying the raw bytes. Metadata
 * and upload are separate types, so listing documents never carries file content.
 */
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Shared.DTOs;

public class EmpleadoExpedienteResumenDTO
{
    public Guid EmpleadoId { get; set; }

    public int NumEmpleado { get; set; }

    public string NombreEmpleado { get; set; } = null!;

    public int TotalDocumentos { get; set; }

    /// <summary>
    /// Counts required document types that are covered, a separate figure from TotalDocumentos.
    /// </summary>
    public int TiposRequeridosCompletos { get; set; }
}

public class EmpleadoExpedienteDTO
{
    public Guid EmpleadoId { get; set; }

    public int NumEmpleado { get; set; }

    public string NombreEmpleado { get; set; } = null!;

    /// <summary>
    /// Starts empty, so an employee with no uploads yields an empty list rather than null.
    /// </summary>
    public List<EmpleadoDocumentoDTO> Documentos { get; set; } = new();
}

public class EmpleadoDocumentoDTO
{
    public Guid EmpleadoDocumentoId { get; set; }

    public TipoDocumentoEmpleado Tipo { get; set; }

    public string FileName { get; set; } = null!;

    public string ContentType { get; set; } = null!;

    public long TamanoBytes { get; set; }

    public DateTime FechaDeSubida { get; set; }
}

public class EmpleadoDocumentoUploadDTO
{
    public string FileName { get; set; } = null!;

    public string ContentType { get; set; } = null!;

    public byte[] Content { get; set; } = null!;
}
