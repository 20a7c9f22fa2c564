/*
 * Tests company administration through the server's HTTP API, each as a newly created tenant
 * administrator so that tests on the shared server do not see each other's data. AdminAsync pairs
 * that tenant id with a client that holds the bearer token and does not follow redirects.
 * UsuarioDe reads the tenant's user straight from the database, ClienteAsync creates a customer
 * and returns its id, and Hub builds SignalR connections to the in-memory server. Some tests seed
 * or inspect rows with ApplicationDbContext inside a scope, and the recovery test reads the sent
 * mail from the mail service API configured for the server.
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
using Brimezo.Shared.DTOs.Monitor;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Nomina;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Brimezo.Tests.Server;

/// <summary>Company administration: users and companies, customer portal, settings and concepts, tenant
/// assets, onboarding, branches and departments, monitoring, quick search and password recovery.</summary>
[Collection(ServidorCollection.Nombre)]
public class AdministracionTests(ServidorFixture servidor)
{
    private async Task<(Guid Empresa, HttpClient Http)> AdminAsync()
    {
        var (empresa, token) = await servidor.AdministradorAsync();
        // Redirects are turned off so a 302 reaches the test as it is, which the recovery test
        // depends on.
        var http = servidor.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (empresa, http);
    }

    private string UsuarioDe(Guid empresa)
    {
        using var alcance = servidor.Services.CreateScope();
        // Single fails unless the tenant has exactly one user whose current tenant it is, so call
        // it before that user switches company.
        return alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>().Users.Where(x => x.Inquilino.InquilinoId == empresa).Select(x => x.Id).Single();
    }

    private static async Task<Guid> ClienteAsync(HttpClient http, string nombre)
    {
        // A minimal customer with the generic RFC and sales-note billing; the response body is the
        // new customer's id.
        var alta = await http.PostAsJsonAsync("api/Cliente", new ClienteConfiguracionAjuste
        {
            Cliente = new Cliente { Nombre = nombre, Rfc = "XAXX010101000", ClienteProveedor = ClienteProveedor.Cliente, ModalidadFacturacion = ModalidadFacturacionCliente.NotaDeVenta },
        });
        Assert.True(alta.IsSuccessStatusCode, await alta.Content.ReadAsStringAsync());
        return await alta.Content.ReadFromJsonAsync<Guid>();
    }

    [Fact]
    public async Task ElAdministradorDaUnaEmpresaYRolYElUsuarioCambiaSoloAEmpresasSuyas()
    {
        var (empresa, http) = await AdminAsync();
        string usuario = UsuarioDe(empresa);
        // The user is linked to otra below but never to ajena, which serves as the foreign
        // company.
        var otra = new Inquilino { InquilinoId = Guid.NewGuid(), TituloEmpresa = "Sucursal norte" };
        var ajena = new Inquilino { InquilinoId = Guid.NewGuid(), TituloEmpresa = "Empresa ajena" };
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.Inquilinos.AddRange(otra, ajena);
            await db.SaveChangesAsync();
        }

        // The user gets the admin role in both companies, and only its own company is marked as
        // the default.
        foreach (var inquilino in new[] { empresa, otra.InquilinoId })
            Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsJsonAsync("api/Usuarios/empresa-rol",
                new EditarUsuarioEmpresaRolDTO { UserId = usuario, InquilinoId = inquilino, RoleId = "admin", EsPredeterminada = inquilino == empresa })).StatusCode);
        var mias = await http.GetFromJsonAsync<List<UsuarioEmpresaRolDTO>>("api/Usuarios/mis-empresas");
        // Both lists are sorted so that the comparison ignores the order in which the server
        // returns them.
        Assert.Equal(new[] { empresa, otra.InquilinoId }.OrderBy(x => x), mias!.Select(x => x.InquilinoId).OrderBy(x => x));

        var cambio = await http.PostAsJsonAsync("api/Usuarios/cambiar-empresa", new EmpresaActualDTO { InquilinoId = otra.InquilinoId });
        // Switching company returns a new non-empty token.
        Assert.False(string.IsNullOrEmpty((await cambio.Content.ReadFromJsonAsync<UserToken>())!.Token));
        var manager = await http.GetFromJsonAsync<List<UsuarioManagerDTO>>("api/Usuarios/manager");
        // The manager list now shows otra as the user's current company.
        Assert.Equal(otra.InquilinoId, manager!.Single(x => x.UserId == usuario).InquilinoId);

        // With no link to ajena, switching to it is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsJsonAsync("api/Usuarios/cambiar-empresa", new EmpresaActualDTO { InquilinoId = ajena.InquilinoId })).StatusCode);
        // A link request with an unknown role id is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/Usuarios/empresa-rol",
            new EditarUsuarioEmpresaRolDTO { UserId = usuario, InquilinoId = ajena.InquilinoId, RoleId = "no-existe" })).StatusCode);
    }

    [Fact]
    public async Task UnContactoInvitadoActivaSuCuentaYConsultaElPortal()
    {
        var (_, http) = await AdminAsync();
        var cliente = await ClienteAsync(http, "Cliente del portal");
        string correo = $"portal{Guid.NewGuid():N}@pruebas.test";
        var invitacion = await http.PostAsJsonAsync("api/portal-admin/invitar", new InvitarPortalUsuarioDTO { ClienteId = cliente, Email = correo });
        Assert.True(invitacion.IsSuccessStatusCode, await invitacion.Content.ReadAsStringAsync());
        // The response carries both the activation link and the new contact's user id.
        var creada = (await invitacion.Content.ReadFromJsonAsync<InvitacionPortalCreadaDTO>())!;
        var liga = creada.LigaDeActivacion;
        // A second invitation for the same customer and email is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/portal-admin/invitar", new InvitarPortalUsuarioDTO { ClienteId = cliente, Email = correo })).StatusCode);

        // The link's token sets the contact's password, as a password reset does.
        var portal = servidor.CreateClient();
        var activacion = await portal.PostAsJsonAsync("api/Cuentas/ResetearPassword", new ResetPassword
        {
            Email = correo, Token = HttpUtility.ParseQueryString(new Uri(liga).Query)["token"], Password = "Portal.Clave123", ConfirmarPassword = "Portal.Clave123",
        });
        Assert.True(activacion.IsSuccessStatusCode, await activacion.Content.ReadAsStringAsync());
        var entrada = await portal.PostAsJsonAsync("api/Cuentas/Login", new UserInfoLogin { Email = correo, Password = "Portal.Clave123" });
        // From here on, the portal client acts with the contact's own token.
        portal.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await entrada.Content.ReadFromJsonAsync<UserToken>())!.Token);

        var resumen = await portal.GetFromJsonAsync<PortalResumenDTO>("api/portal/resumen");
        Assert.Equal("Cliente del portal", resumen!.ClienteNombre);
        Assert.Equal(HttpStatusCode.OK, (await portal.GetAsync("api/portal/mis-ordenes")).StatusCode);
        // A portal token is refused everywhere outside the portal API.
        Assert.Equal(HttpStatusCode.Unauthorized, (await portal.GetAsync("api/portal-admin/cliente/" + cliente + "/usuarios")).StatusCode);

        // Once revoked, the contact can no longer sign in.
        Assert.True((await http.PostAsJsonAsync("api/portal-admin/revocar", new RevocarPortalUsuarioDTO { UserId = creada.UserId })).IsSuccessStatusCode);
        // After revocation, the same email and password are refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await portal.PostAsJsonAsync("api/Cuentas/Login", new UserInfoLogin { Email = correo, Password = "Portal.Clave123" })).StatusCode);
    }

    [Fact]
    public async Task LosConceptosDeUnClienteSeGuardanEnLaConsolaYSoloLosDelCfdiVanAFacturar()
    {
        var (_, http) = await AdminAsync();
        // Local helper that returns the new concept's id without checking the status code.
        async Task<Guid> Concepto(TipoDeConcepto tipo, string valor)
        {
            var alta = await http.PostAsJsonAsync("api/Concepto", new Concepto { Tipo = tipo, Valor = valor, Descripcion = tipo.ToString(), Activo = true });
            return await alta.Content.ReadFromJsonAsync<Guid>();
        }
        var folio = await Concepto(TipoDeConcepto.FolioFacturas, "100");
        var usoCfdi = await Concepto(TipoDeConcepto.UsoCFDI, "G03");
        var cliente = await ClienteAsync(http, "Cliente con ajustes");

        // Links the customer to both concepts; the response body is the id of the configuration
        // that holds the links.
        var consola = await http.PostAsJsonAsync("api/Consola", new ConfiguraciondelSistema
        {
            Cliente = new Cliente { ClienteId = cliente, Nombre = "Cliente con ajustes", Rfc = "XAXX010101000" },
            ConfiguracionAjustes = [new ConfiguracionAjustes { ConceptoId = folio }, new ConfiguracionAjustes { ConceptoId = usoCfdi }],
        });
        Assert.True(consola.IsSuccessStatusCode, await consola.Content.ReadAsStringAsync());
        var configuracion = await consola.Content.ReadFromJsonAsync<Guid>();

        var ajustes = await http.GetFromJsonAsync<List<ConfiguracionAjustes>>("api/Consola/" + cliente);
        // The stored setting reports the type of the concept it points to.
        Assert.Equal(TipoDeConcepto.FolioFacturas, ajustes!.Single(x => x.ConceptoId == folio).TipoConcepto);
        var paraFacturar = await http.GetFromJsonAsync<List<ConfiguracionAjustes>>("api/Consola/AjustesparaFacturar/" + cliente);
        // Of the two linked concepts, only UsoCFDI is returned for invoicing.
        Assert.Equal([usoCfdi], paraFacturar!.Select(x => x.ConceptoId));

        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"api/Consola/{configuracion}/{folio}")).StatusCode);
        // The second delete finds nothing, which shows the first one removed the link.
        Assert.Equal(HttpStatusCode.NotFound, (await http.DeleteAsync($"api/Consola/{configuracion}/{folio}")).StatusCode);
        // The concept itself stays listed after its link is removed; the search matches
        // Descripcion, which the helper set to the type name.
        var pagina = await http.GetFromJsonAsync<PaginadorGenerico<Concepto>>("api/Concepto?buscar=FolioFacturas&filtro=true&pagina=1");
        Assert.Equal([folio], pagina!.Resultado!.Select(x => x.ConceptoId));
    }

    [Fact]
    public async Task ElLogoDelInquilinoSeSubeSeDescargaYSeBorra()
    {
        var (_, http) = await AdminAsync();
        byte[] logo = Encoding.ASCII.GetBytes("PNG de prueba");
        Assert.True((await http.PostAsJsonAsync("api/InquilinoAsset", new InquilinoAssetUploadDTO { Tipo = TipoActivo.Logotipo, FileName = "logo.png", ContentType = "image/png", Content = logo })).IsSuccessStatusCode);
        var lista = await http.GetFromJsonAsync<List<InquilinoAssetSummaryDTO>>("api/InquilinoAsset");
        // SizeBytes equals the upload length, 13 bytes here.
        Assert.Equal(logo.Length, lista!.Single(x => x.Tipo == TipoActivo.Logotipo).SizeBytes);
        // The route takes the enum's numeric value, and the download must match the uploaded bytes
        // exactly.
        Assert.Equal(logo, await http.GetByteArrayAsync("api/InquilinoAsset/download/" + (int)TipoActivo.Logotipo));

        // Empty content is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/InquilinoAsset", new InquilinoAssetUploadDTO { Tipo = TipoActivo.LogoTicket, FileName = "vacio.png", Content = [] })).StatusCode);
        Assert.True((await http.DeleteAsync("api/InquilinoAsset/" + (int)TipoActivo.Logotipo)).IsSuccessStatusCode);
        // After deletion, downloading the same asset type returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/InquilinoAsset/download/" + (int)TipoActivo.Logotipo)).StatusCode);
    }

    [Fact]
    public async Task LaConfiguracionInicialMarcaListoElPrimerClienteYLaBusquedaLoEncuentra()
    {
        var (_, http) = await AdminAsync();
        // Picks the onboarding item with id "base.cliente" from the status.
        OnboardingItemDTO Cliente(OnboardingStatusDTO estado) => estado.Items.Single(x => x.Id == "base.cliente");
        Assert.Equal(OnboardingState.Pending, Cliente((await http.GetFromJsonAsync<OnboardingStatusDTO>("api/Onboarding/status"))!).State);
        // Eight hex characters keep the name unique across runs.
        string nombre = "Zapateria " + Guid.NewGuid().ToString("N")[..8];
        var cliente = await ClienteAsync(http, nombre);
        Assert.Equal(OnboardingState.Done, Cliente((await http.GetFromJsonAsync<OnboardingStatusDTO>("api/Onboarding/status"))!).State);

        // The query is lowercased, so the search must match without regard to case.
        var encontrados = await http.GetFromJsonAsync<List<BusquedaMenuDTO>>("api/BusquedaMenu?buscar=" + Uri.EscapeDataString(nombre.ToLowerInvariant()));
        Assert.Contains(encontrados!, x => x.Href.Contains(cliente.ToString()));
        // Every run creates customers whose names start with Z, yet a one-letter query returns
        // nothing, so queries that short give no results.
        Assert.Empty((await http.GetFromJsonAsync<List<BusquedaMenuDTO>>("api/BusquedaMenu?buscar=Z"))!);
    }

    [Fact]
    public async Task UnaSucursalGuardaSuDireccionYUnDepartamentoTomaLaSiguienteClave()
    {
        var (_, http) = await AdminAsync();
        var alta = await http.PostAsJsonAsync("api/Sucursal", new Sucursal
        {
            Nombre = "Matriz", Clave = "M1", Direccion = [new Direccion { Calle = "Reforma", Num_ext = "10", Codigo_postal = "06600" }],
        });
        Assert.True(alta.IsSuccessStatusCode, await alta.Content.ReadAsStringAsync());
        var sucursal = await alta.Content.ReadFromJsonAsync<Guid>();
        Assert.Contains((await http.GetFromJsonAsync<List<Sucursal>>("api/Sucursal"))!, x => x.SucursalId == sucursal);
        Assert.Equal("Reforma", (await http.GetFromJsonAsync<Sucursal>("api/Sucursal/" + sucursal))!.Direccion.Single().Calle);
        // A second administrator belongs to another tenant and gets 404 for this branch.
        var (_, otraEmpresa) = await AdminAsync();
        Assert.Equal(HttpStatusCode.NotFound, (await otraEmpresa.GetAsync("api/Sucursal/" + sucursal)).StatusCode);

        var primero = await (await http.PostAsJsonAsync("api/Departamento", new Departamento { Nombre = "Ventas" })).Content.ReadFromJsonAsync<Guid>();
        var segundo = await (await http.PostAsJsonAsync("api/Departamento", new Departamento { Nombre = "Almacén" })).Content.ReadFromJsonAsync<Guid>();
        var departamentos = await http.GetFromJsonAsync<List<Departamento>>("api/Departamento");
        // The second department's Clave is the first one's plus one.
        Assert.Equal(departamentos!.Single(x => x.DepartamentoId == primero).Clave + 1, departamentos!.Single(x => x.DepartamentoId == segundo).Clave);
    }

    private HubConnection Hub(string ruta, string token = null) => new HubConnectionBuilder()
        .WithUrl(new Uri(servidor.Server.BaseAddress, ruta), o =>
        {
            // The handler sends every hub request into the in-memory server; long polling is used
            // because that handler carries plain HTTP but not WebSockets.
            o.HttpMessageHandlerFactory = _ => servidor.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
            // With no token (null), the connection is anonymous, as the chat test uses it.
            o.AccessTokenProvider = () => Task.FromResult(token);
        }).Build();

    [Fact]
    public async Task ElMonitorVeLaActividadDeLosConectadosPaginaLasExcepcionesYMideLasRutas()
    {
        var (empresa, token) = await servidor.AdministradorAsync();
        var http = servidor.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // await using stops and disposes the connection at the end of the block.
        await using (var presencia = Hub("presenceHub", token))
        {
            await presencia.StartAsync();
            await presencia.InvokeAsync("ReportarActividad", new ActividadDTO { Descripcion = "Viendo una orden", Entidad = "Orden", Desde = DateTime.UtcNow });
            var conectados = await http.GetFromJsonAsync<List<UsuarioConectadoDTO>>("api/Monitor/conectados");
            // The activity reported through the hub shows up in the HTTP list of connected users,
            // matched by the administrator's user id.
            Assert.Equal("Viendo una orden", conectados!.Single(x => x.UserId == UsuarioDe(empresa)).ActividadActual!.Descripcion);
        }

        var excepciones = await http.GetAsync("api/Monitor/excepciones?pagina=1&cantidadRegistros=5");
        Assert.Equal(HttpStatusCode.OK, excepciones.StatusCode);
        int conteo = int.Parse(excepciones.Headers.GetValues("conteo").Single());
        // totalPaginas must be the ceiling of conteo over the page size; for example, 12 records
        // give 3 pages.
        Assert.Equal((int)Math.Ceiling(conteo / 5.0), int.Parse(excepciones.Headers.GetValues("totalPaginas").Single()));
        Assert.True((await excepciones.Content.ReadFromJsonAsync<List<JsonObject>>())!.Count <= 5);
        var rendimiento = await http.GetFromJsonAsync<RendimientoDTO>("api/Monitor/rendimiento");
        // The request to the exceptions route made above must already appear in the performance
        // figures.
        Assert.Contains(rendimiento!.Rutas, x => x.Ruta.Contains("Monitor/excepciones") && x.Cantidad > 0);
    }

    [Fact]
    public async Task LaAuditoriaRegistraUnGuardadoSinAceptarCambiosDentroDeUnaTransaccion()
    {
        var (empresa, _) = await servidor.AdministradorAsync();
        using var alcance = servidor.Services.CreateScope();
        var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var concepto = new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = TipoDeConcepto.FolioPoliza, Valor = "1", Descripcion = "Folio", Activo = true };
        // EF Core requires a transaction started by the user to run inside the execution strategy
        // when that strategy can retry.
        await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync();
            db.Conceptos.Add(concepto);
            // With false, the tracked changes are not accepted, so a retry could save them again,
            // and the audit row must still be written.
            await db.SaveChangesAsync(false);
            await tx.CommitAsync();
        });
        // Changes are accepted only after the commit succeeds.
        db.ChangeTracker.AcceptAllChanges();

        // The audit row is keyed by the concept id as a string and records the action as "Crear".
        Assert.Equal("Crear", (await db.RegistrosAuditoria.SingleAsync(x => x.ClaveRegistro == concepto.ConceptoId.ToString())).Accion);
    }

    [Fact]
    public async Task ElChatAvisaQuienSeUneYReparteLosMensajesATodos()
    {
        await using var ana = Hub("ChatHub");
        await using var luis = Hub("ChatHub");
        var recibidos = new List<string>();
        var segundo = new TaskCompletionSource();
        // The lock guards the list because hub callbacks may run on other threads, and the task
        // completes on the second message.
        luis.On<string, string>(Brimezo.Client.Pages.chat.Messages.RECEIVE, (usuario, mensaje) => { lock (recibidos) { recibidos.Add(usuario + ": " + mensaje); if (recibidos.Count == 2) segundo.TrySetResult(); } });
        await ana.StartAsync();
        await luis.StartAsync();
        // Registering sends the join notice, which arrives as the first message.
        await ana.InvokeAsync(Brimezo.Client.Pages.chat.Messages.REGISTER, "Ana");
        await ana.InvokeAsync(Brimezo.Client.Pages.chat.Messages.SEND, "Ana", "Hola a todos");
        // WaitAsync throws a TimeoutException if the two messages do not arrive within 20 seconds.
        await segundo.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(["Ana: [Aviso] Ana Se unio al chat", "Ana: Hola a todos"], recibidos);
    }

    [Fact]
    public async Task UnUsuarioRecuperaSuContrasenaConLaLigaDelCorreo()
    {
        var (empresa, _) = await AdminAsync();
        string correo = $"olvido{Guid.NewGuid():N}@pruebas.test";
        using (var alcance = servidor.Services.CreateScope())
        {
            var usuarios = alcance.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The new user joins the administrator's existing tenant, which FindAsync loads in the
            // same context.
            var usuario = new ApplicationUser { UserName = correo, Email = correo, EmailConfirmed = true, Nombre = "Olvido", ApellidoPaterno = "Prueba", EsActivo = true, Inquilino = await db.Inquilinos.FindAsync(empresa) };
            Assert.True((await usuarios.CreateAsync(usuario, "Vieja.Clave123")).Succeeded);
            await usuarios.AddToRoleAsync(usuario, "admin");
        }
        var http = servidor.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        Assert.True((await http.PostAsJsonAsync("api/Cuentas/OlvidoPassword", new RecoveryPassword { Email = correo })).IsSuccessStatusCode);

        // The mail's link checks the token and sends the browser to the page that sets the new password.
        var config = servidor.Services.GetRequiredService<IConfiguration>();
        // A separate client outside the test server, used to read the mail that was actually sent.
        using var buzon = new HttpClient();
        // Basic authentication with the user "api" and the configured key.
        buzon.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("api:" + config["Mailgun:ApiKey"])));
        var lista = JsonNode.Parse(await buzon.GetStringAsync(config["Mailgun:BaseUrl"] + "/mg.mail.example/messages"))!;
        // Takes the last message sent to this address and reads its HTML body.
        var html = lista["items"]!.AsArray().Last(x => (string)x!["to"]! == correo)!["html"]!.GetValue<string>();
        // Extracts the single-quoted href and decodes its HTML entities, then requests only its
        // path and query on the test server.
        var verificacion = await http.GetAsync(new Uri(HttpUtility.HtmlDecode(Regex.Match(html, "href='([^']+)'").Groups[1].Value)).PathAndQuery);
        Assert.Equal(HttpStatusCode.Redirect, verificacion.StatusCode);
        Assert.True(Ascii.IsValid(verificacion.Headers.Location!.OriginalString), "Kestrel only sends ASCII headers");
        // The reset token is read from the redirect target's query string.
        var token = HttpUtility.ParseQueryString(verificacion.Headers.Location!.Query)["token"];

        var malo = new ResetPassword { Email = correo, Token = "no-es-un-token", Password = "Nueva.Clave123", ConfirmarPassword = "Nueva.Clave123" };
        // A token that does not parse is refused, and the same request then succeeds with the real
        // token.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("api/Cuentas/ResetearPassword", malo)).StatusCode);
        malo.Token = token;
        Assert.True((await http.PostAsJsonAsync("api/Cuentas/ResetearPassword", malo)).IsSuccessStatusCode);
        // Signing in with the new password succeeds.
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("api/Cuentas/Login", new UserInfoLogin { Email = correo, Password = "Nueva.Clave123" })).StatusCode);
    }
}
