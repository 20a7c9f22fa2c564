/*
 * Charges a restaurant service through one path. Cobrar checks the request's shape and hashes the
 * normalized request. Inside a retried serializable transaction it loads the service, validates
 * the lines, customer, account and payment form, and builds a Carrito, Orden and Pago using folios
 * from IFolioService. It then stores a CobroRestaurante and an EventoRestaurante under the same
 * operation id, saves, syncs the poliza and commits. Repetida uses that shared id and hash to
 * answer replays before the work and after a failed save, and Dto shapes both paths' responses.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Contabilidad;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Restaurante;
using Brimezo.Shared.Models.Sat;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Brimezo.Server.Services.Restaurante;
/// <summary>
/// Every method shares the one db context, so Cobrar clears its change tracker before each attempt
/// and again after a failed save.
/// </summary>
public class RestauranteCobroService(ApplicationDbContext db, IFolioService folios, IPolizaOrdenService polizas)
{
    /// <summary>
    /// Lists active MXN accounts (default first, then by name) and only the payment forms in
    /// Formas, labelled "clave · descripcion". The last DTO field is true for the cash-box bank or
    /// for clave "28". Cobrar applies the same account and Formas filters, so these lists match
    /// what it accepts.
    /// </summary>
    public async Task<OpcionesCobroRestauranteDTO> Opciones(Guid tenant, CancellationToken ct) { return new() { CuentasBancarias = await db.CuentasBancarias.AsNoTracking().Where(x => x.InquilinoId == tenant && x.Estado == Shared.Models.CuentasparaBancos.EstadoCuentaBancaria.Activa && x.Moneda!.NombreMoneda == "MXN").OrderByDescending(x => x.EsPredeterminada).ThenBy(x => x.Nombre).Select(x => new OpcionCobroDTO(x.CuentasBancariasId, x.Nombre, LocalRestaurantBootstrap.NombreCaja(x.Nombre), x.BancosId == LocalRestaurantBootstrap.CashBankId)).ToListAsync(ct), FormasdePago = await db.FormasdePago.AsNoTracking().Where(x => Formas.Contains(x.ClaveFormaPago)).OrderBy(x => x.ClaveFormaPago).Select(x => new OpcionCobroDTO(x.FormadePagoId, x.ClaveFormaPago + " · " + x.Descripcion, x.Descripcion, x.ClaveFormaPago == "28")).ToListAsync(ct) }; }
    /// <summary>
    /// Failures surface as RestauranteException, some with a status code: 404 for a missing
    /// service, 409 for stale or conflicting state, 503 for an unconfirmed save.
    /// </summary>
    public async Task<CobroRestauranteDTO> Cobrar(Guid tenant, string user, Guid cuentaId, CobrarRestauranteRequest r, CancellationToken ct)
    {
        // Any empty id is rejected before touching the database; cuentaId arrives apart from the
        // request body but is checked the same way.
        if (new[] { cuentaId, r.OperacionId, r.Version, r.ClienteId, r.CuentaDestinoId, r.FormaPagoId }.Contains(Guid.Empty)) throw new RestauranteException("Completa el cliente, la cuenta y la forma de pago.");
        // Trimming mutates the request before it is hashed, so null, "" and "  ABC " versus "ABC"
        // give the same fingerprint on a retry.
        r.Referencia = (r.Referencia ?? "").Trim();
        // Amounts must lie in (0, 999,999,999] for the total and [0, 999,999,999] for the amount
        // received, with at most two decimals: 150.505 fails because rounding changes it. A zero
        // received amount passes here but fails the coverage check later.
        if (r.Referencia.Length > 100 || r.TotalEsperado <= 0 || r.TotalEsperado > 999999999 || r.Recibido < 0 || r.Recibido > 999999999 || r.TotalEsperado != decimal.Round(r.TotalEsperado, 2) || r.Recibido != decimal.Round(r.Recibido, 2)) throw new RestauranteException("Revisa los importes (máximo dos decimales) y la referencia.");
        // The fingerprint covers the whole request, so reusing an OperacionId with a different
        // amount or reference is treated as a conflict, not a replay.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r))));
        try
        {
            // Serializable isolation keeps two concurrent charges of the same service from both
            // passing the version check. The execution strategy may rerun this lambda, which is
            // why it begins by clearing tracked state.
            return await TransaccionResiliente.EjecutarAsync(db, IsolationLevel.Serializable, async tx =>
            {
                db.ChangeTracker.Clear();
                // A replay with the same id and hash returns the stored result without creating a
                // second sale.
                var repetida = await Repetida(tenant, user, cuentaId, r.OperacionId, hash, ct); if (repetida is not null) return repetida;
                var cuenta = await db.Set<CuentaRestaurante>().Include(x => x.Mesa).Include(x => x.Comandas).ThenInclude(x => x.Lineas).SingleOrDefaultAsync(x => x.Id == cuentaId && x.InquilinoId == tenant, ct);
                if (cuenta is null) throw new RestauranteException("Servicio no encontrado.", 404);
                // Version is the token the client last saw; any mismatch means its view is stale.
                if (cuenta.CerradaUtc is not null || cuenta.Version != r.Version) throw new RestauranteException("El servicio cambió o ya está cerrado. Actualiza antes de cobrar.", 409);
                // Lines are ordered by command send time, then by line id; this order fixes the
                // item numbers assigned below. Cancelled lines are excluded from both the delivery
                // check and the total.
                var lineas = cuenta.Comandas.OrderBy(x => x.EnviadaUtc).SelectMany(x => x.Lineas.OrderBy(l => l.Id)).Where(x => x.Estado != EstadoLineaComanda.Cancelada).ToList();
                // Example: one delivered line plus one cancelled line passes, but a service whose
                // lines are all cancelled leaves zero lines and is rejected.
                if (lineas.Count == 0 || lineas.Any(x => x.Estado != EstadoLineaComanda.Entregada)) throw new RestauranteException("Entrega o cancela los platillos pendientes antes de cobrar.", 409);
                var total = lineas.Sum(RestaurantePrecios.Total);
                // The total is recomputed on the server and must equal the client's figure
                // exactly.
                if (total != r.TotalEsperado) throw new RestauranteException("El importe cambió. Actualiza y revisa el total antes de cobrar.", 409);
                var articulos = lineas.Select((x, i) => RestaurantePrecios.Articulo(x, i + 1)).ToList();
                var productIds = lineas.Select(x => x.ProductoId).Distinct().ToList();
                // Compares counts over distinct ids: with three distinct products, only two of
                // which are tenant-owned services, 2 != 3 and the charge is refused.
                if (await db.Productos.CountAsync(x => x.InquilinoId == tenant && x.Es_Servicio && productIds.Contains(x.ProductoId), ct) != productIds.Count) throw new RestauranteException("Revisa los productos del servicio; no se generarán ventas con productos ajenos o que requieren inventario.", 409);
                bool cliente = await db.Clientes.AnyAsync(x => x.ClienteId == r.ClienteId && x.InquilinoId == tenant && x.Activo && x.ClienteProveedor == Shared.Models.ClienteModel.ClienteProveedor.Cliente, ct); if (!cliente) throw new RestauranteException("El cliente no está activo en esta empresa.");
                var destino = await db.CuentasBancarias.Include(x => x.Moneda).SingleOrDefaultAsync(x => x.CuentasBancariasId == r.CuentaDestinoId && x.InquilinoId == tenant, ct);
                if (destino is null || destino.Estado != Shared.Models.CuentasparaBancos.EstadoCuentaBancaria.Activa || destino.Moneda?.NombreMoneda != "MXN") throw new RestauranteException("Selecciona una cuenta activa en MXN de esta empresa.");
                // The payment form is looked up globally but restricted to Formas.
                var forma = await db.FormasdePago.SingleOrDefaultAsync(x => x.FormadePagoId == r.FormaPagoId, ct); if (forma is null || !Formas.Contains(forma.ClaveFormaPago)) throw new RestauranteException("Forma de pago no admitida.");
                // The local cash-box account accepts only clave "01".
                if (destino.BancosId == LocalRestaurantBootstrap.CashBankId && forma.ClaveFormaPago != "01") throw new RestauranteException("La caja de efectivo local solo admite efectivo. Configura una cuenta bancaria real para otros pagos.");
                // Example: a total of 350 paid with 500 under "01" passes with 150 change; 400
                // under "04" fails, since only cash may exceed the total.
                if (r.Recibido < total || (forma.ClaveFormaPago != "01" && r.Recibido != total)) throw new RestauranteException("El pago debe cubrir el total. Solo efectivo admite cambio.");
                if (forma.ClaveFormaPago != "01" && r.Referencia.Length == 0) throw new RestauranteException("Escribe la referencia del pago ya recibido.");
                // When several PUE methods exist, the one with the lowest id is used.
                var metodo = await db.MetodosdePago.AsNoTracking().Where(x => x.ClaveMetodoPago == "PUE").OrderBy(x => x.MetododePagoId).FirstOrDefaultAsync(ct); if (metodo is null) throw new RestauranteException("Configura el método PUE en Brimezo antes de cobrar.");
                // Accounting configuration is verified before any folio is drawn.
                if (await polizas.ErrorDeConfiguracionAsync(tenant) is { } error) throw new RestauranteException(error);
                // The cart's own total must agree with the summed line totals, catching a mismatch
                // between RestaurantePrecios.Total and Articulo.
                var carrito = new Carrito { CarritoId = Guid.NewGuid(), Articulos = articulos, UltimoAcceso = DateTime.Now }; if (carrito.Total != total) throw new RestauranteException("El total de la venta no coincide con el servicio; revisa su desglose.", 409);
                var ahora = DateTime.Now;
                // The order is created already accepted and delivered. Its quote folio comes from
                // the FolioCotizaciones concept and its order folio from FolioOrdenes.
                var orden = new Orden { OrdenId = Guid.NewGuid(), InquilinoId = tenant, ClienteId = r.ClienteId, Carrito = carrito, MetododePagoId = metodo.MetododePagoId, CreadoPorId = user, FechaCreacion = ahora, FechaModificacion = ahora, FechaCotizacion = ahora, FechaOrden = ahora, FechaAutorizacion = ahora, FechaEntrega = ahora.Date, FechaEntregaReal = ahora, Aceptada = true, EstadoCumplimiento = EstadoCumplimientoOrden.Entregada, Comentario = $"Restaurante · {cuenta.Mesa.Nombre} · servicio {cuenta.Id}", FolioCotizacion = await Folio(tenant, Shared.Models.Configuraciones.TipoDeConcepto.FolioCotizaciones) };
                
                orden.FolioOrden = await Folio(tenant, Shared.Models.Configuraciones.TipoDeConcepto.FolioOrdenes);
                // Adding the payment also brings in the order and cart through DetalledePagos,
                // because EF Core adds untracked entities reachable from an added one. The cash
                // box stores a null bank, and other claves map to Otro.
                var pago = new Pago { 
                    PagoId = Guid.NewGuid(), ClienteId = r.ClienteId, FechaPago = ahora, FolioPago = await Folio(tenant, Shared.Models.Configuraciones.TipoDeConcepto.FolioPagos), 
                    CuentasBancariasId = destino.CuentasBancariasId, BancosId = destino.BancosId == LocalRestaurantBootstrap.CashBankId ? null : destino.BancosId, MonedaId = destino.MonedaId, 
                    FormadePagoId = forma.FormadePagoId, EfectoDelPago = EfectoDelPago.debe, ModalidaddePago = forma.ClaveFormaPago switch { "01" => ModalidaddePago.Efectivo, "03" => ModalidaddePago.Transferencia, "04" => ModalidaddePago.TarjetaCredito, _ => ModalidaddePago.Otro }, 
                    Comentarios = orden.Comentario + (r.Referencia.Length == 0 ? "" : " · Ref: " + r.Referencia), 
                    DetalledePagos = [new() { DetallePagoId = Guid.NewGuid(), Orden = orden, ImportePagado = total }] 
                };
                // Rejects folios that already exist for this tenant, such as after a counter was
                // reset, so no duplicate numbers are written.
                if (await db.Ordenes.AnyAsync(x => x.InquilinoId == tenant && (x.FolioOrden == orden.FolioOrden || x.FolioCotizacion == orden.FolioCotizacion), ct) || await db.Pagos.AnyAsync(x => x.Cliente.InquilinoId == tenant && x.FolioPago == pago.FolioPago, ct)) throw new RestauranteException("Los folios configurados ya fueron utilizados. Corrige los consecutivos en Brimezo antes de cobrar.", 409);
                // The record's Id is the OperacionId, the same as the event's, which is how
                // Repetida finds it; Cambio is zero for every non-cash form.
                var cobro = new CobroRestaurante { Id = r.OperacionId, InquilinoId = tenant, CuentaId = cuenta.Id, OrdenId = orden.OrdenId, PagoId = pago.PagoId, FolioOrden = orden.FolioOrden, FolioPago = pago.FolioPago, UsuarioId = user, FormaPago = forma.Descripcion, Referencia = r.Referencia, Total = total, Recibido = r.Recibido, Cambio = r.Recibido - total, CreadoUtc = DateTime.UtcNow };
                // Closing the service and rotating Version makes any other client's pending charge
                // fail the version check.
                cuenta.CerradaUtc = cobro.CreadoUtc; cuenta.Version = Guid.NewGuid(); db.Add(pago); db.Add(cobro); db.Add(new EventoRestaurante { Id = r.OperacionId, InquilinoId = tenant, EntidadId = cuentaId, UsuarioId = user, Tipo = "ServicioCobrado", SolicitudHash = hash, DatosJson = JsonSerializer.Serialize(Dto(cobro)), CreadoUtc = cobro.CreadoUtc });
                await db.SaveChangesAsync(ct);
                // The poliza sync runs inside the open transaction, after the save but before the
                // commit.
                await polizas.SincronizarPagoAsync(tenant, pago.PagoId, user);
                await tx.CommitAsync(ct);
                return Dto(cobro);
            });
        }
        catch (DbUpdateException ex)
        {
            // After a failed save, a concurrent request with the same id may already have
            // committed; looking it up lets this caller receive that result.
            db.ChangeTracker.Clear();
            var repetida = await Repetida(tenant, user, cuentaId, r.OperacionId, hash, ct);
            if (repetida is not null) return repetida;
            if (ex is DbUpdateConcurrencyException) throw new RestauranteException("Otro dispositivo cambió el servicio. Actualiza antes de cobrar.", 409);
            // 503 asks the client to retry with the same OperacionId, and Repetida will report the
            // outcome if the charge did succeed.
            throw new RestauranteException("No se confirmó el cobro. Reintenta la misma operación para comprobar el resultado.", 503);
        }
    }
    /// <summary>
    /// Any folio not greater than zero is refused with 400, stopping the charge before anything is
    /// saved.
    /// </summary>
    private async Task<int> Folio(Guid tenant, Shared.Models.Configuraciones.TipoDeConcepto tipo) { var f = await folios.SiguienteDesdeConceptoAsync(tenant, tipo); return f is > 0 and var n ? n : throw new RestauranteException($"Configura un folio válido para {tipo} en Brimezo.", 400); }
    /// <summary>
    /// Returns null for an unused id. If an event exists but its tenant, user, service, type or
    /// hash differ, it throws 409 so an id can't be reused for another request. Otherwise it loads
    /// the matching charge, and SingleAsync throws if that charge is missing.
    /// </summary>
    private async Task<CobroRestauranteDTO?> Repetida(Guid tenant, string user, Guid cuentaId, Guid id, string hash, CancellationToken ct)
    { var b = await db.Set<EventoRestaurante>().AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct); if (b is null) return null; if (b.InquilinoId != tenant || b.UsuarioId != user || b.EntidadId != cuentaId || b.Tipo != "ServicioCobrado" || b.SolicitudHash != hash) throw new RestauranteException("El identificador de esta operación ya fue utilizado.", 409); return Dto(await db.Set<CobroRestaurante>().AsNoTracking().SingleAsync(x => x.Id == id && x.InquilinoId == tenant && x.CuentaId == cuentaId, ct)); }
    /// <summary>
    /// SpecifyKind marks the stored time as UTC, so System.Text.Json writes it with a "Z" suffix.
    /// </summary>
    public static CobroRestauranteDTO Dto(CobroRestaurante x) { return new() { OrdenId = x.OrdenId, PagoId = x.PagoId, FolioOrden = x.FolioOrden, FolioPago = x.FolioPago, Total = x.Total, Recibido = x.Recibido, Cambio = x.Cambio, FormaPago = x.FormaPago, Referencia = x.Referencia, CreadoUtc = DateTime.SpecifyKind(x.CreadoUtc, DateTimeKind.Utc) }; }
    /// <summary>
    /// The only accepted payment-form claves, shared by Opciones and Cobrar.
    /// </summary>
    static readonly string[] Formas = ["01", "03", "04", "28"];
}
