/*
 * Serves restaurant table service for one tenant at a time. Read methods return the business name
 * and logo, a board of tables with open tabs and the 30 most recently closed ones, and a product
 * search. Write methods create tables, open tabs, send orders, change dish states and close tabs.
 * Each write runs in the same order: validate and trim the request, hash it, ask Repetida whether
 * its operation id is already recorded, check the data, add an EventoRestaurante with Evento, and
 * commit everything through Guardar in one SaveChangesAsync. Version GUIDs on tabs and dishes are
 * renewed on every change and compared against the client's copy in Cambiar and Cerrar.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Restaurante;

namespace Brimezo.Server.Services.Restaurante;

/// <summary>
/// Every query filters by the tenant id passed in, so callers must always supply the tenant they
/// act for.
/// </summary>
public class RestauranteService(ApplicationDbContext db)
{
    /// <summary>
    /// The name falls back to "Restaurante" when the tenant has no row, and the logo is sent only
    /// when its type is recognised.
    /// </summary>
    public async Task<RestauranteIdentidadDTO> Identidad(Guid tenant, CancellationToken ct)
    {
        var nombre = await db.Inquilinos.AsNoTracking()
            .Where(x => x.InquilinoId == tenant).Select(x => x.TituloEmpresa)
            .SingleOrDefaultAsync(ct);
        var logo = await db.InquilinoAssets.AsNoTracking()
            .Where(x => x.InquilinoId == tenant && x.Tipo == TipoActivo.Logotipo)
            .Select(x => x.Content).SingleOrDefaultAsync(ct);
        string? imagen = null;
        // A logo that is missing, empty or larger than 10 * 1024 * 1024 = 10,485,760 bytes gets no
        // image at all.
        if (logo is { Length: > 0 and <= 10 * 1024 * 1024 })
        {
            // The MIME type comes from the leading bytes rather than a stored type: two fixed
            // signatures, or "RIFF" at offset 0 with "WEBP" at offset 8, which needs at least 12
            // bytes. Any other content leaves imagen null and so produces no data URL.
            imagen = logo.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ? "image/png" :
                logo.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? "image/jpeg" :
                logo.Length >= 12 && Encoding.ASCII.GetString(logo, 0, 4) == "RIFF" && Encoding.ASCII.GetString(logo, 8, 4) == "WEBP" ? "image/webp" : null;
        }
        // imagen is set only after logo passed the length check, so logo is non-null wherever the
        // data URL is built.
        return new()
        {
            Nombre = nombre ?? "Restaurante",
            LogoDataUrl = imagen is null ? null : $"data:{imagen};base64,{Convert.ToBase64String(logo!)}"
        };
    }

    public async Task<RestauranteTableroDTO> Tablero(Guid tenant, CancellationToken ct)
    {
        // Left as an unexecuted query so that EF Core folds it into the next query as a subquery
        // selecting the ids of the 30 latest closed tabs.
        var cerradas = db.Set<CuentaRestaurante>()
            .Where(x => x.InquilinoId == tenant && x.CerradaUtc != null).OrderByDescending(x => x.CerradaUtc).Take(30).Select(x => x.Id);
        // Loads every open tab plus those closed ones, together with their orders and dish lines.
        var cuentas = await db.Set<CuentaRestaurante>().AsNoTracking()
            .Where(x => x.InquilinoId == tenant && (x.CerradaUtc == null || cerradas.Contains(x.Id)))
            .Include(x => x.Comandas).ThenInclude(x => x.Lineas).ToListAsync(ct);
        var userIds = cuentas.Select(x => x.MeseroId).Distinct().ToList();
        // Fetches all waiter names in one query; a waiter with no user row shows as "Mesero"
        // below.
        var nombres = await db.Users.Where(x => userIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.Nombre, ct);
        var ids = cuentas.Select(x => x.Id).ToList();
        // ToDictionaryAsync throws on a duplicate key, so this expects at most one
        // CobroRestaurante per tab.
        var cobros = await db.Set<CobroRestaurante>().AsNoTracking()
            .Where(x => x.InquilinoId == tenant && ids.Contains(x.CuentaId)).ToDictionaryAsync(x => x.CuentaId, ct);
        // Total skips cancelled lines, while Lineas lists every line, cancelled ones included,
        // grouped by the send time of their order.
        return new()
        {
            ConsultadoUtc = DateTime.UtcNow,
            Mesas = await db.Set<MesaRestaurante>().AsNoTracking().Where(x => x.InquilinoId == tenant)
                .OrderBy(x => x.Salon).ThenBy(x => x.Nombre)
                .Select(x => new MesaRestauranteDTO { Id = x.Id, Nombre = x.Nombre, Salon = x.Salon }).ToListAsync(ct),
            Cuentas = cuentas.OrderBy(x => x.AbiertaUtc).Select(x => new CuentaRestauranteDTO
            {
                Id = x.Id, MesaId = x.MesaId, Mesero = nombres.GetValueOrDefault(x.MeseroId) ?? "Mesero",
                Comensales = x.Comensales, Version = x.Version, AbiertaUtc = Utc(x.AbiertaUtc),
                CerradaUtc = x.CerradaUtc is null ? null : Utc(x.CerradaUtc.Value),
                Total = x.Comandas.SelectMany(c => c.Lineas).Where(l => l.Estado != EstadoLineaComanda.Cancelada).Sum(RestaurantePrecios.Total),
                Cobro = cobros.TryGetValue(x.Id, out var cobro) ? RestauranteCobroService.Dto(cobro) : null,
                Lineas = x.Comandas.OrderBy(c => c.EnviadaUtc).SelectMany(c => c.Lineas.Select(l => new LineaComandaDTO
                {
                    Id = l.Id, ComandaId = c.Id, Producto = l.Producto, Cantidad = l.Cantidad, Precio = l.Precio,
                    Notas = l.Notas, Estacion = l.Estacion, Estado = l.Estado, Version = l.Version,
                    EnviadaUtc = Utc(c.EnviadaUtc), MotivoCancelacion = l.MotivoCancelacion
                })).ToList()
            }).ToList()
        };
    }

    /// <summary>
    /// A null or blank search lists the first 100 active products by name; otherwise the name must
    /// contain the trimmed text.
    /// </summary>
    public Task<List<ProductoComandaDTO>> Productos(Guid tenant, string buscar, CancellationToken ct)
    {
        buscar = (buscar ?? "").Trim();
        // The length limit applies after trimming, so surrounding spaces never count toward it.
        if (buscar.Length > 100) throw new RestauranteException("La búsqueda es demasiado larga.");
        return db.Productos.AsNoTracking()
            .Where(x => x.InquilinoId == tenant && x.Activo && (buscar == "" || x.Nombre.Contains(buscar)))
            .OrderBy(x => x.Nombre).Take(100)
            .Select(x => new ProductoComandaDTO { Id = x.ProductoId, Nombre = x.Nombre, Precio = x.Precio_de_Venta })
            .ToListAsync(ct);
    }

    /// <summary>
    /// r.Id serves as both the new table id and the operation id, so resending the same request
    /// returns without creating a second table.
    /// </summary>
    public async Task CrearMesa(Guid tenant, string user, CrearMesaRequest r, CancellationToken ct)
    {
        ValidarId(r.Id);
        // Trimming runs before Hash, so a retry that differs only in surrounding spaces produces
        // the same hash.
        r.Nombre = Texto(r.Nombre, 60); r.Salon = Texto(r.Salon, 60);
        var hash = Hash(r);
        if (await Repetida(tenant, user, r.Id, r.Id, "MesaCreada", hash, ct)) return;
        // The name must be unique only within its Salon; the same name in another Salon is
        // accepted.
        if (await db.Set<MesaRestaurante>().AnyAsync(x => x.InquilinoId == tenant && x.Nombre == r.Nombre && x.Salon == r.Salon, ct))
            throw new RestauranteException("Ya existe una mesa con ese nombre en el salón. Usa otro nombre.", 409);
        // Once a tenant has 200 tables, any further creation is refused.
        if (await db.Set<MesaRestaurante>().CountAsync(x => x.InquilinoId == tenant, ct) >= 200)
            throw new RestauranteException("El piloto admite hasta 200 mesas.");
        db.Add(new MesaRestaurante { Id = r.Id, InquilinoId = tenant, Nombre = r.Nombre, Salon = r.Salon });
        var evento = Evento(tenant, user, r.Id, r.Id, "MesaCreada", hash, r);
        await Guardar(evento, ct);
    }

    /// <summary>
    /// The new tab records the caller as MeseroId and starts with a fresh Version.
    /// </summary>
    public async Task Abrir(Guid tenant, string user, AbrirCuentaRequest r, CancellationToken ct)
    {
        ValidarId(r.Id); ValidarId(r.MesaId);
        // Accepts 1 to 50 diners; for example, 0 or 51 is refused.
        if (r.Comensales is < 1 or > 50) throw new RestauranteException("Indica de 1 a 50 comensales.");
        var hash = Hash(r);
        if (await Repetida(tenant, user, r.Id, r.Id, "ServicioAbierto", hash, ct)) return;
        if (!await db.Set<MesaRestaurante>().AnyAsync(x => x.Id == r.MesaId && x.InquilinoId == tenant, ct))
            throw new RestauranteException("Mesa no encontrada.", 404);
        if (await db.Set<CuentaRestaurante>().AnyAsync(x => x.InquilinoId == tenant && x.MesaId == r.MesaId && x.CerradaUtc == null, ct))
            throw new RestauranteException("La mesa ya tiene un servicio abierto. Actualiza el tablero.", 409);
        // Only one tab per table may have CerradaUtc null, which the check just above enforces
        // before this add.
        db.Add(new CuentaRestaurante
        {
            Id = r.Id, MesaId = r.MesaId, InquilinoId = tenant, MeseroId = user,
            Comensales = r.Comensales, AbiertaUtc = DateTime.UtcNow, Version = Guid.NewGuid()
        });
        var evento = Evento(tenant, user, r.Id, r.Id, "ServicioAbierto", hash, r);
        await Guardar(evento, ct);
    }

    /// <summary>
    /// Every line is validated before any database access, so a bad line rejects the whole order.
    /// </summary>
    public async Task Enviar(Guid tenant, string user, EnviarComandaRequest r, CancellationToken ct)
    {
        ValidarId(r.Id); ValidarId(r.CuentaId);
        if (r.Lineas is null || r.Lineas.Count is < 1 or > 100) throw new RestauranteException("La comanda debe tener de 1 a 100 líneas.");
        foreach (var x in r.Lineas)
        {
            // Each line needs a product id, a quantity from 1 to 99 and a defined Estacion value.
            if (x is null || x.ProductoId == Guid.Empty || x.Cantidad is < 1 or > 99 || !Enum.IsDefined(x.Estacion))
                throw new RestauranteException("Revisa el producto, la cantidad y la estación.");
            // Notes are optional, up to 300 characters, and are trimmed in place before hashing.
            x.Notas = Texto(x.Notas, 300, false);
        }
        var hash = Hash(r);
        if (await Repetida(tenant, user, r.Id, r.CuentaId, "ComandaEnviada", hash, ct)) return;
        var cuenta = await Cuenta(tenant, r.CuentaId, ct);
        // Ids are made distinct so that two lines for one product count once; the count check that
        // follows then proves each product exists, is active and belongs to the tenant.
        var ids = r.Lineas.Select(x => x.ProductoId).Distinct().ToList();
        var productos = await db.Productos.AsNoTracking()
            .Include(x => x.Impuestos).ThenInclude(x => x.Impuesto)
            .Where(x => x.InquilinoId == tenant && x.Activo && ids.Contains(x.ProductoId))
            .ToDictionaryAsync(x => x.ProductoId, ct);
        // For example, three distinct ids with only two active products found means the counts
        // differ, and the order is refused.
        if (productos.Count != ids.Count)
            throw new RestauranteException("Algún producto ya no está disponible. Actualiza el menú.");
        if (productos.Values.Any(x => x.Precio_de_Venta < 0 || string.IsNullOrWhiteSpace(x.Nombre) || x.Nombre.Length > 300))
            throw new RestauranteException("Revisa los nombres y precios del catálogo antes de enviar.");
        // Name and price are copied from the catalogue onto each line here, so later catalogue
        // edits leave sent orders unchanged.
        var comanda = new ComandaRestaurante { Id = r.Id, InquilinoId = tenant, CuentaId = cuenta.Id, EnviadaUtc = DateTime.UtcNow, UsuarioId = user };
        foreach (var x in r.Lineas)
        {
            var p = productos[x.ProductoId];
            var linea = new LineaComanda
            {
                Id = Guid.NewGuid(), InquilinoId = tenant, ProductoId = p.ProductoId,
                Producto = p.Nombre, Precio = p.Precio_de_Venta, Cantidad = x.Cantidad, Estacion = x.Estacion, Notas = x.Notas,
                Estado = EstadoLineaComanda.Pendiente, Version = Guid.NewGuid()
            };
            // Congelar runs after the line fields are set, using the product whose Impuestos were
            // loaded by the Include above.
            RestaurantePrecios.Congelar(linea, p);
            comanda.Lineas.Add(linea);
        }
        // Renewing the tab Version makes any close request built on the older Version fail in
        // Cerrar.
        cuenta.Version = Guid.NewGuid();
        db.Add(comanda);
        // The event stores the lines as actually built, including their generated ids and copied
        // prices, rather than the raw request.
        var evento = Evento(tenant, user, r.Id, cuenta.Id, "ComandaEnviada", hash,
            new { comanda.Id, comanda.CuentaId, comanda.EnviadaUtc, Lineas = comanda.Lineas.Select(l => new { l.Id, l.ProductoId, l.Producto, l.Precio, l.Cantidad, l.Estacion, l.Notas }) });
        await Guardar(evento, ct);
    }

    /// <summary>
    /// lineaId comes from the caller separately from r, so the hash covers only r while Repetida
    /// checks lineaId as the entity.
    /// </summary>
    public async Task Cambiar(Guid tenant, string user, Guid lineaId, CambiarLineaRequest r, CancellationToken ct)
    {
        ValidarId(r.OperacionId); ValidarId(r.Version);
        // Motivo is required only when the new state is Cancelada; otherwise it may be empty.
        r.Motivo = Texto(r.Motivo, 300, r.Estado == EstadoLineaComanda.Cancelada);
        var hash = Hash(r);
        if (await Repetida(tenant, user, r.OperacionId, lineaId, "LineaActualizada", hash, ct)) return;
        var linea = await db.Set<LineaComanda>()
            .Include(x => x.Comanda).ThenInclude(x => x.Cuenta)
            .Where(x => x.InquilinoId == tenant && x.Id == lineaId).SingleOrDefaultAsync(ct);
        if (linea is null) throw new RestauranteException("Platillo no encontrado.", 404);
        if (linea.Comanda.Cuenta.CerradaUtc is not null) throw new RestauranteException("El servicio ya está cerrado.", 409);
        if (linea.Version != r.Version) throw new RestauranteException("El platillo cambió. Actualiza antes de continuar.", 409);
        if (!TransicionPermitida(linea.Estado, r.Estado)) throw new RestauranteException("Este cambio de estado no está permitido.", 409);
        // The dish gets a new Version, so another client holding the old one receives 409.
        linea.Estado = r.Estado; linea.Version = Guid.NewGuid();
        if (r.Estado == EstadoLineaComanda.Cancelada) linea.MotivoCancelacion = r.Motivo;
        // The tab Version also changes, so a close prepared before this dish change is refused.
        linea.Comanda.Cuenta.Version = Guid.NewGuid();
        var evento = Evento(tenant, user, r.OperacionId, lineaId, "LineaActualizada", hash, new { linea.Estado, linea.Version, r.Motivo });
        await Guardar(evento, ct);
    }

    /// <summary>
    /// Closing needs the client's current tab Version, no dish still in progress, and a zero total
    /// on non-cancelled lines.
    /// </summary>
    public async Task Cerrar(Guid tenant, string user, Guid id, CerrarServicioRequest r, CancellationToken ct)
    {
        ValidarId(r.OperacionId); ValidarId(r.Version);
        var hash = Hash(r);
        if (await Repetida(tenant, user, r.OperacionId, id, "ServicioCerrado", hash, ct)) return;
        var cuenta = await Cuenta(tenant, id, ct);
        if (cuenta.Version != r.Version) throw new RestauranteException("La cuenta cambió. Actualiza antes de cerrar.", 409);
        // Any dish that is neither Servida nor Cancelada blocks closing.
        if (await db.Set<LineaComanda>().AnyAsync(x => x.InquilinoId == tenant && x.Comanda.CuentaId == id && x.Estado != EstadoLineaComanda.Entregada && x.Estado != EstadoLineaComanda.Cancelada, ct))
            throw new RestauranteException("Entrega o cancela los platillos pendientes antes de cerrar el servicio.", 409);
        var lineas = await db.Set<LineaComanda>().Where(x => x.InquilinoId == tenant && x.Comanda.CuentaId == id && x.Estado != EstadoLineaComanda.Cancelada).ToListAsync(ct);
        // A tab whose non-cancelled lines total zero, including an empty tab, closes; for example,
        // two served lines of 50 total 100, which is above 0, so closing is refused.
        if (lineas.Sum(RestaurantePrecios.Total) > 0) throw new RestauranteException("Registra el cobro antes de liberar una mesa con consumo.", 409);
        cuenta.CerradaUtc = DateTime.UtcNow; cuenta.Version = Guid.NewGuid();
        var evento = Evento(tenant, user, r.OperacionId, id, "ServicioCerrado", hash, new { cuenta.CerradaUtc, cuenta.Version });
        await Guardar(evento, ct);
    }

    /// <summary>
    /// Allows only single forward steps, Pendiente to EnPreparacion to Lista to Servida, plus
    /// cancelling from any of those first three states. For example, Pendiente to Lista is refused,
    /// Lista to Cancelada is allowed, and Servida and Cancelada are final.
    /// </summary>
    public static bool TransicionPermitida(EstadoLineaComanda actual, EstadoLineaComanda siguiente) =>
        ((actual == EstadoLineaComanda.Pendiente && siguiente == EstadoLineaComanda.Preparando) ||
         (actual == EstadoLineaComanda.Preparando && siguiente == EstadoLineaComanda.Lista) ||
         (actual == EstadoLineaComanda.Lista && siguiente == EstadoLineaComanda.Entregada)) ||
        (siguiente == EstadoLineaComanda.Cancelada && actual is EstadoLineaComanda.Pendiente or EstadoLineaComanda.Preparando or EstadoLineaComanda.Lista);

    /// <summary>
    /// Loads the tab tracked for update and rejects a tab that is missing, belongs to another
    /// tenant, or is already closed.
    /// </summary>
    private async Task<CuentaRestaurante> Cuenta(Guid tenant, Guid id, CancellationToken ct)
    {
        var c = await db.Set<CuentaRestaurante>().SingleOrDefaultAsync(x => x.InquilinoId == tenant && x.Id == id, ct);
        if (c is null) throw new RestauranteException("Servicio no encontrado.", 404);
        if (c.CerradaUtc is not null) throw new RestauranteException("El servicio ya está cerrado.", 409);
        return c;
    }

    /// <summary>
    /// Operation ids are the primary keys of events. A match on tenant, user, entity, type and hash
    /// counts as a retry and returns true, so the caller skips its work; any difference means the
    /// id is being reused for another request and raises 409.
    /// </summary>
    private async Task<bool> Repetida(Guid tenant, string user, Guid id, Guid entidad, string tipo, string hash, CancellationToken ct)
    {
        var anterior = await db.Set<EventoRestaurante>().AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct);
        if (anterior is null) return false;
        if (anterior.InquilinoId != tenant || anterior.UsuarioId != user || anterior.EntidadId != entidad || anterior.Tipo != tipo || anterior.SolicitudHash != hash)
            throw new RestauranteException("El identificador de esta operación ya fue utilizado.", 409);
        return true;
    }

    /// <summary>
    /// Only adds the event to the context; nothing is written until Guardar saves it together with
    /// the entity changes in one SaveChangesAsync.
    /// </summary>
    private EventoRestaurante Evento(Guid tenant, string user, Guid id, Guid entidad, string tipo, string hash, object datos) =>
        db.Add(new EventoRestaurante
        {
            Id = id, InquilinoId = tenant, EntidadId = entidad, Tipo = tipo, UsuarioId = user,
            SolicitudHash = hash, DatosJson = JsonSerializer.Serialize(datos), CreadoUtc = DateTime.UtcNow
        }).Entity;

    /// <summary>
    /// When a save fails, it first checks whether the event is already stored, then maps the
    /// failure to a message and status code.
    /// </summary>
    private async Task Guardar(EventoRestaurante evento, CancellationToken ct)
    {
        try { await db.SaveChangesAsync(ct); return; }
        catch (DbUpdateException ex)
        {
            // Covers an identical request that committed while this one was running; in that case
            // the outcome already holds and nothing is raised.
            if (await Repetida(evento.InquilinoId, evento.UsuarioId, evento.Id, evento.EntidadId, evento.Tipo, evento.SolicitudHash, ct)) return;
            if (ex is DbUpdateConcurrencyException)
                throw new RestauranteException("Otro dispositivo modificó el servicio. Actualiza y vuelve a intentar.", 409);
            // SQL Server errors 2601 and 2627 are the unique index and unique constraint
            // violations.
            if (ex.InnerException is SqlException s && s.Errors.Cast<SqlError>().Any(e => e.Number is 2601 or 2627))
                throw new RestauranteException("El registro ya existe o la mesa fue abierta en otro dispositivo. Actualiza el tablero.", 409);
            // Any other failure leaves the outcome unknown, so the client should resend the same
            // operation id and let Repetida report whether it took effect.
            throw new RestauranteException("No se pudo confirmar el guardado. Reintenta la misma operación para comprobar su resultado.", 503);
        }
    }

    private static void ValidarId(Guid id) { if (id == Guid.Empty) throw new RestauranteException("Falta el identificador de la operación."); }
    /// <summary>
    /// Turns null into empty, trims, and enforces the maximum length; empty is accepted only when
    /// required is false.
    /// </summary>
    private static string Texto(string? value, int max, bool required = true)
    {
        value = (value ?? "").Trim();
        if ((required && value.Length == 0) || value.Length > max) throw new RestauranteException($"Completa el texto con un máximo de {max} caracteres.");
        return value;
    }
    /// <summary>
    /// Returns the SHA-256 of the object's JSON as uppercase hex, so any normalisation done before
    /// the call changes the result.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// Marks a value read back from the database as UTC without shifting its clock time, matching
    /// the DateTime.UtcNow it was written with.
    /// </summary>
    private static DateTime Utc(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc);
}
