/*
 * Runs maintenance jobs over stored tax invoices, where XML documents sit in MongoDB and index
 * rows sit in the relational database. Each job method passes its work as a lambda to ExecuteJob.
 * ExecuteJob opens a scope, marks the matching run record as running, calls the lambda with the
 * DbContext and a new MongoDbContext, and stores the returned JSON string as the run summary. The
 * query methods read those run records back. GetLatestIntegrityReport depends on
 * DetectIntegrityIssues having serialized a CFDIIntegrityReport as its summary.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.CFDI33;
using Brimezo.Shared.Models.CFDI4;
using Comprobante33 = Brimezo.Shared.Models.CFDI33.Comprobante;
using Comprobante4  = Brimezo.Shared.Models.CFDI4.Comprobante;

namespace Brimezo.Server.Objects.CFDI;

public class CFDIMaintenanceService : ICFDIMaintenanceService
{
    /// <summary>
    /// Each call creates its own scope from this factory, so every DbContext it resolves lives only
    /// for that call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<CFDIMaintenanceService> _logger;
    /// <summary>
    /// Caps each sample list in the integrity report at 100 UUIDs. ConsultSatCancelStatus also uses
    /// it as its save interval, flushing after every 100 cancellations.
    /// </summary>
    private const int IntegritySampleCap = 100;
    /// <summary>
    /// Caps how many UUIDs a single tax-authority status run will query.
    /// </summary>
    private const int SatBatchCap = 5000;
    /// <summary>
    /// Pause in milliseconds after every tax-authority query.
    /// </summary>
    private const int SatThrottleMs = 200;

    public CFDIMaintenanceService(IServiceScopeFactory scopeFactory, ILogger<CFDIMaintenanceService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public IReadOnlyList<CFDIMaintenanceRun> GetRecentRuns(int top)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Orders newest first by StartedAt and returns at most top runs.
        return db.CFDIMaintenanceRuns.OrderByDescending(x => x.StartedAt).Take(top).ToList();
    }

    public CFDIIntegrityReport? GetLatestIntegrityReport()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Only successful runs count, since a failed run's Summary holds an error object and not a
        // report.
        var latest = db.CFDIMaintenanceRuns
            .Where(x => x.Kind == CFDIMaintenanceKind.DetectIntegrityIssues && x.State == CFDIMaintenanceState.Succeeded && x.Summary != null)
            .OrderByDescending(x => x.StartedAt)
            .FirstOrDefault();
        if (latest is null) return null;

        try
        {
            // Summary holds exactly what DetectIntegrityIssues serialized. If the text cannot be
            // read as a report, the failure is logged and null is returned, the same as when no
            // run exists.
            return JsonSerializer.Deserialize<CFDIIntegrityReport>(latest.Summary!);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not deserialize integrity report from run {RunId}", latest.Id);
            return null;
        }
    }

    public Task RebuildMetadata(Guid runId) =>
        ExecuteJob(runId, CFDIMaintenanceKind.RebuildMetadata, async (db, mongo, ct) =>
        {
            int scanned = 0, added = 0, skipped = 0;
            var vistos = new HashSet<Guid>();
            // Scans only the version 4 collection, so version 3.3 documents never get index rows
            // from this job.
            var cursor = await mongo.XML4.FindAsync(FilterDefinition<Comprobante4>.Empty, cancellationToken: ct);
            while (await cursor.MoveNextAsync(ct))
            {
                foreach (var c in cursor.Current)
                {
                    scanned++;
                    // The UUID comes from the stamp in the first complement. Documents without
                    // one, or with a value that is not a GUID, are counted as skipped.
                    var u = c?.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID;
                    if (string.IsNullOrWhiteSpace(u) || !Guid.TryParse(u, out var uuid))
                    {
                        skipped++;
                        continue;
                    }

                    // This checks the UUIDs already seen in this run and the database, so a row
                    // that is already indexed is passed over without being counted as added or
                    // skipped. Any such document is still counted in scanned.
                    if (!vistos.Add(uuid) || await db.CFDImetadata.AnyAsync(x => x.ComprobanteId == uuid, ct))
                        continue;

                    db.CFDImetadata.Add(new CFDImetadata
                    {
                        ComprobanteId     = uuid,
                        TipoDeComprobante = c!.TipoDeComprobante.ToString(),
                        VersionCFDI       = string.IsNullOrWhiteSpace(c.Version) ? "40" : c.Version.Replace(".", string.Empty),
                        RFCEmisor         = c.Emisor?.Rfc,
                        RFCReceptor       = c.Receptor?.Rfc,
                        FechaEmision      = c.Fecha,
                        Serie             = c.Serie,
                        Folio             = c.Folio,
                        Cancelada         = false
                    });
                    added++;

                    // Flushes pending rows after every 200 additions so the change tracker does
                    // not hold the whole collection. The final save after the loop writes the
                    // remainder.
                    if (added % 200 == 0)
                        await db.SaveChangesAsync(ct);
                }
            }

            await db.SaveChangesAsync(ct);
            return JsonSerializer.Serialize(new { scanned, added, skipped });
        });

    public async Task BackfillPagoLinks(Guid runId)
    {
        await ExecuteJob(runId, CFDIMaintenanceKind.BackfillPagoLinks, async (db, mongo, ct) =>
        {
            int scanned = 0, upserted = 0, skipped = 0;
            // Selects only payment receipts, which have voucher type "P".
            var filterP = Builders<Comprobante4>.Filter.Eq(x => x.TipoDeComprobante, "P");
            var cursor = await mongo.XML4.FindAsync(filterP, cancellationToken: ct);
            var pagoService = new CFDIPagoRelacionService(db);

            while (await cursor.MoveNextAsync(ct))
            {
                foreach (var c in cursor.Current)
                {
                    scanned++;
                    try
                    {
                        // The payment service reports how many links it wrote for this receipt,
                        // and that number is added to the total.
                        upserted += pagoService.UpsertFromPagoComprobante(c);
                    }
                    catch (Exception ex)
                    {
                        // An exception on one receipt is logged and counted, and the scan moves on
                        // to the next receipt.
                        skipped++;
                        _logger.LogWarning(ex, "BackfillPagoLinks: skipped pago UUID due to exception");
                    }
                }
            }

            return JsonSerializer.Serialize(new { scanned, upserted, skipped });
        });
    }

    public Task DetectIntegrityIssues(Guid runId) =>
        ExecuteJob(runId, CFDIMaintenanceKind.DetectIntegrityIssues, async (db, mongo, ct) =>
        {
            var report = new CFDIIntegrityReport { GeneradoEn = DateTime.UtcNow };

            // Both the version 4 and version 3.3 collections feed this one set, so a UUID stored
            // once in each collection is also reported as a duplicate.
            var mongoUuids = new HashSet<Guid>();
            var dupMongo   = new Dictionary<Guid, int>();

            var cur4 = await mongo.XML4.FindAsync(FilterDefinition<Comprobante4>.Empty, cancellationToken: ct);
            while (await cur4.MoveNextAsync(ct))
                foreach (var c in cur4.Current)
                {
                    var u = c?.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID;
                    // The first repeat stores 2, which is the total number of occurrences. Each
                    // later repeat adds one, so a UUID seen three times ends at 3. A missing UUID
                    // fails TryParse and is ignored.
                    if (Guid.TryParse(u, out var g) && !mongoUuids.Add(g))
                        dupMongo[g] = dupMongo.TryGetValue(g, out var n) ? n + 1 : 2;
                }

            var cur33 = await mongo.XMLs.FindAsync(FilterDefinition<Comprobante33>.Empty, cancellationToken: ct);
            while (await cur33.MoveNextAsync(ct))
                foreach (var c in cur33.Current)
                {
                    // Version 3.3 documents hold a single complement, so the stamp is read from it
                    // directly.
                    var u = c?.Complemento?.TimbreFiscalDigital?.UUID;
                    if (Guid.TryParse(u, out var g) && !mongoUuids.Add(g))
                        dupMongo[g] = dupMongo.TryGetValue(g, out var n) ? n + 1 : 2;
                }

            var sqlList = await db.CFDImetadata.Select(x => x.ComprobanteId).ToListAsync(ct);
            var sqlSet  = new HashSet<Guid>();
            var dupSql  = new List<Guid>();
            // Each extra copy of an id adds one entry, so an id stored three times adds two
            // entries. By contrast, dupMongo holds one key per duplicated UUID.
            foreach (var id in sqlList)
                if (!sqlSet.Add(id)) dupSql.Add(id);

            // Orphans are compared on the de-duplicated sets, so duplicates do not inflate these
            // counts.
            var orfSql   = sqlSet.Where(u => !mongoUuids.Contains(u)).ToList();
            var orfMongo = mongoUuids.Where(u => !sqlSet.Contains(u)).ToList();

            report.OrfanosSqlSinMongo      = orfSql.Count;
            report.MuestraOrfanosSqlSinMongo= orfSql.Take(IntegritySampleCap).ToList();
            report.OrfanosMongoSinSql      = orfMongo.Count;
            report.MuestraOrfanosMongoSinSql= orfMongo.Take(IntegritySampleCap).ToList();
            report.DuplicadosSql           = dupSql.Count;
            report.MuestraDuplicadosSql    = dupSql.Take(IntegritySampleCap).ToList();
            // Counts distinct duplicated UUIDs. The occurrence totals in the dictionary values are
            // not written to the report.
            report.DuplicadosMongo         = dupMongo.Count;
            report.MuestraDuplicadosMongo  = dupMongo.Keys.Take(IntegritySampleCap).ToList();

            return JsonSerializer.Serialize(report);
        });

    public Task ConsultSatCancelStatus(Guid runId, ConsultSatRequest request) =>
        ExecuteJob(runId, CFDIMaintenanceKind.ConsultSatCancelStatus, async (db, mongo, ct) =>
        {
            List<Guid> uuids;
            // Explicit UUIDs take precedence over the date range. They are de-duplicated before
            // the cap is applied.
            if (request?.Uuids is { Length: > 0 })
                uuids = request.Uuids.Distinct().Take(SatBatchCap).ToList();
            else
            {
                // Without an explicit list, only rows not yet marked cancelled are queried. Both
                // range bounds are inclusive and optional, the newest invoices go first, and the
                // cap applies after sorting.
                var q = db.CFDImetadata.Where(x => !x.Cancelada);
                if (request?.RangeStart.HasValue ?? false) q = q.Where(x => x.FechaEmision >= request.RangeStart!.Value);
                if (request?.RangeEnd.HasValue ?? false)   q = q.Where(x => x.FechaEmision <= request.RangeEnd!.Value);
                uuids = await q.OrderByDescending(x => x.FechaEmision).Select(x => x.ComprobanteId).Take(SatBatchCap).ToListAsync(ct);
            }

            int consulted = 0, updated = 0, errors = 0;

            // The status service is resolved from a separate scope that lasts for the whole loop.
            using var sr   = _scopeFactory.CreateScope();
            var satService = sr.ServiceProvider.GetRequiredService<ISatConsultaService>();

            foreach (var uuid in uuids)
            {
                if (ct.IsCancellationRequested) break;
                var meta = await db.CFDImetadata.FirstOrDefaultAsync(x => x.ComprobanteId == uuid, ct);
                // A UUID with no index row counts as an error but not as consulted.
                if (meta is null) { errors++; continue; }

                decimal total = 0;
                var uuidStr = uuid.ToString();
                // The invoice total is read from the version 4 document. If no document is found,
                // for example when only a 3.3 copy exists, the query sends a total of 0.
                var doc = await mongo.XML4.Find(x => x.Complemento.FirstOrDefault().TimbreFiscalDigital.UUID == uuidStr).FirstOrDefaultAsync(ct);
                if (doc != null) total = doc.Total;

                var result = await satService.ConsultarAsync(meta.RFCEmisor ?? string.Empty, meta.RFCReceptor ?? string.Empty, total, uuidStr, ct);
                consulted++;

                // A failed query counts both as consulted and as an error.
                if (!result.Success)
                {
                    errors++;
                }
                else if (string.Equals(result.Estado, "Cancelado", StringComparison.OrdinalIgnoreCase) && !meta.Cancelada)
                {
                    meta.Cancelada = true;
                    meta.EstadoCancelacion = result.EstatusCancelacion ?? result.Estado;
                    // Keeps any existing cancellation date, otherwise records the current time.
                    meta.FechaCancelacion ??= DateTime.UtcNow;
                    updated++;

                    // Uses IntegritySampleCap as the flush interval, saving after every 100 rows
                    // marked cancelled.
                    if (updated % IntegritySampleCap == 0)
                        await db.SaveChangesAsync(ct);
                }

                try
                {
                    // Waits between queries. A cancellation during the wait ends the loop, and the
                    // pending changes are still saved below.
                    await Task.Delay(SatThrottleMs, ct);
                }
                catch (TaskCanceledException) { break; }
            }

            await db.SaveChangesAsync(ct);
            // objetivo is the size of the selected batch, so it can exceed consultados when the
            // loop stops early or index rows are missing.
            return JsonSerializer.Serialize(new { objetivo = uuids.Count, consultados = consulted, marcadosCancelados = updated, errores = errors });
        });

    private async Task ExecuteJob(Guid runId, CFDIMaintenanceKind kind,
        Func<ApplicationDbContext, MongoDbContext, CancellationToken, Task<string>> body)
    {
        using var scope = _scopeFactory.CreateScope();
        var db  = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Uses a pre-created run record if one exists, otherwise inserts a new one with this id
        // and kind. The Running state is saved before any work starts.
        var run = await db.CFDIMaintenanceRuns.FirstOrDefaultAsync(x => x.Id == runId);
        if (run is null)
        {
            run = new CFDIMaintenanceRun { Id = runId, Kind = kind, State = CFDIMaintenanceState.Processing, StartedAt = DateTime.UtcNow };
            db.CFDIMaintenanceRuns.Add(run);
        }
        else
        {
            run.State     = CFDIMaintenanceState.Processing;
            run.StartedAt = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(CancellationToken.None);

        // A new MongoDbContext is created for every run and is not taken from the scope.
        var mongo = new MongoDbContext();
        try
        {
            // The body receives CancellationToken.None, so its token checks and delays are never
            // cancelled through this path.
            run.Summary = await body(db, mongo, CancellationToken.None);
            run.State   = CFDIMaintenanceState.Succeeded;
        }
        catch (Exception ex)
        {
            // The exception is logged and recorded on the run instead of being rethrown, so the
            // returned task completes normally even when the job fails.
            _logger.LogError(ex, "CFDI maintenance job {Kind} failed", kind);
            foreach (var entry in db.ChangeTracker.Entries().Where(e => !ReferenceEquals(e.Entity, run)).ToList())
                entry.State = EntityState.Detached;
            run.State   = CFDIMaintenanceState.Failed;
            run.Summary = JsonSerializer.Serialize(new { error = ex.Message });
        }
        // FinishedAt is set on both success and failure, and it is saved without a token so the
        // final state is always written.
        run.FinishedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(CancellationToken.None);
    }
}
