/*
 * The app's AuthenticationStateProvider and ILoginService. The JWT that api/Cuentas/Login (or the
 * company switch) returns is kept in local storage under TOKENKEY; the signed-in user is read
 * from the token's claims (name, role, InquilinoId, Empresa ...). Login stores the token and
 * Logout removes it, and both tell the app that the user changed, so menus and AuthorizeView
 * redraw at once. Building the signed-in state puts the token on the app's HttpClient
 * (Program.cs) as its bearer Authorization header, so every call the pages make carries it;
 * Logout takes it off.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;

namespace Brimezo.Client.Auth
{
    public class ProveedorAutenticacionJWT : AuthenticationStateProvider, ILoginService
    {
        /// <summary>
        /// Clave del token en el almacenamiento local del navegador.
        /// </summary>
        public const string TOKENKEY = "TOKENKEY";

        private readonly IJSRuntime js;
        private readonly HttpClient httpClient;

        private static AuthenticationState Anonimo => new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));

        public ProveedorAutenticacionJWT(IJSRuntime js, HttpClient httpClient)
        {
            this.js = js;
            this.httpClient = httpClient;
        }

        public override async Task<AuthenticationState> GetAuthenticationStateAsync()
        {
            var token = await js.GetFromLocalStorage(TOKENKEY);
            if (string.IsNullOrWhiteSpace(token))
                return Anonimo;
            return ConstruirAuthenticationState(token);
        }

        public async Task Login(string token)
        {
            await js.SetInLocalStorage(TOKENKEY, token);
            NotifyAuthenticationStateChanged(Task.FromResult(ConstruirAuthenticationState(token)));
        }

        public async Task Logout()
        {
            await js.RemoveItem(TOKENKEY);
            httpClient.DefaultRequestHeaders.Authorization = null;
            NotifyAuthenticationStateChanged(Task.FromResult(Anonimo));
        }

        private AuthenticationState ConstruirAuthenticationState(string token)
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token);
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(ParsearClaimsDelJWT(token), "jwt")));
        }

        /// <summary>
        /// Reads the claims from the token's payload (its second part, base64url JSON); a claim
        /// that holds an array, such as several roles, gives one claim per element.
        /// </summary>
        private static IEnumerable<Claim> ParsearClaimsDelJWT(string token)
        {
            var claims = new List<Claim>();
            var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var documento = JsonDocument.Parse(Convert.FromBase64String(payload));
            foreach (var propiedad in documento.RootElement.EnumerateObject())
            {
                if (propiedad.Value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var valor in propiedad.Value.EnumerateArray())
                        claims.Add(new Claim(propiedad.Name, valor.ToString()));
                }
                else
                {
                    claims.Add(new Claim(propiedad.Name, propiedad.Value.ToString()));
                }
            }
            return claims;
        }
    }
}
