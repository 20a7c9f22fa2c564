/*
 * Runs the BravoTro pairing flow end to end against the shared test server. A device starts
 * pairing, and its claim stays Pending until an administrator approves the pairing code. The next
 * claim then delivers a device id, a secret and a policy, which is checked with the server's
 * public key fetched at the start. A third claim shows that the hand-over is spent. A policy
 * request carrying a changed token is refused with 401. Reclamar and Leer post and read JSON with
 * the same options, and fail the test with the response body when the status is not a success.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravoTro.Core;
using Brimezo.Tests.Server;

namespace Brimezo.Tests.BravoTro;

[Collection(ServidorCollection.Nombre)]
public class BravoTroPairingRoutesTests(ServidorFixture servidor)
{
    // As BravoTro.Windows' ApiClient reads and writes.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { Converters = { new JsonStringEnumConverter(null, false) } };

    [Fact]
    public async Task UnEquipoAprobadoRecibeUnaPoliticaFirmadaYUnTokenAjenoEsRechazado()
    {
        var http = servidor.CreateClient();
        // The key is read first so that the policy delivered after approval can be checked against
        // what the server publishes.
        var clave = await http.GetFromJsonAsync<PublicKeyResponse>("api/bravotro/public-key", Json);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(clave!.PublicKeyPem);
        var inicio = await Leer<PairingStartResponse>(await http.PostAsJsonAsync("api/bravotro/pairing/start",
            new PairingStartRequest("CAJA-1", "1.0.0", ReleaseChannel.Development), Json));
        var reclamo = new PairingClaimRequest(inicio.PairingId, inicio.PollSecret);
        // Before approval the same claim only reports Pending and carries no device data.
        Assert.Equal(PairingStatus.Pending, (await Reclamar(http, reclamo)).Status);

        var (empresa, token) = await servidor.AdministradorAsync();
        var admin = servidor.CreateClient();
        admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var aprobado = await admin.PostAsJsonAsync("api/bravotro/pairing/approve",
            new PairingApproveRequest(empresa, inicio.Code, "Caja 1", "Centro", DeviceRole.Cashier, true), Json);
        Assert.True(aprobado.IsSuccessStatusCode, await aprobado.Content.ReadAsStringAsync());

        var entrega = await Reclamar(http, reclamo);
        Assert.Equal(PairingStatus.Approved, entrega.Status);
        // Checked with the imported public key, this company, the delivered device id, the
        // Development channel and the current time.
        var politica = VerifiedDevicePolicy.Verify(entrega.Policy!, rsa, empresa, entrega.DeviceId!.Value,
            ReleaseChannel.Development, DateTimeOffset.UtcNow);
        Assert.Equal(DeviceRole.Cashier, politica.ApprovedRole);
        // The secret is handed over once.
        Assert.Equal(PairingStatus.Completed, (await Reclamar(http, reclamo)).Status);

        var ajeno = new HttpRequestMessage(HttpMethod.Get, "api/bravotro/device/policy");
        ajeno.Headers.Add(EnrollmentProtocol.DeviceHeader, entrega.DeviceId.Value.ToString("D"));
        // Appending one character keeps the right device id but gives a token other than the
        // issued secret, so the refusal rests on the token alone.
        ajeno.Headers.Add(EnrollmentProtocol.TokenHeader, entrega.DeviceSecret + "0");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(ajeno)).StatusCode);
    }

    private static async Task<PairingClaimResponse> Reclamar(HttpClient http, PairingClaimRequest reclamo) =>
        await Leer<PairingClaimResponse>(await http.PostAsJsonAsync("api/bravotro/pairing/claim", reclamo, Json));

    private static async Task<T> Leer<T>(HttpResponseMessage respuesta)
    {
        // Asserting here puts the server's error body in the failure message, instead of a JSON
        // read error on a non-success response.
        Assert.True(respuesta.IsSuccessStatusCode, await respuesta.Content.ReadAsStringAsync());
        return (await respuesta.Content.ReadFromJsonAsync<T>(Json))!;
    }
}
