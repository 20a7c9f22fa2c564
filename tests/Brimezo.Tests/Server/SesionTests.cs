/*
 * Signs up a new user through the API, follows the confirmation link from the mail kept by the
 * Mailgun API, and checks that sign-in needs a role and the right password before the returned
 * bearer token opens a protected route. The test shares one server through the collection fixture
 * and reads the server's own configuration for the mailbox address and key. The default company's
 * concepts are seeded first because sign-up copies them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Brimezo.Tests.Server;

[Collection(ServidorCollection.Nombre)]
public class SesionTests(ServidorFixture servidor)
{
    [Fact]
    public async Task UnUsuarioNuevoConfirmaSuCorreoEntraYUsaUnaRutaProtegida()
    {
        await ConceptosDelInquilinoDefaultAsync();
        // Redirects are turned off so the confirmation's own 302 answer can be asserted instead of
        // being followed.
        var http = servidor.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // A fresh address on each run keeps sign-up from colliding with users left in the shared
        // test database.
        string correo = $"nuevo{Guid.NewGuid():N}@pruebas.test";
        var alta = await http.PostAsJsonAsync("api/Cuentas/Crear", new UserInfo
        {
            Email = correo, Password = "Clave.Segura123", Nombre = "Ana", ApellidoPaterno = "Prueba", ApellidoMaterno = "Uno", Celular = "5512345678",
        });
        Assert.True(alta.IsSuccessStatusCode, await alta.Content.ReadAsStringAsync());

        // The confirmation link comes in the mail that the Mailgun stand-in kept.
        var enlace = await EnlaceDeConfirmacionAsync(correo);
        // The mailed link is absolute; only its path and query are sent, so the request goes to
        // the in-memory test server.
        var confirmacion = await http.GetAsync(new Uri(enlace).PathAndQuery);
        Assert.Equal(HttpStatusCode.Redirect, confirmacion.StatusCode);

        // A user with no role can't sign in; an administrator gives the role.
        var sinRol = await http.PostAsJsonAsync("api/Cuentas/Login", new UserInfoLogin { Email = correo, Password = "Clave.Segura123" });
        Assert.Equal(HttpStatusCode.BadRequest, sinRol.StatusCode);
        using (var alcance = servidor.Services.CreateScope())
        {
            var usuarios = alcance.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var usuario = await usuarios.FindByEmailAsync(correo);
            Assert.True(usuario!.EmailConfirmed);
            // The role is added straight through UserManager, so the next sign-in attempt differs
            // from the refused one only by that role.
            Assert.True((await usuarios.AddToRoleAsync(usuario, "admin")).Succeeded);
        }

        var malaClave = await http.PostAsJsonAsync("api/Cuentas/Login", new UserInfoLogin { Email = correo, Password = "Otra.Clave123" });
        Assert.Equal(HttpStatusCode.BadRequest, malaClave.StatusCode);

        var entrada = await http.PostAsJsonAsync("api/Cuentas/Login", new UserInfoLogin { Email = correo, Password = "Clave.Segura123" });
        var token = (await entrada.Content.ReadFromJsonAsync<UserToken>())!.Token;
        // Before the Authorization header is set, the same route answers 401, which shows the 200
        // below comes from the token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/Usuarios/mis-empresas")).StatusCode);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("api/Usuarios/mis-empresas")).StatusCode);
    }

    /// <summary>The income, cost and fixed-expense concepts of the default company, which sign-up copies and an
    /// administrator sets up.</summary>
    private async Task ConceptosDelInquilinoDefaultAsync()
    {
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var inquilino = Guid.Parse(alcance.ServiceProvider.GetRequiredService<IConfiguration>()["InquilinoDefault:ID"]!);
        // Each concept type is added only when the default company has none of it, so running the
        // tests again adds no duplicates.
        foreach (var tipo in new[] { TipoDeConcepto.Ingreso, TipoDeConcepto.Costo, TipoDeConcepto.IngresoaGastoFijo })
            if (!await db.Conceptos.AnyAsync(x => x.InquilinoId == inquilino && x.Tipo == tipo))
                db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = inquilino, Tipo = tipo, Valor = tipo.ToString(), Descripcion = tipo.ToString(), Activo = true });
        await db.SaveChangesAsync();
    }

    private async Task<string> EnlaceDeConfirmacionAsync(string correo)
    {
        var config = servidor.Services.GetRequiredService<IConfiguration>();
        using var buzon = new HttpClient();
        buzon.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes("api:" + config["Mailgun:ApiKey"])));
        // The mailbox is read with Basic auth as user "api" and the configured key, at the
        // configured base address.
        var lista = JsonNode.Parse(await buzon.GetStringAsync(config["Mailgun:BaseUrl"] + "/mg.mail.example/messages"))!;
        // When the address appears more than once, the last matching message is taken.
        var html = lista["items"]!.AsArray().Last(x => (string)x!["to"]! == correo)!["html"]!.GetValue<string>();
        // The link is the first single-quoted href in the HTML body; it is HTML-decoded because
        // the query string in markup carries escaped ampersands.
        return HttpUtility.HtmlDecode(Regex.Match(html, "href='([^']+)'").Groups[1].Value);
    }
}
