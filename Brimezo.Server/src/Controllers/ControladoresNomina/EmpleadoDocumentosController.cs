/*
 * Serves an employee's personnel file over HTTP: a per-company summary list, one employee's
 * documents, and upload, download and delete of a single document. Every action first resolves the
 * caller's company through ObtenerInquilinoId, and every query here filters by that company.
 * Uploads are validated in memory. The bytes are then written to ArchivosRepositorio before the
 * database row, and the stored file is removed again if the row cannot be saved. Deletes run the
 * other way, removing the row before the stored file. Downloads read the bytes back by the row's
 * ArchivoId and check the stored file's company a second time.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Server.Controllers.ControladoresNomina;

[ApiController]
[Route("api/Empleados/{empleadoId:guid}/Documentos")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class EmpleadoDocumentosController : ControllerBase
{
    /// <summary>
    /// This is 10 × 1024 × 1024 = 10,485,760 bytes. ValidarArchivo rejects only content longer than
    /// this, so a file of exactly this size passes.
    /// </summary>
    private const int TamanoMaximo = 10 * 1024 * 1024;
    /// <summary>
    /// Matched against the extension of the file name, ignoring case, so "CV.PDF" is accepted like
    /// "cv.pdf".
    /// </summary>
    private static readonly HashSet<string> ExtensionesPermitidas = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf",
        ".doc",
        ".docx",
        ".jpg",
        ".jpeg",
        ".png"
    };

    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> userManager;

    public EmpleadoDocumentosController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
    {
        this.context = context;
        this.userManager = userManager;
    }

    /// <summary>
    /// The leading "/" replaces the controller's route prefix, so this action takes no empleadoId.
    /// </summary>
    [HttpGet("/api/Empleados/Expedientes")]
    public async Task<ActionResult<List<EmpleadoExpedienteResumenDTO>>> GetExpedientes()
    {
        var inquilinoId = await ObtenerInquilinoId();
        if (inquilinoId == null) return Unauthorized();

        // Lists only active employees, sorted by first name and then paternal surname, with both
        // counts computed inside the same database query. TotalDocumentos counts every document.
        // TiposRequeridosCompletos counts distinct types other than Otro: two documents of one
        // type, one of another and one Otro give 4 and 2.
        var resumenes = await context.Empleados
            .Where(x => x.InquilinoId == inquilinoId.Value && x.Activo)
            .OrderBy(x => x.Nombre)
            .ThenBy(x => x.Ap_Paterno)
            .Select(x => new
            {
                x.EmpleadoId,
                x.Num_Empleado,
                x.Nombre,
                x.Ap_Paterno,
                x.Ap_Materno,
                TotalDocumentos = context.EmpleadoDocumentos.Count(d => d.InquilinoId == inquilinoId.Value && d.EmpleadoId == x.EmpleadoId),
                TiposRequeridosCompletos = context.EmpleadoDocumentos
                    .Where(d => d.InquilinoId == inquilinoId.Value && d.EmpleadoId == x.EmpleadoId && d.Tipo != TipoDocumentoEmpleado.Otro)
                    .Select(d => d.Tipo)
                    .Distinct()
                    .Count()
            })
            .ToListAsync();

        // The full name is built in memory after the query has returned its rows.
        return resumenes.Select(x => new EmpleadoExpedienteResumenDTO
        {
            EmpleadoId = x.EmpleadoId,
            NumEmpleado = x.Num_Empleado,
            NombreEmpleado = ConstruirNombreCompleto(x.Nombre, x.Ap_Paterno, x.Ap_Materno),
            TotalDocumentos = x.TotalDocumentos,
            TiposRequeridosCompletos = x.TiposRequeridosCompletos
        }).ToList();
    }

    [HttpGet]
    public async Task<ActionResult<EmpleadoExpedienteDTO>> Get(Guid empleadoId)
    {
        var inquilinoId = await ObtenerInquilinoId();
        if (inquilinoId == null) return Unauthorized();

        // Unlike the summary list, this lookup ignores Activo, so an inactive employee's file can
        // still be opened. An employee of another company yields 404.
        var empleado = await context.Empleados
            .Where(x => x.EmpleadoId == empleadoId && x.InquilinoId == inquilinoId.Value)
            .Select(x => new
            {
                x.EmpleadoId,
                x.Num_Empleado,
                x.Nombre,
                x.Ap_Paterno,
                x.Ap_Materno
            })
            .FirstOrDefaultAsync();

        if (empleado == null) return NotFound();

        return new EmpleadoExpedienteDTO
        {
            EmpleadoId = empleado.EmpleadoId,
            NumEmpleado = empleado.Num_Empleado,
            NombreEmpleado = ConstruirNombreCompleto(empleado.Nombre, empleado.Ap_Paterno, empleado.Ap_Materno),
            Documentos = await ObtenerDocumentos(empleadoId, inquilinoId.Value)
        };
    }

    /// <summary>
    /// The type arrives as a route integer, and binding accepts any int, so undefined values such
    /// as 99 are rejected with 400 here.
    /// </summary>
    [HttpPost("{tipo:int}")]
    public async Task<ActionResult<EmpleadoDocumentoDTO>> Post(Guid empleadoId, TipoDocumentoEmpleado tipo, [FromBody] EmpleadoDocumentoUploadDTO dto)
    {
        if (!Enum.IsDefined(typeof(TipoDocumentoEmpleado), tipo))
        {
            return BadRequest("El tipo de documento no es valido.");
        }

        // Runs before any database call, so a malformed upload costs no queries.
        var validacionArchivo = ValidarArchivo(dto);
        if (validacionArchivo != null) return BadRequest(validacionArchivo);

        var inquilinoId = await ObtenerInquilinoId();
        if (inquilinoId == null) return Unauthorized();

        // Checked before anything is stored, so no file is written for an unknown or foreign
        // employee.
        var empleadoPertenece = await EmpleadoPerteneceAInquilino(empleadoId, inquilinoId.Value);
        if (!empleadoPertenece) return NotFound();

        // Drops any directory part, so "docs/cv.pdf" becomes "cv.pdf"; the same result was already
        // checked in ValidarArchivo.
        var nombreArchivo = Path.GetFileName(dto.FileName);
        // The random GUID keeps names distinct when the same file is uploaded twice for one
        // employee.
        var nombreEnRepositorio = $"empleado_{empleadoId:N}_{Guid.NewGuid():N}_{nombreArchivo}";
        Guid archivoId;
        using (var stream = new MemoryStream(dto.Content))
        {
            // The file is stored first because the row needs the returned ArchivoId.
            archivoId = ArchivosRepositorio.GuardarMemoryStream(stream, nombreEnRepositorio, inquilinoId.Value);
        }

        var documento = new EmpleadoDocumento
        {
            EmpleadoDocumentoId = Guid.NewGuid(),
            EmpleadoId = empleadoId,
            InquilinoId = inquilinoId.Value,
            Tipo = tipo,
            NombreArchivo = nombreArchivo,
            ContentType = ObtenerContentType(nombreArchivo, dto.ContentType),
            TamanoBytes = dto.Content.LongLength,
            ArchivoId = archivoId,
            FechaDeSubida = DateTime.Now
        };

        // If the row cannot be saved, the file stored above is removed so it is not left without a
        // row. `throw;` then rethrows the original exception.
        try
        {
            context.EmpleadoDocumentos.Add(documento);
            await context.SaveChangesAsync();
        }
        catch
        {
            ArchivosRepositorio.EliminarArchivoPorId(archivoId);
            throw;
        }

        return ToDTO(documento);
    }

    [HttpGet("{documentoId:guid}/Contenido")]
    public async Task<ActionResult> Descargar(Guid empleadoId, Guid documentoId)
    {
        var inquilinoId = await ObtenerInquilinoId();
        if (inquilinoId == null) return Unauthorized();

        // Document id, employee id and company must all match, so a real document id under another
        // employee's route returns 404.
        var documento = await context.EmpleadoDocumentos
            .FirstOrDefaultAsync(x => x.EmpleadoDocumentoId == documentoId && x.EmpleadoId == empleadoId && x.InquilinoId == inquilinoId.Value);
        if (documento == null) return NotFound();

        var archivo = ArchivosRepositorio.ObtenerArchivo(documento.ArchivoId);
        // The stored file's own company is compared again, and missing bytes are treated as not
        // found.
        if (archivo == null || archivo.InquilinoId != inquilinoId.Value || archivo.ArchivoEnBytes == null) return NotFound();

        // Falls back to octet-stream when the saved ContentType is blank. Passing the file name
        // makes the response a download under that name.
        return File(archivo.ArchivoEnBytes, string.IsNullOrWhiteSpace(documento.ContentType) ? "application/octet-stream" : documento.ContentType, documento.NombreArchivo);
    }

    [HttpDelete("{documentoId:guid}")]
    public async Task<ActionResult> Delete(Guid empleadoId, Guid documentoId)
    {
        var inquilinoId = await ObtenerInquilinoId();
        if (inquilinoId == null) return Unauthorized();

        var documento = await context.EmpleadoDocumentos
            .FirstOrDefaultAsync(x => x.EmpleadoDocumentoId == documentoId && x.EmpleadoId == empleadoId && x.InquilinoId == inquilinoId.Value);
        if (documento == null) return NotFound();

        // The id is copied before the entity is removed. The row is saved away first, so if that
        // save throws, the stored file is left untouched.
        var archivoId = documento.ArchivoId;
        context.EmpleadoDocumentos.Remove(documento);
        await context.SaveChangesAsync();

        ArchivosRepositorio.EliminarArchivoPorId(archivoId);
        return NoContent();
    }

    /// <summary>
    /// Yields null when the token's user is not found or has no matching row; every action answers
    /// null with 401. The company id is read through the user's Inquilino navigation.
    /// </summary>
    private async Task<Guid?> ObtenerInquilinoId()
    {
        var user = await userManager.GetUserAsync(HttpContext.User);
        if (user == null) return null;

        return await context.Users
            .Where(x => x.Id == user.Id)
            .Select(x => (Guid?)x.Inquilino.InquilinoId)
            .FirstOrDefaultAsync();
    }

    private Task<bool> EmpleadoPerteneceAInquilino(Guid empleadoId, Guid inquilinoId)
    {
        return context.Empleados.AnyAsync(x => x.EmpleadoId == empleadoId && x.InquilinoId == inquilinoId);
    }

    private Task<List<EmpleadoDocumentoDTO>> ObtenerDocumentos(Guid empleadoId, Guid inquilinoId)
    {
        // Groups by the numeric value of Tipo and puts the newest upload first within each type.
        return context.EmpleadoDocumentos
            .Where(x => x.EmpleadoId == empleadoId && x.InquilinoId == inquilinoId)
            .OrderBy(x => x.Tipo)
            .ThenByDescending(x => x.FechaDeSubida)
            .Select(x => new EmpleadoDocumentoDTO
            {
                EmpleadoDocumentoId = x.EmpleadoDocumentoId,
                Tipo = x.Tipo,
                FileName = x.NombreArchivo,
                ContentType = x.ContentType,
                TamanoBytes = x.TamanoBytes,
                FechaDeSubida = x.FechaDeSubida
            })
            .ToListAsync();
    }

    /// <summary>
    /// Checks run in order, and the first failing message is returned: missing or empty content,
    /// then size, then name, then extension. A null result means valid. "notes.txt" fails on
    /// format, and a name ending in "/" fails on name.
    /// </summary>
    private static string? ValidarArchivo(EmpleadoDocumentoUploadDTO? dto)
    {
        if (dto?.Content == null || dto.Content.Length == 0) return "El archivo esta vacio.";
        if (dto.Content.Length > TamanoMaximo) return "El archivo excede el limite de 10 MB.";

        var nombreArchivo = Path.GetFileName(dto.FileName);
        if (string.IsNullOrWhiteSpace(nombreArchivo)) return "El archivo no tiene un nombre valido.";
        if (!ExtensionesPermitidas.Contains(Path.GetExtension(nombreArchivo))) return "Formato no permitido. Use PDF, Word, JPG o PNG.";

        return null;
    }

    private static string ObtenerContentType(string nombreArchivo, string? contentType)
    {
        // A non-blank content type sent by the client takes precedence; the extension map is used
        // only when it is blank.
        if (!string.IsNullOrWhiteSpace(contentType)) return contentType;

        return Path.GetExtension(nombreArchivo).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Blank parts are skipped, so ("Ana", null, "Ruiz") gives "Ana Ruiz" without a double space.
    /// </summary>
    private static string ConstruirNombreCompleto(params string?[] partes)
    {
        return string.Join(" ", partes.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Mirrors the projection in ObtenerDocumentos, applied to the entity just saved in Post.
    /// </summary>
    private static EmpleadoDocumentoDTO ToDTO(EmpleadoDocumento documento)
    {
        return new EmpleadoDocumentoDTO
        {
            EmpleadoDocumentoId = documento.EmpleadoDocumentoId,
            Tipo = documento.Tipo,
            FileName = documento.NombreArchivo,
            ContentType = documento.ContentType,
            TamanoBytes = documento.TamanoBytes,
            FechaDeSubida = documento.FechaDeSubida
        };
    }
}
