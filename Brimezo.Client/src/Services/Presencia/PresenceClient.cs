/*
 * The app's connection to the server's presence hub (/presenceHub), one per browser tab. It opens
 * on first use with the session token, reports what the user is looking at (shown in the users
 * monitor), joins or leaves the company's quote-activity group, and raises
 * CotizacionActividadCambio for each change the server sends to that group. Logout stops it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using Brimezo.Client.Auth;
using Brimezo.Client.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.DTOs.Monitor;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brimezo.Client.Services.Presencia
{
    public class PresenceClient : IAsyncDisposable
    {
        private readonly NavigationManager navigationManager;
        private readonly IJSRuntime js;
        private readonly SemaphoreSlim conectando = new SemaphoreSlim(1, 1);
        private HubConnection hubConnection;
        private bool suscritoCotizaciones;

        public event Action<CotizacionActividadCambioDTO> CotizacionActividadCambio;

        public PresenceClient(NavigationManager navigationManager, IJSRuntime js)
        {
            this.navigationManager = navigationManager;
            this.js = js;
        }

        public async Task ReportarActividadAsync(string descripcion, string entidad, string id)
        {
            await ConectarAsync();
            await hubConnection.InvokeAsync("ReportarActividad", new ActividadDTO
            {
                Descripcion = descripcion,
                Ruta = navigationManager.ToBaseRelativePath(navigationManager.Uri),
                Entidad = entidad,
                RegistroId = id,
                Desde = DateTime.UtcNow
            });
        }

        public async Task SuscribirCotizacionesAsync()
        {
            await ConectarAsync();
            await hubConnection.InvokeAsync("SuscribirCotizaciones");
            suscritoCotizaciones = true;
        }

        public async Task DesuscribirCotizacionesAsync()
        {
            suscritoCotizaciones = false;
            if (hubConnection?.State == HubConnectionState.Connected)
                await hubConnection.InvokeAsync("DesuscribirCotizaciones");
        }

        public async Task DetenerAsync()
        {
            if (hubConnection == null)
                return;
            await hubConnection.DisposeAsync();
            hubConnection = null;
        }

        private async Task ConectarAsync()
        {
            await conectando.WaitAsync();
            try
            {
                if (hubConnection == null)
                {
                    hubConnection = new HubConnectionBuilder()
                        .WithUrl(navigationManager.ToAbsoluteUri("/presenceHub"), options =>
                        {
                            options.AccessTokenProvider = async () => await js.GetFromLocalStorage(ProveedorAutenticacionJWT.TOKENKEY);
                        })
                        .WithAutomaticReconnect()
                        .Build();
                    hubConnection.On<CotizacionActividadCambioDTO>("CotizacionActividadCambio", cambio => CotizacionActividadCambio?.Invoke(cambio));
                    // A reconnect opens a new connection on the server, so the quote-activity group is
                    // joined again while a page is subscribed.
                    hubConnection.Reconnected += _ => suscritoCotizaciones ? hubConnection.InvokeAsync("SuscribirCotizaciones") : Task.CompletedTask;
                }
                if (hubConnection.State == HubConnectionState.Disconnected)
                    await hubConnection.StartAsync();
            }
            finally
            {
                conectando.Release();
            }
        }

        public async ValueTask DisposeAsync() => await DetenerAsync();
    }
}
