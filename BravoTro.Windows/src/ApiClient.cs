/*
 * Sends JSON requests to the pairing, policy and certificate endpoints of one server origin and
 * turns the replies into typed objects. Each public method names an endpoint and passes device
 * credentials only where the device must authenticate. All of them go through SendAsync, which
 * builds the URL, adds headers, rejects redirects and error statuses with user-facing messages,
 * and reads at most 1 MiB before deserializing. One HttpClient serves every call until Dispose
 * releases it.
 */
using System.Net;
using System.Net.Http.Json;
using BravoTro.Core;

namespace BravoTro.Windows;

internal sealed class ApiClient : IDisposable
{
    private readonly HttpClient client;
    private readonly Uri origin;
    /// <summary>
    /// 1,048,576 bytes. It is checked against the declared Content-Length and again while
    /// streaming, because the header may be absent.
    /// </summary>
    private const int MaxResponseBytes = 1 * 1024 * 1024;
    /// <summary>
    /// A null naming policy keeps enum member names as written, and false rejects enums sent as
    /// numbers.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(null, false) } };

    public ApiClient(string server, HttpMessageHandler? testHandler = null)
    {
        origin = ServerAddress.ParseOrigin(server);
        // A supplied test handler is used as given, so its redirect and cookie behaviour is
        // whatever the caller configured.
        HttpMessageHandler handler = testHandler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        // No redirects and no local cookies.
        client = new(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public Task<PublicKeyResponse> PublicKeyAsync(CancellationToken ct) =>
        SendAsync<PublicKeyResponse>(HttpMethod.Get, "public-key", null, null, ct);

    public Task<PairingStartResponse> StartAsync(PairingStartRequest body, CancellationToken ct) =>
        SendAsync<PairingStartResponse>(HttpMethod.Post, "pairing/start", body, null, ct);

    public Task<PairingClaimResponse> ClaimAsync(PairingClaimRequest body, CancellationToken ct) =>
        SendAsync<PairingClaimResponse>(HttpMethod.Post, "pairing/claim", body, null, ct);

    public Task<SignedPolicy> PolicyAsync(Guid deviceId, string deviceSecret, CancellationToken ct) =>
        SendAsync<SignedPolicy>(HttpMethod.Get, "device/policy", null, (deviceId, deviceSecret), ct);

    public Task<SignedPolicy> RegisterRestaurantCertificateAsync(
        Guid deviceId, string deviceSecret, RegisterRestaurantCertificateRequest body, CancellationToken ct) =>
        SendAsync<SignedPolicy>(HttpMethod.Post, "device/restaurant-certificate", body, (deviceId, deviceSecret), ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string endpoint, object? body,
        (Guid DeviceId, string Secret)? device, CancellationToken ct)
    {
        // Every endpoint sits under api/bravotro/ relative to the origin parsed in the constructor,
        // so "pairing/start" is passed on as "api/bravotro/pairing/start".
        using var request = new HttpRequestMessage(method, ServerAddress.Api(origin, "api/bravotro/" + endpoint));
        request.Headers.Accept.ParseAdd("application/json");
        if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);
        // Only PolicyAsync and RegisterRestaurantCertificateAsync pass credentials. The ID uses
        // the "D" format, which is hyphenated and has no braces.
        if (device is { } install)
        {
            request.Headers.Add("X-Brimezo-Device", install.DeviceId.ToString("D"));
            request.Headers.Add("X-Brimezo-Device-Token", install.Secret);
        }
        // ResponseHeadersRead returns once the headers arrive, so the status and length checks
        // below run before the body is buffered.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // With auto-redirect off, a redirect comes back as a plain 3xx response and fails here
        // before any body is read.
        if ((int)response.StatusCode is >= 300 and < 400)
            throw new InvalidDataException("El servidor intentó redirigir la solicitud. No se enviaron credenciales a otra dirección.");
        if (!response.IsSuccessStatusCode)
        {
            // 401 and 403 share a message, as do 409 and 410. Any status without its own arm
            // reports its numeric code.
            string message = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    "Brimezo rechazó la vinculación o el equipo fue revocado. El administrador debe revisar sus permisos.",
                HttpStatusCode.NotFound =>
                    "Este servidor todavía no tiene habilitada BravoTro. Revisa que el backend del piloto esté publicado en Dev.",
                HttpStatusCode.Conflict or HttpStatusCode.Gone =>
                    "El código ya se utilizó o venció. Solicita un código nuevo; el administrador puede revocar la vinculación anterior.",
                (HttpStatusCode)429 => "Hay demasiados intentos de vinculación. Espera un momento antes de solicitar otro código.",
                _ => $"Brimezo no pudo completar la solicitud (HTTP {(int)response.StatusCode}). Inténtalo nuevamente.",
            };
            throw new InvalidOperationException(message);
        }
        // A null ContentLength does not match the pattern, so bodies with no declared length rely
        // on the loop's check.
        if (response.Content.Headers.ContentLength is > MaxResponseBytes)
            throw new InvalidDataException("La respuesta de Brimezo excede el tamaño permitido.");
        using var source = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[8192];
        int read;
        while ((read = await source.ReadAsync(chunk, ct)) > 0)
        {
            // The check runs before the write, so the buffer never grows past the cap. For
            // example, 1,045,000 buffered bytes plus an 8,192-byte chunk make 1,053,192, which
            // throws.
            if (buffer.Length + read > MaxResponseBytes)
                throw new InvalidDataException("La respuesta de Brimezo excede el tamaño permitido.");
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer avoids a copy, and the span is cut to Length because the backing array can be
        // larger. A body of JSON null deserializes to null and raises the empty-response error.
        return System.Text.Json.JsonSerializer.Deserialize<T>(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), JsonOptions)
            ?? throw new InvalidDataException("La respuesta de Brimezo está vacía.");
    }

    public void Dispose() => client.Dispose();
}
