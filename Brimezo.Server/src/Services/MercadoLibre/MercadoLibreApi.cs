/*
 * Calls the Mercado Libre REST API for OAuth token exchange and refresh, the current user and the
 * seller's orders. Each public method only builds a form or a relative path. TokenAsync posts the
 * form to oauth/token, and GetAsync adds the bearer token to a GET. Both go through SendAsync,
 * which turns an unreachable server, a non-success status or a null body into
 * MercadoLibreException and otherwise deserializes the JSON into one of the nested response
 * classes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace Brimezo.Server.Services.MercadoLibre;

/// <summary>
/// Cliente del API REST de Mercado Libre (OAuth con PKCE, usuario, ventas). Cualquier respuesta
/// no exitosa se convierte en <see cref="MercadoLibreException"/> con el código remoto.
/// </summary>
public class MercadoLibreApi
{
    private readonly HttpClient http;
    private readonly MercadoLibreOptions options;

    public MercadoLibreApi(HttpClient http, IOptions<MercadoLibreOptions> options)
    {
        this.http = http;
        this.options = options.Value;
        this.http.BaseAddress ??= new Uri(this.options.ApiBaseUrl.TrimEnd('/') + "/");
    }

    /// <summary>
    /// The verifier must be the PKCE secret whose challenge went with the authorization request.
    /// Missing ClientId, ClientSecret or RedirectUri are sent as empty fields rather than left out;
    /// options.IsConfigured is what reports whether they are set.
    /// </summary>
    public Task<TokenResponse> ExchangeAsync(string code, string verifier, CancellationToken ct) =>
        TokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = options.ClientId ?? "",
            ["client_secret"] = options.ClientSecret ?? "",
            ["code"] = code,
            ["redirect_uri"] = options.RedirectUri ?? "",
            ["code_verifier"] = verifier,
        }, ct);

    /// <summary>
    /// Uses the same client credentials as the code exchange and answers with the same
    /// TokenResponse shape.
    /// </summary>
    public Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct) =>
        TokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = options.ClientId ?? "",
            ["client_secret"] = options.ClientSecret ?? "",
            ["refresh_token"] = refreshToken,
        }, ct);

    public Task<UserResponse> MeAsync(string accessToken, CancellationToken ct) =>
        GetAsync<UserResponse>("users/me", accessToken, ct);

    /// <summary>
    /// Offset and limit are passed through unchecked; results come newest first, and Paging.Total
    /// lets a caller stop, for example after offset 50 when Total is 50.
    /// </summary>
    public Task<SearchResponse> OrdersAsync(long sellerId, int offset, int limit, string accessToken, CancellationToken ct) =>
        GetAsync<SearchResponse>(
            $"orders/search?seller={sellerId}&sort=date_desc&offset={offset}&limit={limit}", accessToken, ct);

    public Task<OrderResponse> OrderAsync(long orderId, string accessToken, CancellationToken ct) =>
        GetAsync<OrderResponse>($"orders/{orderId}", accessToken, ct);

    private async Task<TokenResponse> TokenAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "oauth/token")
        {
            Content = new FormUrlEncodedContent(form)
        };
        // Asks for JSON explicitly, since the reply is read with ReadFromJsonAsync.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return await SendAsync<TokenResponse>(request, ct);
    }

    private async Task<T> GetAsync<T>(string path, string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await SendAsync<T>(request, ct);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException is translated; a cancelled token or an HttpClient timeout
            // still surfaces as a cancellation exception.
            response = await http.SendAsync(request, ct);
        }
        catch (HttpRequestException)
        {
            // 502 tells the caller that the upstream service could not be reached, not that this
            // server failed.
            throw new MercadoLibreException("No se pudo contactar a Mercado Libre.", 502);
        }
        // The response is disposed on both the error path and the success path, after its body has
        // been read.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new MercadoLibreException(
                    $"Mercado Libre respondió {(int)response.StatusCode}.", (int)response.StatusCode);
            // A literal JSON null deserializes to null and is reported as 502; malformed JSON
            // raises the serializer's exception unwrapped.
            return await response.Content.ReadFromJsonAsync<T>(ct)
                ?? throw new MercadoLibreException("Mercado Libre devolvió una respuesta vacía.", 502);
        }
    }

    public class TokenResponse
    {
        [JsonPropertyName("access_token")] public string AccessToken { get; set; }
        [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; }
        /// <summary>
        /// Token lifetime in seconds, as OAuth 2.0 defines expires_in.
        /// </summary>
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        [JsonPropertyName("user_id")] public long UserId { get; set; }
    }

    public class UserResponse
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    }

    public class SearchResponse
    {
        [JsonPropertyName("results")] public List<OrderResponse>? Results { get; set; }
        [JsonPropertyName("paging")] public PagingResponse? Paging { get; set; }
    }

    public class PagingResponse
    {
        [JsonPropertyName("total")] public int Total { get; set; }
    }

    public class OrderResponse
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the offset that comes in the timestamp.
        /// </summary>
        [JsonPropertyName("date_created")] public DateTimeOffset DateCreated { get; set; }
        [JsonPropertyName("currency_id")] public string? CurrencyId { get; set; }
        [JsonPropertyName("total_amount")] public decimal TotalAmount { get; set; }
        [JsonPropertyName("paid_amount")] public decimal PaidAmount { get; set; }
        /// <summary>
        /// Null when the JSON carries no pack, as for an order sold on its own.
        /// </summary>
        [JsonPropertyName("pack_id")] public long? PackId { get; set; }
        [JsonPropertyName("shipping")] public ShippingResponse? Shipping { get; set; }
        [JsonPropertyName("seller")] public SellerResponse? Seller { get; set; }
        [JsonPropertyName("order_items")] public List<OrderItemResponse>? OrderItems { get; set; }
    }

    public class ShippingResponse
    {
        [JsonPropertyName("id")] public long? Id { get; set; }
    }

    public class SellerResponse
    {
        [JsonPropertyName("id")] public long Id { get; set; }
    }

    public class OrderItemResponse
    {
        [JsonPropertyName("item")] public ItemResponse? Item { get; set; }
        /// <summary>
        /// Kept as decimal, so fractional quantities are not truncated.
        /// </summary>
        [JsonPropertyName("quantity")] public decimal Quantity { get; set; }
        [JsonPropertyName("unit_price")] public decimal UnitPrice { get; set; }
    }

    public class ItemResponse
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("seller_sku")] public string? SellerSku { get; set; }
        [JsonPropertyName("seller_custom_field")] public string? SellerCustomField { get; set; }
        [JsonPropertyName("variation_id")] public long? VariationId { get; set; }
    }
}
