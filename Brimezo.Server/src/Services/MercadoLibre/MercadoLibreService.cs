/*
 * Connects one seller account per tenant through an OAuth authorization-code flow with PKCE, then
 * lists and stores that seller's orders. AuthorizeAsync saves a hash of a random state and a
 * data-protected verifier on the tenant's account row and returns the sign-in URL. CompleteAsync
 * checks the returned state, exchanges the code, confirms the seller may read orders and saves
 * protected tokens. OrdersAsync and ImportAsync get a current access token from AccessTokenAsync,
 * which refreshes and persists tokens when they have expired. Every method that writes the account
 * row first takes the per-tenant lock, and every remote order passes through Map, which rejects
 * orders of another seller.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Brimezo.Server.Contexts;
using Brimezo.Server.Models.MercadoLibre;
using Brimezo.Shared.DTOs;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brimezo.Server.Services.MercadoLibre
{
    /// <summary>
    /// Keeps no state of its own between calls; everything lives in the account row and the
    /// imported-order rows.
    /// </summary>
    public class MercadoLibreService
    {
        private readonly ApplicationDbContext db;
        private readonly MercadoLibreApi api;
        private readonly MercadoLibreOptions options;
        private readonly IDataProtectionProvider protection;
        /// <summary>
        /// Held around each read-modify-save of the account row, so two requests for one tenant run
        /// those steps one after the other, as far as the lock excludes them.
        /// </summary>
        private readonly IMercadoLibreAccountLock accountLock;

        public MercadoLibreService(
            ApplicationDbContext db,
            MercadoLibreApi api,
            IOptions<MercadoLibreOptions> options,
            IDataProtectionProvider protection,
            IMercadoLibreAccountLock accountLock)
        {
            this.db = db;
            this.api = api;
            this.options = options.Value;
            this.protection = protection;
            this.accountLock = accountLock;
        }

        /// <summary>
        /// Takes no lock and tracks nothing because it only reads. Connected depends on SellerId
        /// alone, so a row created by AuthorizeAsync whose sign-in never completed still reports as
        /// not connected.
        /// </summary>
        public async Task<MercadoLibreStatusDTO> StatusAsync(Guid tenant, CancellationToken ct)
        {
            var account = await db.MercadoLibreAccounts
                .AsNoTracking()
                .SingleOrDefaultAsync(x => x.InquilinoId == tenant, ct);
            return new MercadoLibreStatusDTO
            {
                Configured = options.IsConfigured,
                Connected = account?.SellerId is not null,
                SellerId = account?.SellerId,
                Nickname = account?.Nickname,
                ConnectedAtUtc = account?.ConnectedAtUtc
            };
        }

        /// <summary>
        /// Creates the tenant's row on first use and overwrites any pending sign-in, so only the
        /// most recently started flow can be completed.
        /// </summary>
        public async Task<MercadoLibreAuthorizationDTO> AuthorizeAsync(
            Guid tenant,
            string userId,
            CancellationToken ct)
        {
            RequireConfiguration();
            await using var _ = await accountLock.AcquireAsync(tenant, ct);
            var account = await db.MercadoLibreAccounts.SingleOrDefaultAsync(x => x.InquilinoId == tenant, ct);
            if (account is null)
            {
                account = new MercadoLibreAccount { InquilinoId = tenant };
                db.MercadoLibreAccounts.Add(account);
            }

            // Each value is 32 random bytes in base64url, which is 43 characters without padding.
            var state = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
            var verifier = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
            // The state only needs comparing later, so only its hash is kept; the verifier must be
            // sent in plain form on exchange, so it is encrypted rather than hashed.
            account.StateHash = Hash(state);
            account.VerifierSecretProtected = Protector(tenant).Protect(verifier);
            account.AuthorizationUserId = userId;
            account.AuthorizationExpiresAtUtc = DateTime.UtcNow.AddMinutes(10);

            // Saved before the URL is returned so that the callback can find the pending values.
            await db.SaveChangesAsync(ct);

            // The challenge is the base64url SHA-256 of the verifier's ASCII bytes, as the S256
            // method requires.
            var parameters = new Dictionary<string, string?>
            {
                ["response_type"] = "code",
                ["client_id"] = options.ClientId,
                ["redirect_uri"] = options.RedirectUri,
                ["state"] = state,
                ["code_challenge"] = WebEncoders.Base64UrlEncode(
                    SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),
                ["code_challenge_method"] = "S256"
            };

            return new MercadoLibreAuthorizationDTO
            {
                Url = QueryHelpers.AddQueryString(
                    options.AuthorizationUrl,
                    parameters)
            };
        }

        public async Task CompleteAsync(
            Guid tenant,
            string userId,
            MercadoLibreCallbackDTO callback,
            CancellationToken ct)
        {
            RequireConfiguration();
            await using var _ = await accountLock.AcquireAsync(tenant, ct);
            var account = await db.MercadoLibreAccounts.SingleOrDefaultAsync(x => x.InquilinoId == tenant, ct);
            // Every failure gives the same 400, so the caller cannot tell which check failed. The
            // completing user must be the one who started the flow, within the ten minutes. Both
            // sides are 64-character hex hashes, so the fixed-time comparison runs over inputs of
            // equal length.
            if (account is null
                || callback is null
                || string.IsNullOrWhiteSpace(callback.Code)
                || string.IsNullOrWhiteSpace(callback.State)
                || account.StateHash is null
                || account.AuthorizationUserId != userId
                || account.AuthorizationExpiresAtUtc is null
                || account.AuthorizationExpiresAtUtc <= DateTime.UtcNow
                || !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(account.StateHash),
                    Encoding.UTF8.GetBytes(Hash(callback.State))))
            {
                throw new MercadoLibreException(
                    "La conexión venció o no corresponde a esta sesión y empresa. Iníciala de nuevo.",
                    400);
            }

            // The verifier is read and the pending fields cleared and saved before the remote
            // exchange, so a state can be used only once; if the exchange then fails, a new
            // AuthorizeAsync is needed.
            var verifier = Unprotect(tenant, account.VerifierSecretProtected);
            ClearAuthorization(account);
            await db.SaveChangesAsync(ct);

            var token = await api.ExchangeAsync(callback.Code, verifier, ct);
            var user = await api.MeAsync(token.AccessToken, ct);
            if (user.Id != token.UserId)
                throw new MercadoLibreException("Mercado Libre devolvió una cuenta distinta a la autorizada.", 502);
            // Reconnecting the same seller is allowed and just renews tokens; a different seller
            // needs DisconnectAsync first.
            if (account.SellerId is not null && account.SellerId != user.Id)
                throw new MercadoLibreException("Desconecta la cuenta actual antes de conectar otro vendedor.", 409);

            MercadoLibreApi.SearchResponse search;
            try
            {
                // Reads one order at offset 0 to prove read access to sales before anything is
                // stored; a 403 is rewrapped with guidance.
                search = await api.OrdersAsync(user.Id, 0, 1, token.AccessToken, ct);
            }
            catch (MercadoLibreException exception) when (exception.StatusCode == 403)
            {
                throw new MercadoLibreException(
                    "Mercado Libre identificó la cuenta, pero denegó la consulta de ventas. Revisa el permiso de lectura de Ventas y envíos y las restricciones de la aplicación en DevCenter; después vuelve a conectar.",
                    403);
            }

            if (search.Results is null || search.Paging is null)
                throw new MercadoLibreException("Mercado Libre devolvió una lista inválida.", 502);
            // The mapped values are discarded; Map is called only because it throws on an order of
            // another seller or an incomplete one.
            foreach (var order in search.Results)
                Map(order, user.Id);

            // SellerId is set only after all checks pass, which is what makes the account count as
            // connected.
            account.SellerId = user.Id;
            account.Nickname = user.Nickname;
            account.ConnectedAtUtc = DateTime.UtcNow;
            SaveTokens(account, token);
            await db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Removes the whole row, tokens included, and does nothing if there is none. Imported
        /// orders stay and still appear in ImportedAsync.
        /// </summary>
        public async Task DisconnectAsync(Guid tenant, CancellationToken ct)
        {
            await using var _ = await accountLock.AcquireAsync(tenant, ct);
            var account = await db.MercadoLibreAccounts.SingleOrDefaultAsync(x => x.InquilinoId == tenant, ct);
            if (account is not null)
            {
                db.MercadoLibreAccounts.Remove(account);
                await db.SaveChangesAsync(ct);
            }
        }

        public async Task<MercadoLibreOrdersDTO> OrdersAsync(
            Guid tenant,
            int offset,
            int limit,
            CancellationToken ct)
        {
            // Validated before the lock is taken, so bad paging fails without waiting.
            ValidatePage(offset, limit);
            await using var _ = await accountLock.AcquireAsync(tenant, ct);
            var account = await ConnectedAccountAsync(tenant, ct);
            var token = await AccessTokenAsync(account, ct);
            // SellerId is non-null here because ConnectedAccountAsync only returns rows that have
            // it.
            var search = await api.OrdersAsync(account.SellerId!.Value, offset, limit, token, ct);
            if (search.Results is null || search.Paging is null)
                throw new MercadoLibreException("Mercado Libre devolvió una lista inválida.", 502);

            // Duplicate ids are removed before they become the IN list of the lookup query.
            var ids = search.Results.Select(x => x.Id).Distinct().ToArray();
            // Keyed by the invariant-culture string form of the id so that it matches the Id that
            // Map produces.
            var imported = await db.MercadoLibreImportedOrders
                .AsNoTracking()
                .Where(x => x.InquilinoId == tenant && x.SellerId == account.SellerId.Value && ids.Contains(x.ExternalOrderId))
                .ToDictionaryAsync(x => x.ExternalOrderId.ToString(), ct);

            // One foreign or incomplete order makes Map throw and fails the whole page.
            var orders = search.Results.Select(x => Map(x, account.SellerId!.Value)).ToList();
            foreach (var order in orders)
            {
                // Orders already imported carry their local timestamps; others leave both unset.
                if (imported.TryGetValue(order.Id, out var local))
                {
                    order.ImportedAtUtc = local.ImportedAtUtc;
                    order.UpdatedAtUtc = local.UpdatedAtUtc;
                }
            }

            // Total comes from the remote paging, while Offset and Limit echo the request.
            return new MercadoLibreOrdersDTO
            {
                Total = search.Paging.Total,
                Offset = offset,
                Limit = limit,
                Orders = orders
            };
        }

        public async Task<MercadoLibreOrderDTO> ImportAsync(Guid tenant, long orderId, CancellationToken ct)
        {
            if (orderId <= 0)
                throw new MercadoLibreException("El identificador de la venta es inválido.", 400);
            RequireConfiguration();
            await using var _ = await accountLock.AcquireAsync(tenant, ct);
            var account = await ConnectedAccountAsync(tenant, ct);
            var token = await AccessTokenAsync(account, ct);
            // The token is obtained first, so an expired one is refreshed before the order is
            // fetched.
            var order = await api.OrderAsync(orderId, token, ct);
            if (order.Id != orderId)
                throw new MercadoLibreException("Mercado Libre devolvió otra venta.", 502);
            var dto = Map(order, account.SellerId!.Value);
            var local = await db.MercadoLibreImportedOrders.SingleOrDefaultAsync(
                x => x.InquilinoId == tenant
                    && x.SellerId == account.SellerId.Value
                    && x.ExternalOrderId == orderId,
                ct);
            var now = DateTime.UtcNow;
            // Inserts on the first import only. A later import keeps the original ImportedAtUtc
            // and moves only UpdatedAtUtc, so an order imported twice shows its first import time
            // and its latest refresh time.
            if (local is null)
            {
                local = new MercadoLibreImportedOrder
                {
                    InquilinoId = tenant,
                    SellerId = account.SellerId.Value,
                    ExternalOrderId = orderId,
                    ImportedAtUtc = now
                };
                db.MercadoLibreImportedOrders.Add(local);
            }
            // Stored as a column so that ImportedAsync can sort in the database without reading
            // the JSON.
            local.DateCreatedUtc = dto.DateCreated.UtcDateTime;
            local.UpdatedAtUtc = now;
            // Copied into the DTO before serialising, so the stored snapshot carries the same
            // timestamps that are returned.
            dto.ImportedAtUtc = local.ImportedAtUtc;
            dto.UpdatedAtUtc = local.UpdatedAtUtc;
            local.OrderJson = JsonSerializer.Serialize(dto);
            await db.SaveChangesAsync(ct);
            return dto;
        }

        /// <summary>
        /// Reads only local rows, with no lock, token or configuration check, so it works while
        /// disconnected. It filters by tenant alone, so orders of any seller ever connected are
        /// included.
        /// </summary>
        public async Task<MercadoLibreOrdersDTO> ImportedAsync(
            Guid tenant,
            int offset,
            int limit,
            CancellationToken ct)
        {
            ValidatePage(offset, limit);
            var query = db.MercadoLibreImportedOrders.AsNoTracking().Where(x => x.InquilinoId == tenant);
            var total = await query.CountAsync(ct);
            // Newest creation date first, with ties broken by order id descending, gives a stable
            // order for paging; the count and the page are two separate queries.
            var rows = await query
                .OrderByDescending(x => x.DateCreatedUtc)
                .ThenByDescending(x => x.ExternalOrderId)
                .Skip(offset)
                .Take(limit)
                .ToListAsync(ct);
            return new MercadoLibreOrdersDTO
            {
                Total = total,
                Offset = offset,
                Limit = limit,
                Orders = rows.Select(x => JsonSerializer.Deserialize<MercadoLibreOrderDTO>(x.OrderJson)!).ToList()
            };
        }

        /// <summary>
        /// Rows left by an unfinished sign-in have no SellerId and are treated as not connected,
        /// giving a 409.
        /// </summary>
        private async Task<MercadoLibreAccount> ConnectedAccountAsync(Guid tenant, CancellationToken ct)
        {
            return await db.MercadoLibreAccounts
                .SingleOrDefaultAsync(x => x.InquilinoId == tenant && x.SellerId != null, ct)
                ?? throw new MercadoLibreException("Conecta una cuenta de Mercado Libre primero.", 409);
        }

        private async Task<string> AccessTokenAsync(MercadoLibreAccount account, CancellationToken ct)
        {
            // Refreshes when the stored expiry has been reached, including the moment of equality.
            if (account.ExpiresAtUtc <= DateTime.UtcNow)
            {
                var token = await api.RefreshAsync(Unprotect(account.InquilinoId, account.RefreshTokenProtected), ct);
                if (token.UserId != account.SellerId)
                    throw new MercadoLibreException("La renovación corresponde a otra cuenta. Vuelve a conectar Mercado Libre.", 409);
                SaveTokens(account, token);
                // Uses no cancellation, so a refresh that succeeded remotely is not lost by
                // cancelling before the new tokens are stored.
                await db.SaveChangesAsync(CancellationToken.None);
            }
            return Unprotect(account.InquilinoId, account.AccessTokenProtected);
        }

        private void SaveTokens(MercadoLibreAccount account, MercadoLibreApi.TokenResponse token)
        {
            account.AccessTokenProtected = Protector(account.InquilinoId).Protect(token.AccessToken);
            account.RefreshTokenProtected = Protector(account.InquilinoId).Protect(token.RefreshToken);
            // Expiry is counted from when the response is saved; for example, ExpiresIn 21600
            // gives now plus six hours.
            account.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(token.ExpiresIn);
        }

        /// <summary>
        /// The tenant id, as 32 hex digits without hyphens, forms part of the purpose chain, so a
        /// value protected for one tenant fails to unprotect under another.
        /// </summary>
        private IDataProtector Protector(Guid tenant)
            => protection.CreateProtector("Brimezo.MercadoLibre.v1", tenant.ToString("N"));

        /// <summary>
        /// A null, altered or no-longer-decryptable value becomes a 409 that asks for a reconnect
        /// instead of surfacing as a server error.
        /// </summary>
        private string Unprotect(Guid tenant, string value)
        {
            try { return Protector(tenant).Unprotect(value); }
            catch (Exception exception) when (exception is CryptographicException or ArgumentException)
            {
                throw new MercadoLibreException("No se pudo recuperar la autorización. Vuelve a conectar Mercado Libre.", 409);
            }
        }

        /// <summary>
        /// Gives 64 uppercase hex characters of the SHA-256 of the UTF-8 bytes.
        /// </summary>
        private static string Hash(string value)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

        private static void ClearAuthorization(MercadoLibreAccount account)
        {
            account.StateHash = null;
            account.AuthorizationUserId = null;
            account.AuthorizationExpiresAtUtc = null;
            account.VerifierSecretProtected = null;
        }

        private void RequireConfiguration()
        {
            if (!options.IsConfigured)
                throw new MercadoLibreException("La integración de Mercado Libre aún no está configurada en el servidor.", 503);
        }

        private static void ValidatePage(int offset, int limit)
        {
            // Accepts offset 0 through 10000 and limit 1 through 50; for example, limit 0 or
            // offset -1 gives a 400.
            if (offset < 0 || offset > 10_000 || limit is < 1 or > 50)
                throw new MercadoLibreException("La página solicitada no es válida (máximo 50 ventas por página y desplazamiento 10000).", 400);
        }

        internal static MercadoLibreOrderDTO Map(MercadoLibreApi.OrderResponse order, long seller)
        {
            // A missing seller compares as null, which differs from any id, so it is also rejected
            // with 403.
            if (order.Seller?.Id != seller)
                throw new MercadoLibreException("La venta no pertenece al vendedor conectado.", 403);
            // Requires a positive id, an items list, a non-default creation date and a non-blank
            // currency; items themselves may lack their inner item object.
            if (order.Id <= 0 || order.OrderItems is null || order.DateCreated == default || string.IsNullOrWhiteSpace(order.CurrencyId))
                throw new MercadoLibreException("Mercado Libre devolvió una venta incompleta.", 502);
            return new MercadoLibreOrderDTO
            {
                Id = order.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Status = order.Status,
                DateCreated = order.DateCreated,
                Currency = order.CurrencyId,
                Total = order.TotalAmount,
                PaidAmount = order.PaidAmount,
                PackId = order.PackId?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ShippingId = order.Shipping?.Id?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Items = order.OrderItems.Select(x => new MercadoLibreOrderItemDTO
                {
                    ItemId = x.Item?.Id,
                    Title = x.Item?.Title,
                    SellerSku = x.Item?.SellerSku ?? x.Item?.SellerCustomField,
                    VariationId = x.Item?.VariationId?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Quantity = x.Quantity,
                    UnitPrice = x.UnitPrice
                }).ToList()
            };
        }
    }
}
