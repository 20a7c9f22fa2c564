/*
 * Renders real client Blazor components with bUnit against the in-process test server shared
 * through ServidorCollection, so the client's repository, JWT authentication provider and pages
 * call the actual server API through the fixture's HttpClient. Each test first seeds data through
 * the server's own services inside a scope that is disposed before rendering, then builds a
 * BunitContext and registers every service the component under test injects. JS interop runs in
 * loose mode, so calls that were not set up return defaults, and the local storage read of the
 * token is stubbed where the session matters. Waits use 30-second timeouts because each server
 * round trip is real.
 */
using Brimezo.Client;
using Brimezo.Client.Auth;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.authentication;
using Brimezo.Client.Pages.reportes;
using Brimezo.Client.Repositorios;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Tests.Server;
using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Brimezo.Tests.Client;

/// <summary>
/// Tests in one xunit collection run one after another, and this class receives the collection's
/// ServidorFixture through its primary constructor.
/// </summary>
[Collection(ServidorCollection.Nombre)]
public class InicioDeSesionTests(ServidorFixture servidor)
{
    /// <summary>The client's own Login page, repository and JWT provider against the server: the user who signs
    /// in is the one the authentication state then carries, and the page goes on to the home page.</summary>
    [Fact]
    public async Task LaPaginaDeLoginEntraConElServidorYElEstadoLlevaAlUsuario()
    {
        // The N format gives 32 hex digits with no hyphens, so every run signs in a new user even
        // though the server's database is shared.
        string correo = $"cliente{Guid.NewGuid():N}@pruebas.test";
        // UserManager is scoped, so it is resolved from its own scope, and that scope is disposed
        // before any client code runs.
        using (var alcance = servidor.Services.CreateScope())
        {
            var usuarios = alcance.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            // The user is created together with a new tenant of its own, confirmed and active, so
            // the login below has a company to carry.
            var usuario = new ApplicationUser { UserName = correo, Email = correo, EmailConfirmed = true, EsActivo = true, Nombre = "Ana", ApellidoPaterno = "Prueba",
                Inquilino = new Inquilino { InquilinoId = Guid.NewGuid(), TituloEmpresa = "Empresa de pruebas" } };
            // A password that fails the Identity rules makes Succeeded false and stops the test
            // here instead of at the login form.
            Assert.True((await usuarios.CreateAsync(usuario, "Clave.Segura123")).Succeeded);
            Assert.True((await usuarios.AddToRoleAsync(usuario, "admin")).Succeeded);
        }

        using var ctx = new BunitContext();
        // In loose mode, JS calls made by the login flow that were not set up return default
        // values instead of throwing.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Registered as a singleton so Repositorio receives a client whose base address is the
        // in-memory server.
        ctx.Services.AddSingleton(servidor.CreateClient());
        ctx.Services.AddScoped<IRepositorio, Repositorio>();
        ctx.Services.AddScoped<IMostrarMensaje, MostrarMensajes>();
        ctx.Services.AddScoped<ProveedorAutenticacionJWT>();
        // ILoginService is an alias for the one registered provider, so the Login page and the
        // handler below share an instance; a second separate registration would raise the event on
        // an object nobody listens to.
        ctx.Services.AddScoped<ILoginService>(sp => sp.GetRequiredService<ProveedorAutenticacionJWT>());
        AuthenticationState estado = null;
        // The event passes a Task<AuthenticationState>; awaiting it here stores the finished state
        // that the assertions read.
        ctx.Services.GetRequiredService<ProveedorAutenticacionJWT>().AuthenticationStateChanged += async tarea => estado = await tarea;

        var login = ctx.Render<Login>();
        // Change raises the onchange binding, so the form model holds the values before the
        // submit.
        login.Find("#card-email").Change(correo);
        login.Find("#card-password").Change("Clave.Segura123");
        login.Find("form").Submit();

        // The predicate is checked again after each render, and the test fails with a timeout if
        // the state event never fires within 30 seconds.
        login.WaitForState(() => estado != null, TimeSpan.FromSeconds(30));
        Assert.True(estado.User.Identity!.IsAuthenticated);
        // The identity name must be the email, so the token's name claim carries the address used
        // to sign in.
        Assert.Equal(correo, estado.User.Identity.Name);
        Assert.True(estado.User.IsInRole("admin"));
        // The test NavigationManager keeps the last URI, which shows that the page navigated after
        // a successful login.
        Assert.EndsWith("/inicio", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    /// <summary>The monthly report exports through the app's HttpClient directly: once the authentication state is
    /// built from the stored token, that call carries it and the file reaches the browser.</summary>
    [Fact]
    public async Task ElReporteMensualExportaConElTokenDeLaSesion()
    {
        // The tenant id and bearer token of a newly created administrator.
        var (empresa, token) = await servidor.AdministradorAsync();
        using (var alcance = servidor.Services.CreateScope())
        {
            var db = alcance.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // An active issuer RFC concept for that tenant, saved before the page loads.
            db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = empresa, Tipo = TipoDeConcepto.RFC_EMISOR, Valor = "EMP010101AB1", Descripcion = "RFC", Activo = true });
            await db.SaveChangesAsync();
        }
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Only getItem called with exactly this key returns the stored token; other calls fall
        // back to loose defaults.
        ctx.JSInterop.Setup<string>("localStorage.getItem", ProveedorAutenticacionJWT.TOKENKEY).SetResult(token);
        ctx.Services.AddSingleton(servidor.CreateClient());
        ctx.Services.AddScoped<IRepositorio, Repositorio>();
        ctx.Services.AddScoped<IMostrarMensaje, MostrarMensajes>();
        // Registered as AuthenticationStateProvider so that CascadingAuthenticationState builds
        // its state from it.
        ctx.Services.AddScoped<AuthenticationStateProvider, ProveedorAutenticacionJWT>();

        // The wrapper supplies the cascading authentication state that MonthlyReport expects as
        // its parent.
        var pagina = ctx.Render<CascadingAuthenticationState>(p => p.AddChildContent<MonthlyReport>());
        // The selector matches only once the button is enabled, so the click waits until the page
        // has finished loading.
        pagina.WaitForElement("button[title='Exportar CSV']:not([disabled])", TimeSpan.FromSeconds(30)).Click();

        // VerifyInvoke throws until saveAsFile has been called, and WaitForAssertion retries it
        // after each render.
        pagina.WaitForAssertion(() => ctx.JSInterop.VerifyInvoke("saveAsFile"), TimeSpan.FromSeconds(30));
    }

