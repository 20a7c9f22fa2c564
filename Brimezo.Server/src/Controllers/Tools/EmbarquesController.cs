/*
 * Turns a batch of uploaded files into one shipment proposal. Files are read in upload order;
 * empty, oversized and byte-identical files are skipped, with a warning for the last two. PDFs go
 * to the master waybill reader, images go to the label reader and become packages, and any other
 * file is attached without being read. Only the first PDF is read, so upload order decides which
 * waybill counts, which copy of a duplicate is kept and how packages are numbered. Problems are
 * collected as warnings on the proposal instead of failing the request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Brimezo.Shared.DTOs;
using Brimezo.Server.Services.Ocr;
using Brimezo.Shared.Helpers;
using System.Security.Cryptography;

namespace Brimezo.Server.Controllers.Tools;

[ApiController, Route("api/embarques"), Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class EmbarquesController : ControllerBase
{
    /// <summary>
    /// Per-file limit of 15 MB; the skip warning states the same figure as fixed text.
    /// </summary>
    private const int MaxBytesArchivo = 15 * 1024 * 1024;
    private const int MaxArchivos = 60;
    private readonly IShippingLabelReader _etiquetas;
    private readonly IGuiaMadreReader _guias;

    public EmbarquesController(IShippingLabelReader etiquetas, IGuiaMadreReader guias)
    {
        _etiquetas = etiquetas;
        _guias = guias;
    }

    /// <summary>
    /// Recibe los archivos tal como se arrastraron: el PDF de la guía participa y manda,
    /// las fotos son las etiquetas.
    /// </summary>
    [HttpPost("analizar"), RequestSizeLimit(200 * 1024 * 1024)]
    public async Task<ActionResult<EmbarquePropuestaDTO>> Analizar([FromForm] IFormFileCollection archivos)
    {
        // An empty or missing form collection is rejected before any work is done.
        if (archivos == null || archivos.Count == 0)
            return BadRequest("No se recibió ningún archivo.");
        if (archivos.Count > MaxArchivos)
            return BadRequest($"Demasiados archivos ({archivos.Count}); el máximo es {MaxArchivos}.");

        var propuesta = new EmbarquePropuestaDTO();

        // dos entradas idénticas no son dos etiquetas
        var vistos = new Dictionary<string, string>();

        var ct = HttpContext.RequestAborted;
        foreach (var archivo in archivos)
        {
            // Zero-length files are dropped silently, with no warning and no attachment.
            if (archivo.Length == 0) continue;
            if (archivo.Length > MaxBytesArchivo)
            {
                propuesta.Advertencias.Add($"Se omitió {archivo.FileName}: pesa más de 15 MB.");
                continue;
            }

            byte[] bytes;
            // Each accepted file is buffered fully in memory, up to 15 MB, because both hashing
            // and the readers need the whole byte array.
            await using (var ms = new MemoryStream())
            {
                await archivo.CopyToAsync(ms, ct);
                bytes = ms.ToArray();
            }

            var hash = Sha256(bytes);
            // Duplicates are matched on content, not name: if a.jpg and b.jpg hash the same, b.jpg
            // is skipped with a warning naming a.jpg.
            if (vistos.TryGetValue(hash, out var original))
            {
                propuesta.Advertencias.Add($"Se omitió {archivo.FileName}: es idéntico a {original}.");
                continue;
            }
            // The hash is recorded before dispatch by type, so duplicate detection covers PDFs,
            // images and unrecognized files alike.
            vistos[hash] = archivo.FileName;

            // The extension is lowercased, so "GUIA.PDF" counts as a PDF; a name with no extension
            // falls into the unrecognized branch.
            var extension = Path.GetExtension(archivo.FileName ?? string.Empty).ToLowerInvariant();
            if (extension == ".pdf")
                await AnalizarGuia(propuesta, archivo.FileName, bytes, hash, ct);
            else if (EsImagen(extension))
                await AnalizarEtiqueta(propuesta, archivo.FileName, bytes, hash, extension, ct);
            else
            {
                // se adjunta, pero no se inventa que dice algo
                propuesta.Archivos.Add(NuevoArchivo(archivo.FileName, bytes, hash, TipoArchivoEmbarque.Otro));
                propuesta.Advertencias.Add($"{archivo.FileName}: tipo no reconocido, se adjunta sin analizar.");
            }
        }

        // These checks run after every file has been processed, so they reflect the whole batch.
        if (propuesta.Guia == null)
            propuesta.Advertencias.Add("No se encontró el PDF de la guía madre; captúrala a mano.");
        if (propuesta.Paquetes.Count == 0)
            propuesta.Advertencias.Add("No se leyó ninguna etiqueta.");

        return propuesta;
    }

    /// <summary>
    /// The file is attached before the check, so an extra PDF still appears in Archivos as a master
    /// waybill but is never read. The normalized name becomes guia-{NumeroGuia}.pdf only when the
    /// reader returns a number.
    /// </summary>
    private async Task AnalizarGuia(EmbarquePropuestaDTO propuesta, string nombre, byte[] bytes, string hash, CancellationToken ct)
    {
        var archivo = NuevoArchivo(nombre, bytes, hash, TipoArchivoEmbarque.Guia);
        propuesta.Archivos.Add(archivo);

        if (propuesta.Guia != null)
        {
            propuesta.Advertencias.Add($"Se ignoró la guía {nombre}: el embarque ya tenía una.");
            return;
        }

        var guia = await _guias.ReadAsync(bytes, ct);
        propuesta.Guia = guia;

        if (!string.IsNullOrWhiteSpace(guia.NumeroGuia))
            archivo.NombreNormalizado = $"guia-{guia.NumeroGuia}.pdf";
    }

    /// <summary>
    /// Links the file and the new package in both directions and clears RawModelJson from the
    /// reader's result. The number is Paquetes.Count + 1, taken before the Add, padded to two
    /// digits: the third label with tracking 123 in a .jpg becomes paquete-03-123.jpg, or
    /// sin-clasificar-03.jpg without tracking.
    /// </summary>
    private async Task AnalizarEtiqueta(EmbarquePropuestaDTO propuesta, string nombre, byte[] bytes, string hash, string extension, CancellationToken ct)
    {
        var archivo = NuevoArchivo(nombre, bytes, hash, TipoArchivoEmbarque.Etiqueta);
        propuesta.Archivos.Add(archivo);

        var etiqueta = await _etiquetas.ReadAsync(bytes, TipoPorExtension(extension), ct);
        etiqueta.RawModelJson = null;

        var paquete = new PaqueteEmbarque
        {
            PaqueteId = Guid.NewGuid(),
            Etiqueta = etiqueta,
            Verificacion = VerificacionPaquete.PendienteRevision,
            ChecksumOk = TrackingChecksum.EsValido(etiqueta.TrackingNumber, etiqueta.Carrier),
        };
        paquete.ArchivoIds.Add(archivo.ArchivoId);
        archivo.PaqueteId = paquete.PaqueteId;

        archivo.NombreNormalizado = string.IsNullOrWhiteSpace(etiqueta.TrackingNumber)
            ? $"sin-clasificar-{propuesta.Paquetes.Count + 1:00}{extension}"
            : $"paquete-{propuesta.Paquetes.Count + 1:00}-{etiqueta.TrackingNumber}{extension}";

        // The warning is added only when the check result is false.
        if (paquete.ChecksumOk == false)
            propuesta.Advertencias.Add($"{nombre}: el número de guía {etiqueta.TrackingNumber} no pasa el dígito verificador; revísalo.");

        propuesta.Paquetes.Add(paquete);
    }

    private static ArchivoEmbarque NuevoArchivo(string nombre, byte[] bytes, string hash, TipoArchivoEmbarque tipo) => new()
    {
        ArchivoId = Guid.NewGuid(),
        NombreOriginal = nombre,
        Tipo = tipo,
        Bytes = bytes.LongLength,
        Hash = hash,
    };

    private static bool EsImagen(string extension) =>
        extension is ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif";

    /// <summary>
    /// Called only for extensions EsImagen accepted, so the default branch covers .jpg and .jpeg.
    /// </summary>
    private static string TipoPorExtension(string extension) => extension switch
    {
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        _ => "image/jpeg",
    };

    /// <summary>
    /// Lowercase hex SHA-256, used both as the dedup key and as the stored Hash.
    /// </summary>
    private static string Sha256(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
