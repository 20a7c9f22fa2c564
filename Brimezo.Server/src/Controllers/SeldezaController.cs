/*
 * Runs a tenant-scoped catalog and quote API over SQL Server, with products and quotes stored as
 * JSON documents in a Data column. Every action opens its own connection and resolves the caller's
 * role through Access. The flags CanSell and CanManage then decide what the caller may see or
 * change. Products carry a Version column for optimistic concurrency on edits. Quotes are keyed by
 * a client-supplied Id plus a hash of the request, so a retried submission returns the stored
 * quote instead of creating a second one. Activity entries are appended under a row lock inside a
 * transaction.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Brimezo.Server.Services.Seldeza;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace Brimezo.Server.Controllers;

[ApiController]
[Route("api/seldeza")]
public class SeldezaController : ControllerBase
{
    private readonly IConfiguration configuration;

    public SeldezaController(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// Built fresh on every read, so configuration changes apply to the next request. Defaults are
    /// VAT-inclusive catalog prices and a 0.16 rate.
    /// </summary>
    private SeldezaPricing Pricing => new()
    {
        CatalogPricesIncludeVat = configuration.GetValue("Seldeza:CatalogPricesIncludeVat", true),
        VatRate = configuration.GetValue("Seldeza:VatRate", 0.16m)
    };

    /// <summary>
    /// Returns an already opened connection. Callers own it and dispose it with using.
    /// </summary>
    private async Task<SqlConnection> Connect()
    {
        var db = new SqlConnection(configuration.GetConnectionString("SqlConnection"));
        await db.OpenAsync();
        if (!schemaReady)
        {
            // Seldeza's own tables stand outside the EF model: they are created the first time they are needed.
            using var exists = Command(db, "SELECT COUNT(*) FROM sys.tables WHERE name = 'SeldezaQuotes'");
            if (Convert.ToInt32(await exists.ExecuteScalarAsync()) == 0)
            {
                using var create = Command(db, Schema);
                await create.ExecuteNonQueryAsync();
            }
            schemaReady = true;
        }
        return db;
    }

    private static bool schemaReady;

    private const string Schema =
        "CREATE TABLE SeldezaProducts (Id int IDENTITY(1,1) PRIMARY KEY, InquilinoId uniqueidentifier NOT NULL, Data nvarchar(max) NOT NULL, Active bit NOT NULL, Version bigint NOT NULL);" +
        "CREATE TABLE SeldezaQuotes (Id uniqueidentifier NOT NULL PRIMARY KEY, InquilinoId uniqueidentifier NOT NULL, CreatedAt datetime2 NOT NULL, Data nvarchar(max) NOT NULL, RequestHash nvarchar(64) NULL)";

    private static SqlCommand Command(SqlConnection db, string sql, SqlTransaction? transaction = null)
    {
        var cmd = new SqlCommand(sql, db, transaction);
        cmd.Parameters.AddWithValue("@tenant", SeldezaCatalog.TenantId);
        return cmd;
    }

    /// <summary>
    /// Anonymous callers get a default SeldezaAccess without any query. Otherwise one row is
    /// returned per active membership role, and the display name falls back to UserName when the
    /// concatenated full name is blank.
    /// </summary>
    private async Task<SeldezaAccess> Access(SqlConnection db)
    {
        if (User.Identity?.IsAuthenticated != true) return new();
        using var cmd = Command(db, "SELECT r.Name, COALESCE(NULLIF(LTRIM(RTRIM(CONCAT(u.Nombre, ' ', u.ApellidoPaterno, ' ', u.ApellidoMaterno))), ''), u.UserName) FROM UsuarioEmpresas m JOIN AspNetUsers u ON u.Id=m.UserId JOIN AspNetRoles r ON r.Id=m.RoleId OR r.Name=m.RoleId WHERE m.InquilinoId=@tenant AND m.UserId=@user AND m.Activo=1 AND u.EsActivo=1");
        // An authenticated principal without a NameIdentifier claim queries with an empty user id,
        // which matches no membership rows.
        cmd.Parameters.AddWithValue("@user", User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "");
        using var reader = await cmd.ExecuteReaderAsync();
        var roles = new List<string>();
        string? name = null;
        while (await reader.ReadAsync())
        {
            roles.Add(reader.GetString(0));
            // Every row carries the same user, so keeping the last name is enough.
            name = reader.GetString(1);
        }
        return SeldezaAccess.FromMembership(User, roles, name);
    }

    /// <summary>
    /// Shapes the quote returned to clients. CreatedByUserId, which Quote uses for ownership
    /// checks, is not part of it.
    /// </summary>
    private static object Document(SeldezaQuote quote) => new
    {
        quote.Id, quote.Number, quote.CreatedAt, quote.Customer, quote.Email, quote.Phone, quote.Notes,
        quote.PriceList, quote.Lines, quote.Total, quote.CreatedByName, quote.PriceMode,
        quote.CatalogPricesIncludeVat, quote.VatRate, quote.Subtotal, quote.Vat
    };

    [HttpGet("session"), AllowAnonymous]
    public async Task<IActionResult> Session()
    {
        Response.Headers.CacheControl = "no-store";
        // Anonymous sessions skip the database entirely and report both flags as false.
        if (User.Identity?.IsAuthenticated != true)
            return Ok(new { canSell = false, canManage = false, pricing = Pricing });
        using var db = await Connect();
        var access = await Access(db);
        return Ok(new { access.CanSell, access.CanManage, access.Name, pricing = Pricing });
    }

    /// <summary>
    /// The JSON in Data is deserialized first, then Id, Version and Active are overwritten from
    /// their columns, so the columns win over any stale values inside the JSON. With all=false only
    /// active products are returned.
    /// </summary>
    private static async Task<List<SeldezaProduct>> ReadProducts(SqlConnection db, bool all)
    {
        using var cmd = Command(db, "SELECT Id, Version, Data, Active FROM SeldezaProducts WHERE InquilinoId=@tenant AND (@all=1 OR Active=1) ORDER BY Id");
        cmd.Parameters.AddWithValue("@all", all);
        using var reader = await cmd.ExecuteReaderAsync();
        var result = new List<SeldezaProduct>();
        while (await reader.ReadAsync())
        {
            var product = JsonConvert.DeserializeObject<SeldezaProduct>(reader.GetString(2))!;
            product.Id = reader.GetInt32(0);
            product.Version = reader.GetInt64(1);
            product.Active = reader.GetBoolean(3);
            result.Add(product);
        }
        return result;
    }

    [HttpGet("products"), AllowAnonymous]
    public async Task<IActionResult> Products()
    {
        using var db = await Connect();
        Response.Headers.CacheControl = "no-store";
        // Anonymous requests still work here because Access returns empty access without touching
        // the database.
        var access = await Access(db);
        var products = await ReadProducts(db, false);
        if (!access.CanSell)
        {
            // Only sales accounts may see discount prices.
            products.ForEach(product => product.precio_descuento = null);
        }
        return Ok(products);
    }

    [HttpGet("manage"), Authorize(AuthenticationSchemes = "Bearer")]
    public async Task<IActionResult> Manage()
    {
        using var db = await Connect();
        var access = await Access(db);
        // The role check happens after the Bearer authentication check, so an authenticated
        // non-manager gets 403 rather than 401.
        if (!access.CanManage) return Forbid("Bearer");
        Response.Headers.CacheControl = "no-store";
        var products = await ReadProducts(db, true);
        return Ok(products);
    }

    [HttpPut("products/{id:int}"), Authorize(AuthenticationSchemes = "Bearer")]
    public async Task<IActionResult> Save(int id, SeldezaProduct product)
    {
        if (id < 0 || id != product.Id || string.IsNullOrWhiteSpace(product.codigo) ||
            string.IsNullOrWhiteSpace(product.marca) || string.IsNullOrWhiteSpace(product.producto))
            return BadRequest("Revisa el código, marca y descripción.");
        // A price is accepted only if rounding to two decimals leaves it unchanged. For example,
        // 12.30 passes, while 12.345 rounds to 12.35, differs, and is rejected.
        if ((product.precio_exhibicion != null &&
             product.precio_exhibicion != decimal.Round(product.precio_exhibicion.Value, 2)) ||
            (product.precio_descuento != null &&
             product.precio_descuento != decimal.Round(product.precio_descuento.Value, 2)))
            return BadRequest("Los precios deben tener como máximo dos decimales.");
        using var db = await Connect();
        var access = await Access(db);
        if (!access.CanManage) return Forbid("Bearer");
        // Id 0 means insert: OUTPUT returns the new identity, and Version starts at 1. Any other
        // id updates only when the stored Version equals the client's, then bumps it. SELECT
        // @@ROWCOUNT returns 0 when another edit got there first.
        using var cmd = Command(db, id == 0
            ? "INSERT SeldezaProducts(InquilinoId,Data,Active,Version) OUTPUT inserted.Id VALUES(@tenant,@data,@active,1)"
            : "UPDATE SeldezaProducts SET Data=@data,Active=@active,Version=Version+1 WHERE Id=@id AND InquilinoId=@tenant AND Version=@version; SELECT @@ROWCOUNT");
        // Both parameters are always added even though the insert statement uses neither.
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@version", product.Version);
        cmd.Parameters.AddWithValue("@active", product.Active);
        cmd.Parameters.Add("@data", System.Data.SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(product);
        // A zero result becomes 409. For an update, a non-zero result is the row count, so the
        // response echoes the route id instead.
        var result = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        return result == 0
            ? Conflict("Otro usuario modificó este producto. Recarga el catálogo.")
            : Ok(new { id = id == 0 ? result : id });
    }

    [HttpPost("quotes"), AllowAnonymous, RequestSizeLimit(256 * 1024)]
    public async Task<IActionResult> Quote(SeldezaQuoteRequest? request)
    {
        if (request == null) return BadRequest();
        Response.Headers.CacheControl = "no-store";
        using var db = await Connect();
        var capabilities = await Access(db);
        // A failed check returns 401 to anonymous callers, so they know to sign in, and 403 to
        // signed-in accounts that lack the capability.
        if (!capabilities.Allows(request))
            return StatusCode(User.Identity?.IsAuthenticated == true ? 403 : 401,
                "Inicia sesión con una cuenta de ventas de Seldeza para usar descuentos o renglones libres.");
        // The hash of the serialized request identifies its exact content. A retry with the same
        // Id and identical body matches the stored hash.
        var requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request))));
        using (var existing = Command(db, "SELECT Data, RequestHash FROM SeldezaQuotes WHERE InquilinoId=@tenant AND Id=@id"))
        {
            existing.Parameters.AddWithValue("@id", request.Id);
            using var reader = await existing.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var quote = JsonConvert.DeserializeObject<SeldezaQuote>(reader.GetString(0))!;
                // A reused Id owned by another user, or a discount quote requested by someone who
                // can no longer sell, gets the same message as a hash mismatch. The response
                // therefore does not reveal which case occurred.
                if (quote.CreatedByUserId != capabilities.UserId ||
                    (quote.PriceList == "descuento" && !capabilities.CanSell))
                    return Conflict("Usa una nueva referencia para esta cotización.");
                return reader.GetString(1) == requestHash
                    ? Ok(Document(quote))
                    : Conflict("Usa una nueva referencia para esta cotización.");
            }
        }
        SeldezaQuote document;
        try
        {
            var products = await ReadProducts(db, false);
            // Validation failures inside Calculate surface as ArgumentException and are turned
            // into 400 with their message.
            document = SeldezaCatalog.Calculate(request, products, Pricing);
        }
        catch (ArgumentException error) { return BadRequest(error.Message); }
        // This runs before serialization, so whatever it records on the document is stored with
        // it.
        SeldezaQuoteHistory.Created(document, capabilities);
        using var save = Command(db, "INSERT SeldezaQuotes(Id,InquilinoId,CreatedAt,Data,RequestHash) VALUES(@id,@tenant,@date,@data,@hash)");
        save.Parameters.AddWithValue("@id", document.Id);
        save.Parameters.AddWithValue("@date", document.CreatedAt);
        save.Parameters.Add("@data", System.Data.SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(document);
        save.Parameters.AddWithValue("@hash", requestHash);
        // Two concurrent requests with the same Id can both pass the lookup above. The later
        // insert then fails with SQL Server's duplicate-key error 2601 or 2627 and gets 409, and a
        // retry will find the saved quote.
        try { await save.ExecuteNonQueryAsync(); }
        catch (SqlException ex) when (ex.Number is 2601 or 2627)
        {
            return Conflict("La cotización ya se está guardando. Vuelve a intentar.");
        }
        Response.Headers.CacheControl = "no-store";
        return Ok(Document(document));
    }

    [HttpGet("quotes"), Authorize(AuthenticationSchemes = "Bearer")]
    public async Task<IActionResult> Quotes([FromQuery] string search = "", [FromQuery] string status = "")
    {
        // Null-conditional lengths let null query values through, and they are normalized to empty
        // strings below.
        if (search?.Length > 120 || status?.Length > 30) return BadRequest("La búsqueda es demasiado larga.");
        using var db = await Connect();
        var access = await Access(db);
        if (!access.CanSell) return Forbid("Bearer");
        // An empty @status or @search disables that filter. Quotes without a Status field count as
        // 'generada'. Search is a substring match over a line built from "CUB-" plus the Id's hex
        // digits without dashes, followed by customer, creator, email and phone. At most the 200
        // newest quotes are returned.
        using var cmd = Command(db, "SELECT TOP (200) Data FROM SeldezaQuotes WHERE InquilinoId=@tenant AND (@status='' OR COALESCE(JSON_VALUE(Data,'$.Status'),'generada')=@status) AND (@search='' OR CHARINDEX(@search, CONCAT('CUB-', REPLACE(CONVERT(varchar(36),Id),'-',''), ' ', JSON_VALUE(Data,'$.Customer'), ' ', JSON_VALUE(Data,'$.CreatedByName'), ' ', JSON_VALUE(Data,'$.Email'), ' ', JSON_VALUE(Data,'$.Phone'))) > 0) ORDER BY CreatedAt DESC");
        cmd.Parameters.AddWithValue("@search", search?.Trim() ?? "");
        cmd.Parameters.AddWithValue("@status", status ?? "");
        using var reader = await cmd.ExecuteReaderAsync();
        var result = new List<SeldezaQuote>();
        while (await reader.ReadAsync())
            result.Add(JsonConvert.DeserializeObject<SeldezaQuote>(reader.GetString(0))!);
        Response.Headers.CacheControl = "no-store";
        return Ok(result);
    }

    [HttpPost("quotes/{id:guid}/activity"), Authorize(AuthenticationSchemes = "Bearer"), RequestSizeLimit(16 * 1024)]
    public async Task<IActionResult> Activity(Guid id, SeldezaActivityRequest request)
    {
        Response.Headers.CacheControl = "no-store";
        using var db = await Connect();
        var access = await Access(db);
        if (!access.CanSell) return Forbid("Bearer");
        // UPDLOCK holds the row until commit, so a second activity request on the same quote waits
        // and then reads the already appended history instead of overwriting it.
        using var transaction = db.BeginTransaction();
        using var read = Command(db, "SELECT Data FROM SeldezaQuotes WITH (UPDLOCK, ROWLOCK) WHERE Id=@id AND InquilinoId=@tenant", transaction);
        read.Parameters.AddWithValue("@id", id);
        // The early returns here and below leave without Commit. Disposing the transaction then
        // rolls it back and releases the lock.
        if (await read.ExecuteScalarAsync() is not string data) return NotFound();
        var quote = JsonConvert.DeserializeObject<SeldezaQuote>(data)!;
        try { SeldezaQuoteHistory.Append(quote, request, access); }
        catch (ArgumentException error) { return BadRequest(error.Message); }
        catch (InvalidOperationException error) { return Conflict(error.Message); }
        using var save = Command(db, "UPDATE SeldezaQuotes SET Data=@data WHERE Id=@id AND InquilinoId=@tenant", transaction);
        save.Parameters.AddWithValue("@id", id);
        save.Parameters.Add("@data", System.Data.SqlDbType.NVarChar, -1).Value = JsonConvert.SerializeObject(quote);
        await save.ExecuteNonQueryAsync();
        // Commit comes only after the update, so the read, the append and the write take effect
        // together.
        transaction.Commit();
        return Ok(quote);
    }
}