    /// <summary>The password-reset link opened in a fresh browser: while the app finds out (from local storage, held
    /// back here) that no one is signed in, nothing asks the server for the user's companies, whose 401 would send the
    /// visitor to login; the reset form shows and sets the new password.</summary>
    [Fact]
    public async Task ElEnlaceDeRecuperacionAbreElFormularioSinSesionYCambiaLaContrasena()
    {
        string correo = $"cliente{Guid.NewGuid():N}@pruebas.test", token;
        using (var alcance = servidor.Services.CreateScope())
        {
            var usuarios = alcance.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            var usuario = new ApplicationUser { UserName = correo, Email = correo, EmailConfirmed = true, EsActivo = true, Nombre = "Ana" };
            Assert.True((await usuarios.CreateAsync(usuario, "Clave.Segura123")).Succeeded);
            // The reset token comes from the same UserManager and database that the server uses to
            // check it.
            token = await usuarios.GeneratePasswordResetTokenAsync(usuario);
        }

        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var tokenGuardado = ctx.JSInterop.Setup<string>("localStorage.getItem", ProveedorAutenticacionJWT.TOKENKEY);
        // CreateDefaultClient puts the handler in front of the in-memory server, so any 401 during
        // the test follows the app's path and changes navegacion.Uri, which fails the final
        // assertion.
        ctx.Services.AddSingleton(sp => servidor.CreateDefaultClient(new UnauthorizedResponseHandler(sp.GetRequiredService<IJSRuntime>(), sp.GetRequiredService<NavigationManager>())));
        ctx.Services.AddScoped<IRepositorio, Repositorio>();
        ctx.Services.AddScoped<IMostrarMensaje, MostrarMensajes>();
        ctx.Services.AddScoped<IModalService, ModalService>();
        // App's authorization views need authorization services that this test context does not
        // otherwise register.
        ctx.Services.AddAuthorizationCore().AddSingleton<IAuthorizationService, DefaultAuthorizationService>();
        ctx.Services.AddScoped<ProveedorAutenticacionJWT>();
        // All three registrations resolve to one provider instance, so the state that App reads
        // and the login service are the same object.
        ctx.Services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<ProveedorAutenticacionJWT>());
        ctx.Services.AddScoped<ILoginService>(sp => sp.GetRequiredService<ProveedorAutenticacionJWT>());
        var navegacion = ctx.Services.GetRequiredService<Bunit.TestDoubles.BunitNavigationManager>();
        // The token and the @ in the email are escaped so that both values come back intact from
        // the query string.
        navegacion.NavigateTo($"recuperar-contraseña?email={Uri.EscapeDataString(correo)}&token={Uri.EscapeDataString(token)}");

        var app = ctx.Render<App>();
        // Gives the app half a second to send any early requests while the token read is still
        // unanswered, which is the window this test checks.
        await Task.Delay(500);
        // A null result completes the storage read with no token, so the visitor is anonymous.
        tokenGuardado.SetResult(null);
        app.WaitForElement("#card-reset-password", TimeSpan.FromSeconds(30)).Change("Nueva.Clave456");
        app.Find("#card-reset-confirm-password").Change("Nueva.Clave456");
        app.Find("form").Submit();

        // The path contains ñ, which the URI keeps percent-encoded, so it is decoded before the
        // comparison.
        app.WaitForAssertion(() => Assert.EndsWith("/contraseña-actualizada", Uri.UnescapeDataString(navegacion.Uri)), TimeSpan.FromSeconds(30));
    }
}
