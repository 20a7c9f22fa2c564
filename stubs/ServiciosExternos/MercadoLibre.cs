/*
 * Stands in for Mercado Libre's OAuth and sales API under /mercadolibre, as MercadoLibreService
 * and MercadoLibreApi call it: GET authorization (PKCE S256; the one seller of this program,
 * MercadoLibre:SellerId/SellerNickname, consents at once and is sent back to redirect_uri with
 * code and state), POST oauth/token (authorization_code with code_verifier, refresh_token), GET
 * users/me, GET orders/search?seller=&sort=date_desc&offset=&limit= and GET orders/{id}, with the
 * Bearer access token. The registered application is MercadoLibre:ClientId/ClientSecret (by
 * default local-mercadolibre-client / local-mercadolibre-secret). Sales are what a buyer would make:
 * POST /mercadolibre/orders {items[{id, title, seller_sku, variation_id, quantity, unit_price}],
 * currency_id} records a paid order for the seller.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace ServiciosExternos
{
    public class MercadoLibre
    {
        private record Codigo(string ClientId, string RedirectUri, string Challenge, long UserId, DateTime Vence);
        private record Acceso(long UserId, DateTime Vence);

        /// <summary>
        /// Codes, tokens and sales live only in memory here, so a restart voids every token a
        /// client holds, unlike Mercado Libre, where they outlive a restart.
        /// </summary>
        private readonly ConcurrentDictionary<string, Codigo> codigos = new();
        private readonly ConcurrentDictionary<string, Acceso> accesos = new();
        private readonly ConcurrentDictionary<string, long> renovaciones = new();
        private readonly ConcurrentDictionary<long, JsonObject> ventas = new();
        private long siguienteVenta = 2000000000L;
        private const int Duracion = 21600;

        private readonly long vendedor;
        private readonly string apodo, clientId, clientSecret;

        public MercadoLibre(IConfiguration configuracion)
        {
            vendedor = long.TryParse(configuracion["MercadoLibre:SellerId"], out var id) ? id : 1000001;
            apodo = configuracion["MercadoLibre:SellerNickname"] ?? "VENDEDOR_LOCAL";
            clientId = configuracion["MercadoLibre:ClientId"] ?? "local-mercadolibre-client";
            clientSecret = configuracion["MercadoLibre:ClientSecret"] ?? "local-mercadolibre-secret";
        }

        public static void Mapear(WebApplication app)
        {
            app.MapGet("/mercadolibre/authorization", (HttpRequest r, MercadoLibre ml) => ml.Autorizar(r));
            app.MapPost("/mercadolibre/oauth/token", async (HttpRequest r, MercadoLibre ml) =>
                r.HasFormContentType ? ml.Token(await r.ReadFormAsync()) : Error(400, "invalid_request", "Se esperaba un formulario."));
            app.MapGet("/mercadolibre/users/me", (HttpRequest r, MercadoLibre ml) =>
                ml.Usuario(r) is long id ? Results.Json(new JsonObject { ["id"] = id, ["nickname"] = ml.apodo }) : NoAutorizado());
            app.MapGet("/mercadolibre/orders/search", (HttpRequest r, long seller, int? offset, int? limit, MercadoLibre ml) =>
            {
                if (ml.Usuario(r) is not long id) return NoAutorizado();
                if (seller != id) return Error(403, "forbidden", "Caller is not the seller.");
                var desde = Math.Max(0, offset ?? 0);
                var cuantos = Math.Clamp(limit ?? 50, 1, 51);
                var lista = ml.ventas.Values.Where(v => (long)v["seller"]["id"] == seller)
                    .OrderByDescending(v => (string)v["date_created"]).ThenByDescending(v => (long)v["id"]).ToList();
                return Results.Json(new JsonObject
                {
                    ["results"] = new JsonArray(lista.Skip(desde).Take(cuantos).Select(v => v.DeepClone()).ToArray()),
                    ["paging"] = new JsonObject { ["total"] = lista.Count, ["offset"] = desde, ["limit"] = cuantos },
                });
            });
            app.MapGet("/mercadolibre/orders/{id:long}", (HttpRequest r, long id, MercadoLibre ml) =>
            {
                if (ml.Usuario(r) is not long usuario) return NoAutorizado();
                if (!ml.ventas.TryGetValue(id, out var venta)) return Error(404, "not_found", $"Order {id} not found.");
                return (long)venta["seller"]["id"] == usuario ? Results.Json(venta) : Error(403, "forbidden", "Caller is not the seller.");
            });
            // Mercado Libre's API has no endpoint for creating orders this way. Here a sale is
            // recorded as paid, totalled from quantity times unit price, with a null pack_id.
            app.MapPost("/mercadolibre/orders", async (HttpRequest r, MercadoLibre ml) =>
            {
                var cuerpo = await JsonNode.ParseAsync(r.Body) as JsonObject;
                if (cuerpo?["items"] is not JsonArray partidas || partidas.Count == 0) return Error(400, "bad_request", "items es obligatorio.");
                var total = 0m;
                var renglones = new JsonArray();
                foreach (var p in partidas.OfType<JsonObject>())
                {
                    var cantidad = (decimal?)p["quantity"] ?? 1m;
                    var precio = (decimal?)p["unit_price"] ?? 0m;
                    total += cantidad * precio;
                    renglones.Add(new JsonObject
                    {
                        ["item"] = new JsonObject
                        {
                            ["id"] = p["id"]?.DeepClone(), ["title"] = p["title"]?.DeepClone(),
                            ["seller_sku"] = p["seller_sku"]?.DeepClone(), ["variation_id"] = p["variation_id"]?.DeepClone(),
                        },
                        ["quantity"] = cantidad,
                        ["unit_price"] = precio,
                    });
                }
                var id = Interlocked.Increment(ref ml.siguienteVenta);
                var venta = new JsonObject
                {
                    ["id"] = id,
                    ["status"] = "paid",
                    ["date_created"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"),
                    ["currency_id"] = (string)cuerpo["currency_id"] ?? "MXN",
                    ["total_amount"] = total,
                    ["paid_amount"] = total,
                    ["pack_id"] = null,
                    ["shipping"] = new JsonObject { ["id"] = 40000000000L + id % 1000000000L },
                    ["seller"] = new JsonObject { ["id"] = ml.vendedor, ["nickname"] = ml.apodo },
                    ["order_items"] = renglones,
                };
                ml.ventas[id] = venta;
                return Results.Json(venta, statusCode: 201);
            });
        }

        /// <summary>
        /// The seller consents at once, with no login or consent page, whereas Mercado Libre shows
        /// the user those pages before redirecting.
        /// </summary>
        private IResult Autorizar(HttpRequest r)
        {
            var q = r.Query;
            if (q["response_type"] != "code" || q["client_id"] != clientId)
                return Error(400, "invalid_client", "Aplicación desconocida.");
            if (q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
                return Error(400, "invalid_request", "Se requiere PKCE con S256.");
            // Any absolute redirect_uri is taken here, whereas Mercado Libre accepts only the
            // redirect URI registered for the application.
            if (!Uri.TryCreate(q["redirect_uri"], UriKind.Absolute, out _))
                return Error(400, "invalid_request", "redirect_uri no válida.");
            var codigo = "TG-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + "-" + vendedor;
            codigos[codigo] = new Codigo(clientId, q["redirect_uri"], q["code_challenge"], vendedor, DateTime.UtcNow.AddMinutes(10));
            var destino = QueryHelpers.AddQueryString(q["redirect_uri"], new Dictionary<string, string> { ["code"] = codigo, ["state"] = q["state"] });
            return Results.Redirect(destino);
        }

        private IResult Token(IFormCollection f)
        {
            if (f["client_id"] != clientId || f["client_secret"] != clientSecret)
                return Error(401, "invalid_client", "invalid client_id or client_secret.");
            long usuario;
            if (f["grant_type"] == "authorization_code")
            {
                if (!codigos.TryRemove(f["code"].ToString(), out var codigo) || codigo.Vence < DateTime.UtcNow || codigo.ClientId != clientId)
                    return Error(400, "invalid_grant", "Error validating grant. Your authorization code or refresh token may be expired or it was already used");
                if (codigo.RedirectUri != f["redirect_uri"])
                    return Error(400, "invalid_grant", "redirect_uri mismatch.");
                var calculado = WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString())));
                if (calculado != codigo.Challenge)
                    return Error(400, "invalid_grant", "code_verifier does not match code_challenge.");
                usuario = codigo.UserId;
            }
            else if (f["grant_type"] == "refresh_token")
            {
                if (!renovaciones.TryRemove(f["refresh_token"].ToString(), out usuario))
                    return Error(400, "invalid_grant", "Error validating grant. Your authorization code or refresh token may be expired or it was already used");
            }
            else return Error(400, "unsupported_grant_type", "grant_type no soportado.");

            var acceso = "APP_USR-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant() + "-" + usuario;
            var renovacion = "TG-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant() + "-" + usuario;
            accesos[acceso] = new Acceso(usuario, DateTime.UtcNow.AddSeconds(Duracion));
            renovaciones[renovacion] = usuario;
            return Results.Json(new JsonObject
            {
                ["access_token"] = acceso,
                ["token_type"] = "Bearer",
                ["expires_in"] = Duracion,
                ["user_id"] = usuario,
                ["refresh_token"] = renovacion,
            });
        }

        private long? Usuario(HttpRequest r)
        {
            var valor = r.Headers.Authorization.ToString();
            return valor.StartsWith("Bearer ", StringComparison.Ordinal)
                && accesos.TryGetValue(valor["Bearer ".Length..], out var t) && t.Vence > DateTime.UtcNow ? t.UserId : null;
        }

        private static IResult NoAutorizado() => Error(401, "unauthorized", "invalid access token");

        private static IResult Error(int estado, string error, string mensaje) => Results.Json(
            new JsonObject { ["message"] = mensaje, ["error"] = error, ["status"] = estado, ["cause"] = new JsonArray() }, statusCode: estado);
    }
}
