using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravoTro.Core;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Tests.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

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
        var clave = await http.GetFromJsonAsync<PublicKeyResponse>("api/bravotro/public-key", Json);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(clave!.PublicKeyPem);
        var inicio = await Leer<PairingStartResponse>(await http.PostAsJsonAsync("api/bravotro/pairing/start",
            new PairingStartRequest("CAJA-1", "1.0.0", ReleaseChannel.Development), Json));
        var reclamo = new PairingClaimRequest(inicio.PairingId, inicio.PollSecret);
        Assert.Equal(PairingStatus.Pending, (await Reclamar(http, reclamo)).Status);

        var (empresa, token) = await AdministradorAsync();
        var admin = servidor.CreateClient();
        admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var aprobado = await admin.PostAsJsonAsync("api/bravotro/pairing/approve",
            new PairingApproveRequest(empresa, inicio.Code, "Caja 1", "Centro", DeviceRole.Cashier, true), Json);
        Assert.True(aprobado.IsSuccessStatusCode, await aprobado.Content.ReadAsStringAsync());

        var entrega = await Reclamar(http, reclamo);
        Assert.Equal(PairingStatus.Approved, entrega.Status);
        var politica = VerifiedDevicePolicy.Verify(entrega.Policy!, rsa, empresa, entrega.DeviceId!.Value,
            ReleaseChannel.Development, DateTimeOffset.UtcNow);
        Assert.Equal(DeviceRole.Cashier, politica.ApprovedRole);
        // The secret is handed over once.
        Assert.Equal(PairingStatus.Completed, (await Reclamar(http, reclamo)).Status);

        var ajeno = new HttpRequestMessage(HttpMethod.Get, "api/bravotro/device/policy");
        ajeno.Headers.Add(EnrollmentProtocol.DeviceHeader, entrega.DeviceId.Value.ToString("D"));
        ajeno.Headers.Add(EnrollmentProtocol.TokenHeader, entrega.DeviceSecret + "0");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(ajeno)).StatusCode);
    }

    private static async Task<PairingClaimResponse> Reclamar(HttpClient http, PairingClaimRequest reclamo) =>
        await Leer<PairingClaimResponse>(await http.PostAsJsonAsync("api/bravotro/pairing/claim", reclamo, Json));

    private static async Task<T> Leer<T>(HttpResponseMessage respuesta)
    {
        Assert.True(respuesta.IsSuccessStatusCode, await respuesta.Content.ReadAsStringAsync());
        return (await respuesta.Content.ReadFromJsonAsync<T>(Json))!;
    }

    /// <summary>A company with an active user, and a bearer token for that user with the admin role.</summary>
    private async Task<(Guid Empresa, string Token)> AdministradorAsync()
    {
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var inquilino = new Inquilino { InquilinoId = Guid.NewGuid(), TituloEmpresa = "Restaurante de pruebas" };
        string id = Guid.NewGuid().ToString();
        db.Users.Add(new ApplicationUser { Id = id, UserName = id, Email = id + "@pruebas.test", Nombre = "Admin", EsActivo = true, Inquilino = inquilino });
        await db.SaveChangesAsync();
        var llave = alcance.ServiceProvider.GetRequiredService<IConfiguration>()["jwt:key"]!;
        string token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            claims: [new Claim(ClaimTypes.NameIdentifier, id), new Claim(ClaimTypes.Role, "admin")],
            expires: DateTime.UtcNow.AddMinutes(10),
            signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(llave)), SecurityAlgorithms.HmacSha256)));
        return (inquilino.InquilinoId, token);
    }
}
