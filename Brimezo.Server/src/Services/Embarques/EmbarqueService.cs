/*
 * Builds shipment records from a selection of chat messages, using two shared helpers. Seleccionar
 * checks tenant access and a single-conversation origin. Evidencias turns each message into an
 * evidence record and can recheck the stored bytes. Analizar runs both, reads the chosen PDF and
 * the label images, and saves an analysis row. Its serialized selection is later the reference
 * Guardar compares against. Guardar needs that analysis, checks the selection is unchanged, and
 * writes the shipment, links and audit in one SaveChanges; Obtener rebuilds the view that Guardar
 * returns and snapshots.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Ocr;
using Brimezo.Server.Services.WhatsApp;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brimezo.Server.Services.Embarques;

public class EmbarqueService
{
    private readonly ApplicationDbContext db;
    private readonly IImageFileStore files;
    private readonly IGuiaMadreReader reader;
    private readonly OllamaOptions options;
    /// <summary>
    /// Optional: when absent, label images still get the Etiqueta role but produce no package, only
    /// a warning.
    /// </summary>
    private readonly IShippingLabelReader? labels;

    public EmbarqueService(ApplicationDbContext db, IImageFileStore files, IGuiaMadreReader reader, IOptions<OllamaOptions> options, IShippingLabelReader? labels = null) => (this.db, this.files, this.reader, this.options, this.labels) = (db, files, reader, options.Value, labels);
    /// <summary>
    /// Lowercase hex SHA-256, used both for file content and for the save-operation fingerprint;
    /// all comparisons on it are exact string matches, so case matters.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public async Task<List<OrdenTrabajoInteraccion>> Seleccionar(List<Guid> ids, IReadOnlyCollection<Guid> empresas, CancellationToken ct)
    {
        // The distinct check matters: the count comparison below assumes one row per id, so a
        // repeated id would otherwise fail there as a 403.
        if (ids == null || ids.Count == 0 || ids.Count > 60 || ids.Distinct().Count() != ids.Count)
            throw new EmbarqueException(400, "Selecciona entre 1 y 60 mensajes distintos.");
        var mensajes = await db.OrdenTrabajoInteracciones.AsNoTracking().Include(x => x.OrdenTrabajo).Where(x => ids.Contains(x.OrdenTrabajoInteraccionId)).ToListAsync(ct);
        // Ids that do not exist and ids of another tenant both make the count differ, so both give
        // 403 and nothing reveals which was the case.
        if (mensajes.Count != ids.Count || mensajes.Any(x => !empresas.Contains(x.OrdenTrabajo!.InquilinoId))) throw new EmbarqueException(403, "No tienes acceso a todos los mensajes seleccionados.");
        // Only a reference for the consistency checks below; since every message must match it,
        // any element would do.
        var primero = mensajes[0];
        // Each message needs a full WhatsApp origin, and its origin tenant must equal its work
        // order's tenant.
        if (mensajes.Any(x => x.Canal != CanalInteraccion.WhatsApp ||
            x.OrigenInquilinoId != x.OrdenTrabajo!.InquilinoId || string.IsNullOrWhiteSpace(x.WhatsAppInstancia) ||
            string.IsNullOrWhiteSpace(x.WhatsAppChatId) || string.IsNullOrWhiteSpace(x.MensajeExternoId)))
            throw new EmbarqueException(409, "Hay mensajes históricos con origen pendiente de conciliación.");
        if (mensajes.Any(x => x.OrigenInquilinoId != primero.OrigenInquilinoId || x.WhatsAppInstancia != primero.WhatsAppInstancia || x.WhatsAppChatId != primero.WhatsAppChatId))
            throw new EmbarqueException(409, "La selección debe pertenecer a una misma empresa, cuenta y conversación.");
        // Sorted by id, so the order does not depend on the request or the database.
        return mensajes.OrderBy(x => x.OrdenTrabajoInteraccionId).ToList();
    }

    /// <summary>
    /// With verificarBytes false, Hash and Bytes come from stored metadata only (Bytes 0 when
    /// unknown). With true, each attached file is loaded, tenant-checked, size-checked, and its
    /// hash and size recomputed.
    /// </summary>
    public List<EmbarqueEvidenciaDTO> Evidencias(List<OrdenTrabajoInteraccion> mensajes, bool verificarBytes)
    {
        var result = new List<EmbarqueEvidenciaDTO>();
        long total = 0;
        foreach (var m in mensajes)
        {
            var e = new EmbarqueEvidenciaDTO { InteraccionId = m.OrdenTrabajoInteraccionId, OrdenTrabajoId = m.OrdenTrabajoId, ArchivoId = m.ArchivoId, Nombre = m.ArchivoNombre, Mime = m.ArchivoTipo, Hash = m.ArchivoSha256, Bytes = m.ArchivoBytes ?? 0, Estado = m.EstadoAdjunto, MensajeExternoId = m.MensajeExternoId, FechaProveedorUtc = m.FechaProveedorUtc };
            if (verificarBytes && m.ArchivoId != null)
            {
                var archivo = files.Get(m.ArchivoId.Value);
                // A message without ArchivoId skips this block entirely and adds nothing to the
                // total.
                if (archivo == null || archivo.InquilinoId != m.OrdenTrabajo!.InquilinoId) throw new EmbarqueException(403, "Archivo ausente o ajeno a la empresa.");
                var b = archivo.ArchivoEnBytes;
                if (b == null || b.Length == 0 || b.Length > 15 * 1024 * 1024) throw new EmbarqueException(400, "Archivo vacío o mayor de 15 MB.");
                total += b.Length; e.Hash = Hash(b); e.Bytes = b.Length;
                // If no hash was recorded, the computed one is accepted without comparison.
                if (m.ArchivoSha256 != null && m.ArchivoSha256 != e.Hash) throw new EmbarqueException(409, "El contenido del archivo cambió. Revisa la selección.");
            }
            result.Add(e);
        }
        // Checked after the loop, over verified files only: 14 files of 15 MB make 210 MB and are
        // rejected, although each passed the 15 MB limit.
        if (total > 200L * 1024 * 1024) throw new EmbarqueException(400, "La selección supera 200 MB.");
        return result;
    }

    public async Task<EmbarqueAnalisisDTO> Analizar(AnalizarEmbarqueMensajesDTO dto, string usuario, IReadOnlyCollection<Guid> empresas, CancellationToken ct)
    {
        var mensajes = await Seleccionar(dto.InteraccionIds, empresas, ct);
        var evidencias = Evidencias(mensajes, true);
        var etiquetas = dto.EtiquetaInteraccionIds ?? [];
        // Label ids must name image evidences that have a file; the "image/" prefix test is
        // case-sensitive.
        if (etiquetas.Count > 60 || etiquetas.Distinct().Count() != etiquetas.Count || etiquetas.Any(id => !evidencias.Any(x => x.InteraccionId == id && x.ArchivoId != null && (x.Mime?.StartsWith("image/") == true))))
            throw new EmbarqueException(400, "Identifica las etiquetas solamente entre las imágenes disponibles de la selección.");
        var pdfs = evidencias.Where(x => x.Mime == "application/pdf" && x.ArchivoId != null).ToList();
        // Verification computed a hash for every PDF with a file, so identical copies of one PDF
        // collapse to a single hash and the first copy is used without asking.
        if (pdfs.Select(x => x.Hash).Distinct().Count() > 1 && dto.GuiaInteraccionId == null)
            throw new EmbarqueException(409, "Hay dos guías distintas. Elige explícitamente el PDF principal.");
        // InteraccionId is unique here because Seleccionar rejected duplicates, so SingleOrDefault
        // cannot throw.
        var pdf = dto.GuiaInteraccionId != null ? pdfs.SingleOrDefault(x => x.InteraccionId == dto.GuiaInteraccionId) : pdfs.FirstOrDefault();
        if (dto.GuiaInteraccionId != null && pdf == null) throw new EmbarqueException(400, "La guía elegida debe ser un PDF disponible de la selección.");
        // The reader version embeds the module version ids of two assemblies, so rebuilding either
        // changes the recorded value.
        var resultado = new EmbarqueAnalisisDTO { AnalisisId = Guid.NewGuid(), Evidencias = evidencias, Modelo = options.Model, VersionLector = "guia-madre-text-v1/" + typeof(EmbarqueService).Assembly.ManifestModule.ModuleVersionId + "/" + typeof(Brimezo.Shared.Helpers.GuiaMadreVision).Assembly.ManifestModule.ModuleVersionId, FechaUtc = DateTime.UtcNow };
        if (pdf != null)
        {
            var stored = files.Get(pdf.ArchivoId!.Value);
            var bytesPdf = stored.ArchivoEnBytes;
            // Checks the "%PDF-" header before the reader sees the bytes.
            if (bytesPdf.Length < 5 || System.Text.Encoding.ASCII.GetString(bytesPdf, 0, 5) != "%PDF-") throw new EmbarqueException(400, "El archivo elegido no contiene un PDF válido.");
            resultado.Guia = await reader.ReadAsync(bytesPdf, ct);
            // pdf is the same object held in evidencias, so this role reaches SeleccionJson;
            // Guardar later reads the analyzed guide from GuiaInteraccionId.
            pdf.Rol = TipoArchivoEmbarque.Guia;
            resultado.Advertencias.AddRange(resultado.Guia?.Advertencias ?? []);
        }
        else
            resultado.Advertencias.Add("Sin PDF disponible: captura manual pendiente de revisión.");
        if (evidencias.Any(x => x.Estado is EstadoAdjuntoWhatsApp.Pendiente or EstadoAdjuntoWhatsApp.Error or EstadoAdjuntoWhatsApp.Reintentando))
            resultado.Advertencias.Add("Hay archivos pendientes o con error de descarga.");
        if (evidencias.Where(x => x.Hash != null).GroupBy(x => x.Hash).Any(x => x.Count() > 1))
            resultado.Advertencias.Add("Se conserva cada mensaje de origen; los archivos idénticos comparten contenido.");
        // Grouping by hash reads identical images once. Roles are set before the reader check, so
        // Guardar accepts these labels even when no package was produced. Without a reader, each
        // group adds its own warning.
        foreach (var grupo in evidencias.Where(x => etiquetas.Contains(x.InteraccionId)).GroupBy(x => x.Hash))
        {
            foreach (var item in grupo)
                item.Rol = TipoArchivoEmbarque.Etiqueta;
            if (labels == null)
                resultado.Advertencias.Add("El lector de etiquetas no está disponible.");
            else
            {
                var representante = grupo.First();
                var imagen = files.Get(representante.ArchivoId!.Value).ArchivoEnBytes;
                // The bytes' checked type must equal the declared Mime, otherwise the whole
                // analysis fails.
                if (WaapiMediaFetcher.VerificarMime(imagen) != representante.Mime) throw new EmbarqueException(400, "La etiqueta no contiene una imagen del tipo indicado.");
                var etiqueta = await labels.ReadAsync(imagen, representante.Mime!, ct);
                // Cleared before storing, so raw model output appears neither in the response nor
                // in ExtraccionJson.
                etiqueta.RawModelJson = null;
                resultado.Paquetes.Add(new PaqueteEmbarque
                {
                    PaqueteId = Guid.NewGuid(),
                    Etiqueta = etiqueta,
                    Verificacion = VerificacionPaquete.PendienteRevision,
                    ArchivoIds = grupo.Select(x => x.ArchivoId!.Value).Distinct().ToList(),
                    ChecksumOk = Brimezo.Shared.Helpers.TrackingChecksum.EsValido(etiqueta.TrackingNumber, etiqueta.Carrier)
                });
            }
        }
        // All messages share a tenant (Seleccionar enforced it), so the first one's tenant is
        // used. SeleccionJson keeps the roles set above, which Guardar checks against.
        db.EmbarqueAnalisis.Add(new EmbarqueAnalisis { Id = resultado.AnalisisId, InquilinoId = mensajes[0].OrdenTrabajo!.InquilinoId, UsuarioId = usuario, FechaUtc = resultado.FechaUtc, SeleccionJson = JsonSerializer.Serialize(evidencias), ExtraccionJson = JsonSerializer.Serialize(resultado), Modelo = resultado.Modelo, VersionLector = resultado.VersionLector, GuiaInteraccionId = pdf?.InteraccionId });
        // Saved before returning, so the AnalisisId the caller receives already exists for
        // Guardar.
        await db.SaveChangesAsync(ct);
        return resultado;
    }

    public async Task<EmbarqueFichaDTO> Obtener(Guid id, IReadOnlyCollection<Guid> empresas, CancellationToken ct)
    {
        // A missing shipment and another tenant's shipment both give 404.
        var embarque = await db.Embarques.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id && empresas.Contains(x.InquilinoId), ct) ?? throw new EmbarqueException(404, "Embarque no encontrado.");
        var vinculos = await db.EmbarqueVinculos.AsNoTracking().Where(x => x.EmbarqueId == id).ToListAsync(ct);
        // Rerunning Seleccionar applies the same access and origin rules; a shipment with no
        // links, or whose messages are no longer accessible, fails here.
        var mensajes = await Seleccionar(vinculos.Select(x => x.InteraccionId).ToList(), empresas, ct);
        var evidencias = Evidencias(mensajes, false);
        // Single assumes each linked message appears once among this shipment's links.
        foreach (var e in evidencias) e.Rol = vinculos.Single(x => x.InteraccionId == e.InteraccionId).Rol;
        // The analysis must exist for the shipment's tenant; SingleAsync throws otherwise.
        var analisis = await db.EmbarqueAnalisis.AsNoTracking().SingleAsync(x => x.Id == embarque.AnalisisId && x.InquilinoId == embarque.InquilinoId, ct);
        return new EmbarqueFichaDTO { Embarque = embarque, Evidencias = evidencias, Analisis = JsonSerializer.Deserialize<EmbarqueAnalisisDTO>(analisis.ExtraccionJson) };
    }

    public async Task<EmbarqueFichaDTO> Guardar(Guid? id, EmbarqueRevisionDTO dto, string usuario, IReadOnlyCollection<Guid> empresas, CancellationToken ct)
    {
        if (dto.OperacionId == Guid.Empty || string.IsNullOrWhiteSpace(dto.Tipo) || string.IsNullOrWhiteSpace(dto.Paqueteria) || string.IsNullOrWhiteSpace(dto.Proveedor) || string.IsNullOrWhiteSpace(dto.CodigoRastreo) || dto.Tipo.Length > 100 || dto.Paqueteria.Length > 120 || dto.Proveedor.Length > 200 || dto.CodigoRastreo.Length > 120 || (dto.NumeroGuia?.Length ?? 0) > 120 || !Enum.IsDefined(dto.Estado) || dto.Vinculos == null || dto.Vinculos.Any(x => x == null || !Enum.IsDefined(x.Rol))) throw new EmbarqueException(400, "Revisa los campos obligatorios y la operación de guardado.");
        var mensajes = await Seleccionar(dto.Vinculos.Select(x => x.InteraccionId).ToList(), empresas, ct);
        var tenant = mensajes[0].OrdenTrabajo!.InquilinoId;
        // Fingerprint of the request content, with links sorted by id so their order does not
        // matter. Version and OperacionId are left out: resending the same operation with links
        // reordered gives the same hash.
        var hash = Hash(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { dto.AnalisisId, dto.Tipo, dto.Paqueteria, dto.Proveedor, dto.CodigoRastreo, dto.NumeroGuia, dto.Estado, Vinculos = dto.Vinculos.OrderBy(x => x.InteraccionId) })));
        // Only creation is idempotent: a repeat with the same data returns the stored shipment,
        // with other data it gives 409.
        if (id == null)
        {
            var operacionExistente = await db.Embarques.AsNoTracking().SingleOrDefaultAsync(x => x.InquilinoId == tenant && x.OperacionId == dto.OperacionId, ct);
            if (operacionExistente != null)
            {
                if (operacionExistente.OperacionHash != hash) throw new EmbarqueException(409, "La operación ya se usó con otros datos.");
                return await Obtener(operacionExistente.Id, empresas, ct);
            }
        }
        var analisis = await db.EmbarqueAnalisis.AsNoTracking().SingleOrDefaultAsync(x => x.Id == dto.AnalisisId && x.InquilinoId == tenant, ct) ?? throw new EmbarqueException(409, "Analiza la selección antes de guardarla.");
        var actual = id == null ? null : await db.Embarques.SingleOrDefaultAsync(x => x.Id == id && empresas.Contains(x.InquilinoId), ct);
        if (id != null && actual == null) throw new EmbarqueException(404, "Embarque no encontrado.");
        // Version is the optimistic concurrency token the client sent back; the shipment must also
        // stay in the same tenant, instance and chat.
        if (actual != null && (actual.Version != dto.Version || actual.InquilinoId != tenant || actual.Instancia != mensajes[0].WhatsAppInstancia || actual.ChatId != mensajes[0].WhatsAppChatId)) throw new EmbarqueException(409, "El embarque cambió o corresponde a otra conversación. Recarga la ficha.");
        // Another user's analysis is accepted only when it is already attached to this shipment.
        if (analisis.UsuarioId != usuario && (actual == null || actual.AnalisisId != analisis.Id)) throw new EmbarqueException(403, "El análisis pertenece a otro usuario.");
        var evidencias = Evidencias(mensajes, true);
        var anteriores = JsonSerializer.Deserialize<List<EmbarqueEvidenciaDTO>>(analisis.SeleccionJson)!;
        var ids = evidencias.Select(x => x.InteraccionId).ToList();
        // Creation needs exactly the analyzed set. An update may keep a subset, but every message
        // still needs the same file, hash and attachment state as when analyzed.
        if ((id == null && anteriores.Count != evidencias.Count) || evidencias.Any(e => !anteriores.Any(a => a.InteraccionId == e.InteraccionId && a.ArchivoId == e.ArchivoId && a.Hash == e.Hash && a.Estado == e.Estado))) throw new EmbarqueException(409, "La selección o sus archivos cambiaron desde el análisis. Vuelve a analizar.");
        if (dto.Vinculos.Any(x => x.Rol == TipoArchivoEmbarque.Etiqueta && !anteriores.Any(a => a.InteraccionId == x.InteraccionId && a.Rol == TipoArchivoEmbarque.Etiqueta))) throw new EmbarqueException(409, "Analiza las imágenes identificadas como etiquetas antes de guardar.");
        // At most one main guide, and it must be the analyzed PDF; when the analysis had none, no
        // link may take that role.
        if (dto.Vinculos.Count(x => x.Rol == TipoArchivoEmbarque.Guia) > 1 || dto.Vinculos.Any(x => x.Rol == TipoArchivoEmbarque.Guia && x.InteraccionId != analisis.GuiaInteraccionId)) throw new EmbarqueException(409, "La guía principal debe coincidir con el PDF analizado.");
        // A message may belong to one shipment only; an update may keep its own links.
        if (await db.EmbarqueVinculos.AnyAsync(x => ids.Contains(x.InteraccionId) && (id == null || x.EmbarqueId != id), ct)) throw new EmbarqueException(409, "Un mensaje pertenece a otro embarque. Desvincúlalo explícitamente en su ficha antes de moverlo.");
        // Snapshot taken before any change. Obtener reads without tracking, so it does not
        // interfere with the entity being edited.
        var antes = actual == null ? null : JsonSerializer.Serialize(await Obtener(actual.Id, empresas, ct));
        // OperacionId and OperacionHash are set only on creation; updates keep the original
        // values.
        var entidad = actual ?? new EmbarqueRegistro { Id = Guid.NewGuid(), InquilinoId = tenant, OperacionId = dto.OperacionId, OperacionHash = hash, Instancia = mensajes[0].WhatsAppInstancia, ChatId = mensajes[0].WhatsAppChatId, CreadoUtc = DateTime.UtcNow };
        // A new Version on every save makes any client still holding the old one fail the check
        // above.
        entidad.AnalisisId = analisis.Id; entidad.Tipo = dto.Tipo.Trim(); entidad.Paqueteria = dto.Paqueteria.Trim(); entidad.Proveedor = dto.Proveedor.Trim(); entidad.CodigoRastreo = dto.CodigoRastreo.Trim(); entidad.NumeroGuia = dto.NumeroGuia?.Trim(); entidad.Estado = dto.Estado; entidad.Version = Guid.NewGuid(); entidad.ModificadoUtc = DateTime.UtcNow; entidad.RevisadoPor = usuario;
        if (actual == null) db.Embarques.Add(entidad);
        var existentes = await db.EmbarqueVinculos.Where(x => x.EmbarqueId == entidad.Id).ToListAsync(ct);
        // Links to messages dropped from the selection are removed; the loop below adds new links
        // and updates roles on kept ones.
        db.EmbarqueVinculos.RemoveRange(existentes.Where(x => !ids.Contains(x.InteraccionId)));
        foreach (var v in dto.Vinculos)
        {
            var e = existentes.SingleOrDefault(x => x.InteraccionId == v.InteraccionId);
            if (e == null) db.EmbarqueVinculos.Add(new EmbarqueVinculo { EmbarqueId = entidad.Id, InteraccionId = v.InteraccionId, Rol = v.Rol });
            else e.Rol = v.Rol;
        }
        // Messages that gained and that lost a link both get the new modification time.
        var afectados = ids.Union(existentes.Select(x => x.InteraccionId)).ToList();
        foreach (var m in await db.OrdenTrabajoInteracciones.Where(x => afectados.Contains(x.OrdenTrabajoInteraccionId)).ToListAsync(ct)) m.ModificadoUtc = entidad.ModificadoUtc;
        db.EmbarqueAuditorias.Add(new EmbarqueAuditoria { Id = Guid.NewGuid(), EmbarqueId = entidad.Id, FechaUtc = entidad.ModificadoUtc, UsuarioId = usuario, AnteriorJson = antes, ConfirmadoJson = JsonSerializer.Serialize(new { entidad, dto.Vinculos }) });
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex)
        {
            // Clears the failed pending changes so the queries below read fresh data.
            db.ChangeTracker.Clear();
            if (id == null)
            {
                var creadoPorOtraRespuesta = await db.Embarques.AsNoTracking().SingleOrDefaultAsync(x => x.InquilinoId == tenant && x.OperacionId == dto.OperacionId, ct);
                if (creadoPorOtraRespuesta != null)
                {
                    // A concurrent request with the same operation and same data won the insert,
                    // so its result is returned as if this call had created it.
                    if (creadoPorOtraRespuesta.OperacionHash == hash) return await Obtener(creadoPorOtraRespuesta.Id, empresas, ct);
                    throw new EmbarqueException(409, "La operación ya se usó con otros datos.");
                }
            }
            // A concurrency conflict, or a message that another shipment has linked in the
            // meantime, becomes 409; other failures are rethrown.
            if (ex is DbUpdateConcurrencyException || await db.EmbarqueVinculos.AnyAsync(x => ids.Contains(x.InteraccionId) && (id == null || x.EmbarqueId != id), ct)) throw new EmbarqueException(409, "El embarque o los vínculos cambiaron. Recarga para revisar; no se guardaron los cambios.");
            throw;
        }
        // Reloaded through Obtener, so the response matches what a later read returns.
        return await Obtener(entidad.Id, empresas, ct);
    }
}
