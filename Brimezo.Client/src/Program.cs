/*
 * Starts the Blazor WebAssembly app: the root component App in #app, and the services the pages
 * inject. The HttpClient points at the server that serves the app and goes through
 * UnauthorizedResponseHandler, which sends the user to the login page when the session ends.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Brimezo.Client.Auth;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.Toast;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Services.Presencia;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Brimezo.Client
{
    public class Program
    {
        /// <summary>
        /// Registers the root components and services, then builds and runs the host. In the
        /// browser, the awaited RunAsync does not return while the app is open.
        /// </summary>
        public static async Task Main(string[] args)
        {
            var builder = WebAssemblyHostBuilder.CreateDefault(args);
            builder.RootComponents.Add<App>("#app");
            // HeadOutlet is appended after head's existing children, which is where PageTitle and
            // HeadContent output lands.
            builder.RootComponents.Add<HeadOutlet>("head::after");

            // The base address is the one the app was served from, so the relative "api/..." URLs
            // the repository sends resolve against that same server.
            ConfigureServices(builder.Services, builder.HostEnvironment.BaseAddress);

            await builder.Build().RunAsync();
        }

        private static void ConfigureServices(IServiceCollection services, string baseAddress)
        {
            // In WebAssembly a scoped service lives as long as the app, so every page shares this
            // one client and its handler. The handler takes the JS runtime and NavigationManager
            // from the same container.
            services.AddScoped(sp => new HttpClient(new UnauthorizedResponseHandler(
                sp.GetRequiredService<IJSRuntime>(), sp.GetRequiredService<NavigationManager>()))
            {
                BaseAddress = new Uri(baseAddress)
            });
            services.AddScoped<IRepositorio, Repositorio>();
            services.AddScoped<IMostrarMensaje, MostrarMensajes>();
            services.AddScoped<IAjustesdelSistema, AjustesdelSistema>();

            services.AddAuthorizationCore();
            // The provider is registered once, and both interfaces forward to that instance. This
            // makes the login service and the authentication state the components read the same
            // object; registering each as its own type would create separate instances.
            services.AddScoped<ProveedorAutenticacionJWT>();
            services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<ProveedorAutenticacionJWT>());
            services.AddScoped<ILoginService>(sp => sp.GetRequiredService<ProveedorAutenticacionJWT>());

            services.AddScoped<IModalService, ModalService>();
            services.AddScoped<ToastService>();
            services.AddScoped<PresenceClient>();
        }
    }
}
