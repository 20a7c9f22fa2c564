/*
 * Runs the agent's background loop. It opens a SignalR hub connection with the stored agent
 * credentials. It then repeatedly reports the printer catalogue, drains pending jobs from the
 * server and waits up to a minute on a one-credit semaphore. Hub callbacks for a new job,
 * reconnect, close or revoke only release that semaphore, so every job goes through the same
 * polling path in ProcesarPendientesAsync. Each job is downloaded, printed as raw or PDF, and its
 * outcome reported back; Cambio and Aviso are raised on the loop's thread. Missing credentials or
 * a revoke unlink the configuration and end the loop.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Brimezo.PrintAgent.Impresion;
using Brimezo.Shared.Impresion;

namespace Brimezo.PrintAgent;

/// <summary>
/// El motor del agente: mantiene abierto el canal SignalR, toma los trabajos pendientes y los manda a
/// imprimir a la impresora que eligió el operario, reportando el resultado.
/// El SignalR solo se usa como aviso de "hay trabajo": el agente también sondea cada minuto.
/// Así una impresión no se pierde aunque el canal se haya caído.
/// </summary>
sealed class ServicioAgente : IAsyncDisposable
{
    // Sondeo de respaldo. El canal en tiempo real avisa apenas llega un trabajo; esto solo rescata
    // trabajos que hayan quedado en Pendiente (reconexión, o el aviso se haya perdido).
    static readonly TimeSpan IntervaloSondeo = TimeSpan.FromSeconds(60);

    // El catálogo de impresoras casi nunca cambia; reportarlo más rápido solo añade ruido al servidor.
    static readonly TimeSpan IntervaloReporteImpresoras = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Shared with the tray; credentials and server are re-read at the start of every connection
    /// attempt, so a relink or server change takes effect on the next attempt.
    /// </summary>
    private readonly Configuracion _config;
    /// <summary>
    /// Together with _bucle, this marks a running loop: Iniciar checks _bucle and DetenerAsync
    /// checks _cts.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _bucle;
    /// <summary>
    /// Volatile because the hub callback thread sets it and the loop thread reads it after the
    /// inner loop exits.
    /// </summary>
    private volatile bool _revocado;

    // Señal para sondear ya, sin esperar los 60 s (trabajo nuevo en vivo, o canal reconectado).
    // Tiene como máximo un crédito: una señal sobrante dejaría al agente sondeando en bucle
    // cerrado, sin esperar nada entre vueltas.
    private readonly SemaphoreSlim _senal = new(0, 1);

    /// <summary>
    /// Estado and Detalle are always written together by CambiarEstado before Cambio fires, so a
    /// subscriber reads a matching pair.
    /// </summary>
    public EstadoAgente Estado { get; private set; } = EstadoAgente.SinVincular;
    public string Detalle { get; private set; } = "";
    public DateTime? UltimoTrabajo { get; private set; }

    /// <summary>
    /// Raised synchronously on whichever thread changed the state, usually the loop thread;
    /// subscribers must marshal to the UI themselves.
    /// </summary>
    public event Action? Cambio;

    /// <summary>Para que la bandeja muestre un globo: título, mensaje y si es un problema.</summary>
    public event Action<string, string, bool>? Aviso;

    public ServicioAgente(Configuracion config) => _config = config;

    /// <summary>Prende el servicio si el equipo ya está vinculado. Si no, se queda esperando.</summary>
    public void Iniciar()
    {
        // A running loop makes this a no-op, so linking again or calling twice never starts a
        // second loop.
        if (_bucle != null) return;
        if (!_config.Vinculado) { CambiarEstado(EstadoAgente.SinVincular, "Este equipo no está vinculado con Brimezo."); return; }

        // A source left over from a loop that ended by revocation is disposed here before being
        // replaced.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // Runs the loop off the calling thread with the token of the new source.
        _bucle = Task.Run(() => BucleAsync(_cts.Token));
    }

    public async Task DetenerAsync()
    {
        // Returns at once if the service was never started or is already stopped.
        if (_cts == null) return;
        _cts.Cancel();
        // Waiting for the loop means no print or report is still running when the source is
        // disposed; only cancellation exceptions are swallowed.
        try { if (_bucle != null) await _bucle; } catch (OperationCanceledException) { }
        _cts.Dispose();
        _cts = null;
        _bucle = null;
    }

    /// <summary>Pide revisar los trabajos ahora mismo (lo llama el SignalR y la bandeja).</summary>
    public void Revisar()
    {
        // A count of 1 means a wakeup is already pending, and releasing past the maximum of 1
        // would throw.
        if (_senal.CurrentCount != 0) return; // ya hay una señal pendiente; el bucle la consumirá al girar
        // Two callers can both pass the check; the second Release then throws and is ignored,
        // because one credit already wakes the loop.
        try { _senal.Release(); } catch (SemaphoreFullException) { } // carrera extrema: ya alcanza
    }

    private async Task BucleAsync(CancellationToken ct)
    {
        // Delay between connection attempts: 2 s, then doubled after each pass and capped at 60,
        // giving 2, 4, 8, 16, 32, 60, 60.
        var espera = TimeSpan.FromSeconds(2);

        while (!ct.IsCancellationRequested)
        {
            var token = _config.Token;
            if (token is null || _config.AgenteId is not { } agenteId)
            {
                Revocar("No hay credenciales guardadas.");
                break;
            }

            // A new client and hub are built for every attempt and disposed when the iteration
            // ends, so each retry starts from fresh connection state.
            using var cliente = new ClienteServidor(_config.Servidor, _config.AgenteId, token, _config.Confianza);
            await using var hub = ConstruirHub(agenteId, token);

            try
            {
                CambiarEstado(EstadoAgente.Conectando, $"Conectando con {cliente.Servidor}…");
                // A failure to connect lands in the general catch below and goes through the
                // backoff.
                await hub.StartAsync(ct);

                CambiarEstado(EstadoAgente.EnLinea, $"En línea · {_config.NombreAgente} ({_config.Empresa})");
                Registro.Info($"Conectado a {cliente.Servidor}.");
                // A successful connection resets the backoff, so the next drop retries after 2 s
                // again.
                espera = TimeSpan.FromSeconds(2);

                // Recurrente: las impresoras sí pueden cambiar (se instala un driver, se renombra una) y
                // el catálogo es lo que aparece en Brimezo para cada área.
                var ultimoReporte = DateTime.MinValue;

                // Mientras el canal no se haya cerrado, procesa los pendientes cada vez que llega el aviso
                // de trabajo nuevo, y de todas formas sondea cada minuto como respaldo.
                while (!ct.IsCancellationRequested && hub.State != HubConnectionState.Disconnected)
                {
                    // ultimoReporte starts at MinValue, so the first pass reports at once. Because
                    // the check runs only when the loop wakes, at most every 60 s, reports come
                    // every 15 to 16 minutes.
                    if (DateTime.UtcNow - ultimoReporte > IntervaloReporteImpresoras)
                    {
                        await cliente.ReportarImpresorasAsync(CatalogoImpresoras.Listar(), ct);
                        ultimoReporte = DateTime.UtcNow;
                    }

                    await ProcesarPendientesAsync(cliente, ct);
                    // Returns on a signal or after the 60 s timeout, and both lead to another
                    // sweep. When the hub becomes Disconnected, the Closed handler's signal lets
                    // the while condition end the inner loop promptly.
                    await _senal.WaitAsync(IntervaloSondeo, ct);
                }
            }
            catch (AgenteNoAutorizadoException)
            {
                // Thrown by client calls, including the ones rethrown from ImprimirAsync.
                Revocar("Brimezo ya no reconoce este equipo (fue desactivado o quitado). Vincúlalo de nuevo.");
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter only stops the loop for this service's own cancellation; any other
                // OperationCanceledException falls into the general catch and is retried.
                break;
            }
            catch (Exception ex)
            {
                // Sin conexión: se reintenta con pausa creciente.
                Registro.Error("Sin conexión con el servidor.", ex);
                // The message shows the delay this iteration is about to wait.
                CambiarEstado(EstadoAgente.Desconectado, $"Sin conexión; reintentando en {espera.TotalSeconds:0} s…");
            }

            // Reached when the inner loop ended because the Revocado handler stopped the hub.
            if (_revocado)
            {
                Revocar("Brimezo desactivó o quitó este equipo.");
                break;
            }

            // Also runs after a clean disconnect, so the loop always pauses before reconnecting.
            try { await Task.Delay(espera, ct); } catch (OperationCanceledException) { break; }
            // Example: after a wait of 32 s the next one is min(60, 64) = 60 s.
            espera = TimeSpan.FromSeconds(Math.Min(60, espera.TotalSeconds * 2));
        }
    }

    private HubConnection ConstruirHub(Guid agenteId, string token)
    {
        // The hub URL is the server address without a trailing slash plus /printAgentHub.
        var hub = new HubConnectionBuilder()
            .WithUrl($"{_config.Servidor.TrimEnd('/')}/printAgentHub", o =>
            {
                // Se fuerza LongPolling.
                o.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;
                // El mismo criterio de confianza en el servidor que usa ClienteServidor.
                o.HttpMessageHandlerFactory = prev =>
                {
                    // The factory receives the default handler; it is disposed and replaced by one
                    // built by ConfianzaServidor from the configured server and trust setting.
                    prev.Dispose();
                    return ConfianzaServidor.CrearHandler(_config.Servidor, _config.Confianza);
                };
                // Both headers identify this agent on every hub request.
                o.Headers["X-Brimezo-Agent"] = agenteId.ToString();
                o.Headers["X-Brimezo-Agent-Token"] = token;
            })
            .WithAutomaticReconnect(new ReintentoSiempre())
            .Build();

        // The job id is ignored: the wakeup makes the loop take every pending job anyway.
        hub.On<Guid>("TrabajoNuevo", _ => Revisar());

        hub.On("Revocado", () =>
        {
            // The flag is set before stopping so that, once the inner loop sees Disconnected, the
            // outer loop revokes instead of reconnecting.
            _revocado = true;
            hub.StopAsync();
            Revisar();
        });

        hub.Reconnecting += _ =>
        {
            CambiarEstado(EstadoAgente.Desconectado, "Conexión perdida; reconectando…");
            return Task.CompletedTask;
        };
        // Jobs may have arrived while the channel was down, so an immediate sweep follows.
        hub.Reconnected += _ =>
        {
            CambiarEstado(EstadoAgente.EnLinea, $"En línea · {_config.NombreAgente} ({_config.Empresa})");
            Revisar();
            return Task.CompletedTask;
        };
        hub.Closed += _ =>
        {
            // Wakes the wait so the inner loop notices the Disconnected state without waiting out
            // the 60 s timeout.
            Revisar();
            return Task.CompletedTask;
        };

        return hub;
    }

    private async Task ProcesarPendientesAsync(ClienteServidor cliente, CancellationToken ct)
    {
        // Keeps taking batches until the server returns an empty one, printing the jobs in each
        // batch one by one.
        while (!ct.IsCancellationRequested)
        {
            var lote = await cliente.TomarTrabajosAsync(ct);
            if (lote.Length == 0) break;

            foreach (var t in lote)
                await ImprimirAsync(cliente, t, ct);
        }
    }

    private async Task ImprimirAsync(ClienteServidor cliente, TrabajoAgenteDTO trabajo, CancellationToken ct)
    {
        // Saved so the previous state can be restored once this job ends.
        var anterior = (Estado, Detalle);
        CambiarEstado(EstadoAgente.Imprimiendo, $"Imprimiendo {trabajo.Documento}…");

        string? error = null;
        try
        {
            // The printer is resolved before downloading, so an unknown printer is reported as a
            // job error without downloading the document.
            var impresora = CatalogoImpresoras.Resolver(trabajo.Impresora);

            var bytes = await cliente.DescargarAsync(trabajo.Id, ct);
            // Copies are kept between 1 and 20: 0 becomes 1 and 50 becomes 20.
            var copias = Math.Clamp(trabajo.Copias, 1, 20);

            // Only Raw goes out as raw bytes; every other format is printed as PDF.
            if (trabajo.Formato == FormatoImpresion.Raw)
                ImpresoraRaw.Imprimir(impresora, trabajo.Documento, bytes, copias);
            else
                await ImpresoraPdf.ImprimirAsync(impresora, trabajo.Documento, bytes, copias, ct);

            Registro.Info($"Impreso \"{trabajo.Documento}\" en {impresora} ({trabajo.Id}).");
            UltimoTrabajo = DateTime.Now;
        }
        catch (AgenteNoAutorizadoException)
        {
            // The job is not reported; the outer loop revokes the agent.
            throw; // lo toma el bucle principal
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown abandons the job without reporting a result.
            throw;
        }
        catch (Exception ex)
        {
            // ErrorImpresion messages are shown as they are; other errors get their type name
            // first, for example "IOException: …".
            error = ex is ErrorImpresion ? ex.Message : $"{ex.GetType().Name}: {ex.Message}";
            Registro.Error($"Falló \"{trabajo.Documento}\" ({trabajo.Id}).", ex);
            Aviso?.Invoke("No se pudo imprimir", $"{trabajo.Documento}: {error}", true);
        }

        // Success is reported when no error was captured; a failure of this report propagates to
        // the outer loop, which reconnects.
        await cliente.ReportarResultadoAsync(trabajo.Id, error is null, error, ct);

        // Solo vuelve a "en línea" si nadie lo movió de ahí mientras se imprimía.
        if (Estado == EstadoAgente.Imprimiendo)
            CambiarEstado(anterior.Estado, anterior.Detalle);
    }

    /// <summary>
    /// Clears and saves the credentials, then clears _bucle so Iniciar can start a new loop after
    /// relinking; callers break out of the loop right after.
    /// </summary>
    private void Revocar(string motivo)
    {
        Registro.Info($"Desvinculado: {motivo}");
        _config.Desvincular();
        _config.Guardar();
        // Reset so a later loop started after relinking does not revoke again at once.
        _revocado = false;
        CambiarEstado(EstadoAgente.SinVincular, motivo);
        Aviso?.Invoke("Equipo desvinculado", motivo, true);
        _bucle = null;
    }

    private void CambiarEstado(EstadoAgente estado, string detalle)
    {
        Estado = estado;
        Detalle = detalle;
        Cambio?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        // The loop is stopped first because it may still be waiting on the semaphore that is
        // disposed next.
        await DetenerAsync();
        _senal.Dispose();
    }

    // Reintenta siempre, con pausa creciente hasta 60 s entre reintentos.
    private sealed class ReintentoSiempre : IRetryPolicy
    {
        /// <summary>
        /// The delay is min(60, 2^min(count, 6)) seconds: 1, 2, 4, 8, 16, 32, then 64 capped to 60.
        /// It never returns null, so reconnection never gives up.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext c) =>
            TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, Math.Min(c.PreviousRetryCount, 6))));
    }
}
