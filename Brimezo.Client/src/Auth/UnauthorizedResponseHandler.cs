/*
 * A delegating HTTP handler that passes every request through and reacts to a 401 reply. It
 * removes the stored token through the RemoveItem JavaScript helper and, unless the user is
 * already on the login page, reloads the page at login with the current page (other than the root
 * or logout) as returnUrl. The response is always returned to the caller unchanged, so callers
 * still receive the 401.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Brimezo.Client.Auth
{
    /// <summary>
    /// Centraliza la reacción a una respuesta 401 del backend:
    /// descarta el token guardado (que deja de ser válido en el servidor) y devuelve al
    /// usuario a /login, recordando la página en la que estaba para volver al iniciar sesión.
    /// Así una sesión vencida no queda enmascarada detrás de errores de operación ("no se pudo...").
    /// </summary>
    public sealed class UnauthorizedResponseHandler : DelegatingHandler
    {
        private readonly IJSRuntime js;
        private readonly NavigationManager navigationManager;

        // Las operaciones concurrentes pueden producir varios 401 a la vez;
        // solo el primero inicia la redirección.
        private int redireccionIniciada;

        /// <summary>
        /// Gives itself an HttpClientHandler as the inner handler that performs the actual send.
        /// </summary>
        public UnauthorizedResponseHandler(IJSRuntime js, NavigationManager navigationManager)
            : base(new HttpClientHandler())
        {
            this.js = js;
            this.navigationManager = navigationManager;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The token is removed before the login-page check, so an invalid token is
                // discarded even there.
                await js.RemoveItem(ProveedorAutenticacionJWT.TOKENKEY);

                string actual = navigationManager.ToBaseRelativePath(navigationManager.Uri);
                // Query and fragment are cut before comparing, so "login?returnUrl=x" and
                // "/Login#a" both count as the login page.
                string ruta = actual.Split('?', '#')[0].TrimStart('/');

                // Ya se está en la pantalla de ingreso: solo queda descartar el token inválido.
                if (ruta.Equals("login", StringComparison.OrdinalIgnoreCase))
                {
                    return response;
                }

                // Exchange sets the flag to 1 and returns its previous value, so only the first
                // concurrent 401 sees 0 and redirects. The shown code never resets the flag.
                if (Interlocked.Exchange(ref redireccionIniciada, 1) == 0)
                {
                    // An empty relative path, the app root, goes to login without a returnUrl, and
                    // so does logout (opened by address, its sign-out clears the token while the
                    // menu bar's first request is out): returning there would sign out again.
                    string destino = string.IsNullOrWhiteSpace(actual) || ruta.Equals("logout", StringComparison.OrdinalIgnoreCase)
                        ? "login"
                        : "login?returnUrl=" + Uri.EscapeDataString(actual);

                    // Recarga completa: reinicia el estado en memoria.
                    navigationManager.NavigateTo(destino, new NavigationOptions { ForceLoad = true, ReplaceHistoryEntry = true });
                }
            }

            return response;
        }
    }
}
