/*
 * Wraps one HttpClient for the agent's REST calls: starting and claiming a pairing, reporting
 * printers, taking queued jobs, downloading their content and posting results. Once paired,
 * requests carry the agent id and token as headers. Every response passes through Verificar, which
 * turns 401 into AgenteNoAutorizadoException and other failures into HttpRequestException.
 * ConfianzaServidor supplies the handler; when a pin is present, it replaces default certificate
 * validation with a hash-and-expiry check tied to the configured origin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brimezo.Shared.Impresion;

namespace Brimezo.PrintAgent;

/// <summary>
/// A distinct type for a 401, kept separate from the HttpRequestException used for every other
/// failed status.
/// </summary>
internal sealed class AgenteNoAutorizadoException : Exception
{
    public AgenteNoAutorizadoException()
        : base("El servidor rechazó las credenciales de este equipo.") { }
}

internal sealed class ClienteServidor : IDisposable
{
    private readonly HttpClient _http;
    public ClienteServidor(string servidor, Guid? agenteId = null, string token = null,
        ConfianzaServidor confianza = null)
    {
        // The trailing slash is trimmed and then added back on BaseAddress, so the relative API
        // routes always resolve beneath the server root.
        Servidor = servidor.TrimEnd('/');
        _http = new HttpClient(ConfianzaServidor.CrearHandler(Servidor, confianza))
        { BaseAddress = new Uri(Servidor + "/"), Timeout = TimeSpan.FromSeconds(100) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("GalriRo/" + VersionAgente.Actual);
        // Headers are set only when both values exist; the unpaired client used for pairing sends
        // none.
        if (agenteId.HasValue && token is not null)
        {
            _http.DefaultRequestHeaders.Add(ProtocoloAgenteImpresion.HeaderAgente, agenteId.Value.ToString());
            _http.DefaultRequestHeaders.Add(ProtocoloAgenteImpresion.HeaderToken, token);
        }
    }

    public string Servidor { get; }
    /// <summary>
    /// Routes are relative to BaseAddress; for example, "jobs/take" becomes
    /// "api/print-agent/jobs/take".
    /// </summary>
    private static string Ruta(string sufijo) => ProtocoloAgenteImpresion.RutaApi + "/" + sufijo;

    public Task<InicioVinculacionResponse> IniciarVinculacionAsync(CancellationToken ct) =>
        PostAsync<InicioVinculacionResponse>("pairing/start",
            new InicioVinculacionRequest { Equipo = Environment.MachineName, Version = VersionAgente.Actual }, ct);

    /// <summary>
    /// Needs the SolicitudId and ClaveSondeo returned by the start call.
    /// </summary>
    public Task<ReclamoVinculacionResponse> ReclamarVinculacionAsync(
        InicioVinculacionResponse inicio, CancellationToken ct) =>
        PostAsync<ReclamoVinculacionResponse>("pairing/claim",
            new ReclamoVinculacionRequest { SolicitudId = inicio.SolicitudId, ClaveSondeo = inicio.ClaveSondeo }, ct);

    public async Task ReportarImpresorasAsync(List<ImpresoraLocalDTO> impresoras, CancellationToken ct)
    {
        using var r = await _http.PostAsJsonAsync(Ruta("printers"), new ReporteImpresorasRequest
        {
            Version = VersionAgente.Actual,
            Equipo = Environment.MachineName,
            Impresoras = impresoras
        }, Json, ct);
        Verificar(r);
    }

    public async Task<TrabajoAgenteDTO[]> TomarTrabajosAsync(CancellationToken ct)
    {
        using var r = await _http.PostAsync(Ruta("jobs/take"), content: null, ct);
        Verificar(r);
        // An empty or JSON-null body yields an empty array instead of null.
        return await r.Content.ReadFromJsonAsync<TrabajoAgenteDTO[]>(Json, ct) ?? [];
    }

    public async Task<byte[]> DescargarAsync(Guid trabajoId, CancellationToken ct)
    {
        using var r = await _http.GetAsync(Ruta($"jobs/{trabajoId}/content"), ct);
        Verificar(r);
        // The whole content is read into memory before it is returned.
        return await r.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task ReportarResultadoAsync(Guid trabajoId, bool exito, string error, CancellationToken ct)
    {
        using var r = await _http.PostAsJsonAsync(Ruta($"jobs/{trabajoId}/result"),
            new ResultadoTrabajoRequest { Exito = exito, Error = error }, Json, ct);
        if (r.StatusCode == HttpStatusCode.NotFound) return; // el trabajo prescribió: nada que reportar
        Verificar(r);
    }

    private async Task<T> PostAsync<T>(string ruta, object cuerpo, CancellationToken ct)
    {
        using var r = await _http.PostAsJsonAsync(Ruta(ruta), cuerpo, Json, ct);
        Verificar(r);
        // A null deserialized body is treated as an error, so callers of PostAsync never receive
        // null.
        return await r.Content.ReadFromJsonAsync<T>(Json, ct)
               ?? throw new InvalidDataException("Respuesta vacía del servidor.");
    }

    private static void Verificar(HttpResponseMessage r)
    {
        // 401 and 429 are checked first, so each surfaces with its own exception or message before
        // the generic status check.
        if (r.StatusCode == HttpStatusCode.Unauthorized) throw new AgenteNoAutorizadoException();
        if (r.StatusCode == (HttpStatusCode)429)
            throw new HttpRequestException("El servidor pidió esperar (demasiadas solicitudes).");
        r.EnsureSuccessStatusCode();
    }

    public void Dispose() => _http.Dispose();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

internal static class VersionAgente
{
    public static string Actual { get; } = typeof(VersionAgente).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}

internal sealed record ConfianzaServidor(string Servidor, string Sha256, DateTimeOffset Expira)
{
    /// <summary>
    /// Accepts a certificate only when the shared pin check passes for this server, request URI,
    /// hash, expiry and the current time. The only policy error allowed is a chain error, so a name
    /// mismatch fails.
    /// </summary>
    public bool Validar(Uri solicitud, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
        System.Net.Security.SslPolicyErrors errores,
        System.Security.Cryptography.X509Certificates.X509Chain cadena = null)
    {
        if (solicitud is null || certificado is null) return false;
        if (!BravoTro.Core.RestaurantCertificateTrust.Matches(Servidor, solicitud, Sha256, Expira,
                certificado.RawData, DateTimeOffset.UtcNow)
            || (errores & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            return false;
        // Chain statuses may report only an untrusted root or a partial chain, so a pinned
        // self-signed certificate passes while any other status, such as Revoked, fails.
        return cadena is null || cadena.ChainStatus.All(s =>
            (s.Status & ~(System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot
                | System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.PartialChain)) == 0);
    }

    public static HttpClientHandler CrearHandler(string servidor, ConfianzaServidor confianza)
    {
        // Redirects are returned instead of followed, so a 3xx response ends in Verificar's status
        // check.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // Without a pin, the platform's default certificate validation applies.
        if (confianza is null) return handler;
        // A pin for another origin throws instead of being applied to this server.
        if (BravoTro.Core.RestaurantCertificateTrust.Origin(servidor)
            != BravoTro.Core.RestaurantCertificateTrust.Origin(confianza.Servidor))
            throw new InvalidDataException("La confianza HTTPS no corresponde al servidor de impresión.");
        handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
            confianza.Validar(request.RequestUri, certificate, errors, chain);
        return handler;
    }
}
