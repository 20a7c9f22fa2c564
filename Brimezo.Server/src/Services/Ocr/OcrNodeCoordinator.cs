/*
 * Runs a hosted loop that pings the local Ollama HTTP endpoint every cycle and upserts this
 * machine's row in OcrNodes with the heartbeat time, health, model, version and queue name. When
 * Ollama is healthy and the row shows a benchmark is due, it starts one timing run as a separate
 * task, so heartbeats keep flowing while the model works. The benchmark takes
 * OcrInferenceGate.Instancia and reads a fixed sample image twice. It then stores the timed
 * seconds and tokens per second, or the error, on the same row. Every timestamp written comes from
 * the database clock through GETUTCDATE.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.Ocr;

namespace Brimezo.Server.Services.Ocr
{
    /// <summary>
    /// Heartbeat y rendimiento del nodo OCR dentro del mismo proceso web: cada instalación registra en
    /// <c>OcrNodes</c> que existe, si Ollama responde y a qué velocidad.
    ///
    /// Si la app muere o se reinicia, el heartbeat se para solo y el nodo deja de contar como vivo.
    /// </summary>
    public class OcrNodeCoordinator : BackgroundService
    {
        /// <summary>
        /// The first beat comes 10 s after start. Each later beat comes 30 s after the previous
        /// cycle ends, so the real period is 30 s plus the cycle's own time. The ping is cut at 5 s
        /// so an unresponsive endpoint cannot stall a cycle.
        /// </summary>
        private static readonly TimeSpan RetrasoInicial = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan TimeoutPing = TimeSpan.FromSeconds(5);

        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IHttpClientFactory _httpFactory;
        private readonly OllamaOptions _ollama;
        private readonly ILogger<OcrNodeCoordinator> _logger;

        /// <summary>
        /// The machine name is the row key in OcrNodes. The queue name is derived from it by
        /// OcrCola.NombreCola, the same helper the router and sweeper fall back to when a row's
        /// QueueName is null.
        /// </summary>
        private readonly string _maquina = Environment.MachineName;
        private readonly string _cola = OcrCola.NombreCola(Environment.MachineName);

        /// <summary>
        /// Holds the benchmark task started by the loop. Only the loop reads and writes it, and a
        /// new run starts only after this one has completed, so at most one benchmark runs per
        /// process.
        /// </summary>
        private Task? _benchmarkEnCurso;

        public OcrNodeCoordinator(
            IServiceScopeFactory scopeFactory,
            IHttpClientFactory httpFactory,
            IOptions<OllamaOptions> ollama,
            ILogger<OcrNodeCoordinator> logger)
        {
            _scopeFactory = scopeFactory;
            _httpFactory = httpFactory;
            _ollama = ollama.Value;
            _logger = logger;
        }

        /// <summary>
        /// Cancellation during either delay ends the loop without an error. Any other failure in a
        /// cycle is logged, and the loop moves on to the next cycle, so one failed ping or database
        /// call does not stop the heartbeat.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                await Task.Delay(RetrasoInicial, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    (var sano, var version) = await PingOllamaAsync(stoppingToken);
                    // The heartbeat is written even when Ollama is unhealthy, so the row records
                    // OllamaHealthy = false with a fresh time instead of going stale.
                    await LatirAsync(sano, version, stoppingToken);

                    // Un benchmark a la vez y sin bloquear el ciclo del heartbeat.
                    if (sano && (_benchmarkEnCurso == null || _benchmarkEnCurso.IsCompleted)
                        && await BenchmarkPendienteAsync(stoppingToken))
                    {
                        // Task.Run returns at once, so the benchmark keeps running across later
                        // cycles. Its ordinary failures are logged and stored inside MedirAsync.
                        _benchmarkEnCurso = Task.Run(() => MedirAsync(stoppingToken), stoppingToken);
                    }
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "OcrNodeCoordinator: fallo el ciclo de heartbeat");
                }

                try
                {
                    await Task.Delay(Intervalo, stoppingToken);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>¿Responde el endpoint HTTP de Ollama? Devuelve también su versión si la informa.</summary>
        private async Task<(bool Sano, string? Version)> PingOllamaAsync(CancellationToken ct)
        {
            try
            {
                // A null BaseUrl falls back to the default endpoint. The trailing slash is trimmed
                // so appending "/api/version" gives exactly one slash.
                var baseUrl = (_ollama.BaseUrl ?? "http://127.0.0.1:11434").TrimEnd('/');
                // This linked source ends the request on whichever comes first: host shutdown or
                // the 5 s ping limit.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeoutPing);

                var client = _httpFactory.CreateClient();
                using var respuesta = await client.GetAsync(baseUrl + "/api/version", timeout.Token);
                if (!respuesta.IsSuccessStatusCode)
                    return (false, null);

                var cuerpo = await respuesta.Content.ReadAsStringAsync(timeout.Token);
                using var doc = JsonDocument.Parse(cuerpo);
                // A reply without a version property still counts as healthy. A non-success
                // status, an unparsable body or a timeout counts as unhealthy.
                var version = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
                return (true, version);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // When the host is stopping, the exception is not caught here and propagates
                // instead, so a shutdown is not reported as Ollama being down.
                return (false, null);
            }
        }

        private async Task LatirAsync(bool sano, string? version, CancellationToken ct)
        {
            using var scope = _scopeFactory.CreateScope();
            // A new scope per call gives this singleton hosted service a fresh scoped DbContext.
            // Placeholders map by position: {0} machine, {1} health, {2} model, {3} version, {4}
            // queue. A null model or version is passed as null so the column becomes NULL. The
            // benchmark columns are not in this statement, so a heartbeat never clears stored
            // measurements.
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Upsert a mano: UPDATE y, si no hubo fila, INSERT, en un solo round trip.
            await db.Database.ExecuteSqlRawAsync(@"
UPDATE OcrNodes
SET LastHeartbeatUtc = GETUTCDATE(), OllamaHealthy = {1}, Model = {2}, OllamaVersion = {3}, QueueName = {4}
WHERE MachineName = {0};
IF @@ROWCOUNT = 0
INSERT INTO OcrNodes (MachineName, QueueName, LastHeartbeatUtc, OllamaHealthy, Model, OllamaVersion)
VALUES ({0}, {4}, GETUTCDATE(), {1}, {2}, {3});",
                new object?[] { _maquina, sano, _ollama.Model, version, _cola },
                ct);
        }

        /// <summary>Hay que medir si el nodo nunca se midió o si se pidió una medición posterior a la
        /// última registrada.</summary>
        private async Task<bool> BenchmarkPendienteAsync(CancellationToken ct)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The row is normally present because LatirAsync ran earlier in the same cycle and
            // inserts it when missing. If it is absent, no benchmark starts.
            var nodo = await db.OcrNodes.AsNoTracking()
                .FirstOrDefaultAsync(x => x.MachineName == _maquina, ct);
            if (nodo == null)
                return false;

            // Example: measured at 10:00 and requested at 10:05 gives true; requested at 09:55
            // gives false. GuardarFalloAsync also stamps BenchmarkAtUtc, so a failed run is not
            // repeated until a newer request arrives.
            return nodo.BenchmarkAtUtc == null
                || (nodo.BenchmarkRequestedUtc.HasValue
                    && nodo.BenchmarkRequestedUtc > nodo.BenchmarkAtUtc);
        }

        private async Task MedirAsync(CancellationToken ct)
        {
            // The wait is outside the try, so the Release in finally only runs once the gate has
            // actually been taken. The benchmark therefore never makes model calls while another
            // holder of the gate is inside.
            await OcrInferenceGate.Instancia.WaitAsync(ct);
            try
            {
                _logger.LogInformation("OcrNodeCoordinator: midiendo rendimiento de Ollama en {Maquina}", _maquina);

                // Una primera pasada paga el arranque en frío del modelo; solo se cronometra la segunda.
                using (var scope = _scopeFactory.CreateScope())
                {
                    var reader = scope.ServiceProvider.GetRequiredService<IShippingLabelReader>();
                    // This first result is discarded.
                    await reader.ReadAsync(OcrBenchmarkImage.Bytes, "image/jpeg", ct);

                    var reloj = Stopwatch.StartNew();
                    var resultado = await reader.ReadAsync(OcrBenchmarkImage.Bytes, "image/jpeg", ct);
                    reloj.Stop();

                    // A missing result or raw JSON is stored as a failed measurement, using the
                    // reader's Notes when present. No timing is written in that case.
                    if (resultado?.RawModelJson == null)
                    {
                        await GuardarFalloAsync(resultado?.Notes ?? "El modelo no devolvió resultado.", ct);
                        return;
                    }

                    var eval = OllamaVision.ParseEvalStats(resultado.RawModelJson);
                    // Seconds is the wall-clock time of the second call rounded to two decimals,
                    // so 12.3456 becomes 12.35. Tokens per second comes from the model's own eval
                    // stats and stays NULL when ParseEvalStats finds none.
                    var segundos = Math.Round(reloj.Elapsed.TotalSeconds, 2);
                    var tokensPorSegundo = eval?.TokensPerSecond is { } tps ? Math.Round(tps, 2) : (double?)null;

                    using var scopeDb = _scopeFactory.CreateScope();
                    var db = scopeDb.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    // On success LastError is cleared, and BenchmarkAtUtc takes the database
                    // clock, which is the value BenchmarkPendienteAsync later compares with
                    // BenchmarkRequestedUtc.
                    await db.Database.ExecuteSqlRawAsync(@"
UPDATE OcrNodes
SET BenchmarkSeconds = {1}, BenchmarkTokensPerSecond = {2}, BenchmarkAtUtc = GETUTCDATE(), LastError = NULL
WHERE MachineName = {0};",
                        new object?[] { _maquina, segundos, tokensPorSegundo },
                        ct);

                    _logger.LogInformation("OcrNodeCoordinator: benchmark de {Maquina}: {Segundos}s, {Tokens} tok/s",
                        _maquina, segundos, tokensPorSegundo);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogError(ex, "OcrNodeCoordinator: fallo el benchmark");
                // Recording the failure can itself throw, for instance when the database caused
                // the first error. That second exception is swallowed so the finally still
                // releases the gate.
                try { await GuardarFalloAsync(ex.Message, ct); }
                catch (Exception) { /* sin base no hay dónde guardar el fallo */ }
            }
            finally
            {
                OcrInferenceGate.Instancia.Release();
            }
        }

        /// <summary>Registra que la medición falló, con el error recortado a 2000 caracteres.</summary>
        private async Task GuardarFalloAsync(string error, CancellationToken ct)
        {
            // Example: a 2500-character message keeps its first 2000. Stamping BenchmarkAtUtc here
            // marks the request as handled even though the run failed.
            if (error != null && error.Length > 2000)
                error = error[..2000];

            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            await db.Database.ExecuteSqlRawAsync(
                @"UPDATE OcrNodes SET BenchmarkAtUtc = GETUTCDATE(), LastError = {1} WHERE MachineName = {0};",
                new object?[] { _maquina, error },
                ct);
        }
    }
}
