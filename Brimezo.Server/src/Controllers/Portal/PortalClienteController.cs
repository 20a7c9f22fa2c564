/*
 * Serves the customer portal's read-only endpoints: dashboard summary, order list, one order's
 * detail and account statement. Every action first calls ResolverIdentidadAsync, which reloads the
 * signed-in user with tenant and customer from the database and returns null when the account,
 * role or tenant match fails. A null identity always ends in 403 before any data query runs.
 * Outstanding amounts are never computed here; each action asks PagosController for the customer's
 * pending documents and sums them, per order or overall. The paid figure is derived as order total
 * minus that pending sum.
 */
using System.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Brimezo.Server.Contexts;
using Brimezo.Server.Controllers.ControladoresOrden;
using Brimezo.Shared.DTOs;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.ClienteModel;

namespace Brimezo.Server.Controllers.Portal
{
    /// <summary>
    /// API del usuario autenticado con rol "cliente" (Portal de Cliente).
    ///
    /// Todas las rutas estan marcadas con [Authorize] a nivel de clase, por lo tanto
    /// cualquier llamada sin un JWT valido deberia devolver 401 antes de entrar aqui.
    ///
    /// ATENCION: ResolverIdentidadAsync() se conserva como una segunda linea de defensa:
    /// NUNCA confia en el id que el cliente mande en la URL ni en un body. Siempre toma el
    /// inquilino y el cliente desde BD, usando el usuario autenticado, y exige que el rol
    /// "cliente" siga vigente al momento de llamar (asi revocar el rol invalida el acceso al
    /// instante, aun con un token aun tecnicamente valido).
    /// Usa AsNoTracking en las consultas de lectura.
    /// </summary>
    [ApiController]
    [Route("api/portal")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "cliente")]
    public class PortalClienteController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ILogger<PortalClienteController> logger;
        /// <summary>
        /// Created directly rather than injected; it is handed to every PagosController helper call
        /// alongside the EF context.
        /// </summary>
        private readonly MongoDbContext db = new MongoDbContext();

        public PortalClienteController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            ILogger<PortalClienteController> logger)
        {
            this.context = context;
            _userManager = userManager;
            this.logger = logger;
        }

        /// <summary>
        /// Normaliza el acceso del usuario autenticado: el inquilino y el cliente se resuelven
        /// de forma segura desde BD.
        /// Requiere que ademas exista el Cliente, el rol cliente y que el Cliente pertenezca al
        /// mismo inquilino del usuario (nunca confia en un Id recibido del cliente).
        /// </summary>
        private async Task<IdentidadPortal?> ResolverIdentidadAsync()
        {
            // GetUserAsync resolves the user from the principal's id claim and yields null if no
            // matching user exists, so a token for a deleted user stops here.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return null;

            // Reloaded through the context so Inquilino and Cliente can be included; the entity
            // from UserManager is used only for its Id.
            var usuario = await context.Users
                .AsNoTracking()
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .Include(x => x.Cliente)
                .FirstOrDefaultAsync();

            // A user without a linked tenant or customer cannot use the portal, even when the role
            // check would pass.
            if (usuario?.Inquilino == null || usuario.Cliente == null)
                return null;

            // Revalida al instante que la cuenta siga activa y que el rol "cliente" siga vigente.
            if (!usuario.EsActivo || !await _userManager.IsInRoleAsync(usuario, "cliente"))
                return null;

            // Guards against a user linked to a customer from another tenant; every query below
            // filters by both ids, so a mismatch would otherwise give a tenant-customer pair that
            // matches no data.
            if (usuario.Cliente.InquilinoId != usuario.Inquilino.InquilinoId)
                return null;

            // Only ids and display names come out; later actions take their scope solely from this
            // object.
            return new IdentidadPortal
            {
                UserId = usuario.Id,
                InquilinoId = usuario.Inquilino.InquilinoId,
                ClienteId = usuario.Cliente.ClienteId,
                ClienteNombre = usuario.Cliente.Nombre,
                Empresa = usuario.Inquilino.TituloEmpresa
            };
        }

        /// <summary>
        /// Resumen para el dashboard: datos del usuario, conteo de sus ordenes y saldo pendiente.
        /// </summary>
        [HttpGet("resumen")]
        public async Task<ActionResult<PortalResumenDTO>> GetResumen()
        {
            // Forbid yields 403 rather than 401, because the token already passed authentication.
            var identidad = await ResolverIdentidadAsync();
            if (identidad == null)
                return Forbid();

            // The pending list covers all of the customer's documents, so its sum is the whole
            // outstanding balance.
            var pendientes = await PagosController.ObtenerDocumentosPendientesInternoAsync(
                context,
                db,
                identidad.InquilinoId,
                identidad.ClienteId);

            // This count excludes cancelled orders, while GetMisOrdenes lists them, so
            // TotalOrdenes can be lower than the number of rows the order list shows.
            var totalOrdenes = await context.Ordenes
                .AsNoTracking()
                .CountAsync(x => x.InquilinoId == identidad.InquilinoId
                              && x.ClienteId == identidad.ClienteId
                              && x.Aceptada
                              && !x.EsBorrador
                              && !x.Cancelada);

            return new PortalResumenDTO
            {
                ClienteNombre = identidad.ClienteNombre,
                Empresa = identidad.Empresa,
                TotalOrdenes = totalOrdenes,
                SaldoPendiente = pendientes.Sum(x => x.Pendiente)
            };
        }

        /// <summary>
        /// Resumen por orden (folio, fecha, total, pagado, pendiente, estado, factura) de las
        /// ordenes aceptadas del cliente. El calculo de "pendiente" usa los documentos pendientes
        /// que entrega PagosController.
        /// </summary>
        [HttpGet("mis-ordenes")]
        public async Task<ActionResult<List<PortalOrdenResumenDTO>>> GetMisOrdenes()
        {
            var identidad = await ResolverIdentidadAsync();
            if (identidad == null)
                return Forbid();

            // Carrito, Articulos and ListaDePagos are loaded, though MapearResumen reads only
            // order fields and the pending map.
            var ordenes = await context.Ordenes
                .AsNoTracking()
                .Include(x => x.Carrito)
                .ThenInclude(x => x!.Articulos)
                .Include(x => x.ListaDePagos)
                .Where(x => x.InquilinoId == identidad.InquilinoId
                         && x.ClienteId == identidad.ClienteId
                         && x.Aceptada
                         && !x.EsBorrador)
                .ToListAsync();

            var pendientes = await PagosController.ObtenerDocumentosPendientesInternoAsync(
                context,
                db,
                identidad.InquilinoId,
                identidad.ClienteId);

            // Several pending documents can point to one order; grouping adds them up. For
            // example, documents of 300 and 200 on one order give 500 for that OrdenId.
            var pendientesPorOrden = pendientes
                .GroupBy(x => x.OrdenId)
                .ToDictionary(x => x.Key, x => x.Sum(d => d.Pendiente));

            // Null dates sort as DateTime.MinValue, so they go last in descending order; orders
            // with the same date are ordered by folio, highest first.
            return ordenes
                .Select(orden => MapearResumen(orden, pendientesPorOrden))
                .OrderByDescending(x => x.Fecha ?? DateTime.MinValue)
                .ThenByDescending(x => x.Folio)
                .ToList();
        }

        /// <summary>
        /// Detalle completo de una orden del cliente (encabezado, productos, pagos y saldo restante).
        /// 404 si la orden no existe o no pertenece al cliente autenticado (no se distingue a proposito,
        /// para no exponer ordenes de otros clientes).
        /// </summary>
        [HttpGet("mis-ordenes/{id:guid}")]
        public async Task<ActionResult<PortalOrdenDetalleDTO>> GetMiOrden(Guid id)
        {
            var identidad = await ResolverIdentidadAsync();
            if (identidad == null)
                return Forbid();

            // Id, tenant, customer and acceptance are checked in one query, so another customer's
            // order and a missing one both return null.
            var orden = await context.Ordenes
                .AsNoTracking()
                .Include(x => x.Carrito)
                .ThenInclude(x => x!.Articulos)
                .Include(x => x.ListaDePagos)
                .FirstOrDefaultAsync(x => x.OrdenId == id
                                       && x.InquilinoId == identidad.InquilinoId
                                       && x.ClienteId == identidad.ClienteId
                                       && x.Aceptada
                                       && !x.EsBorrador);

            if (orden == null)
            {
                // Logged at information level with the customer and requested id, so repeated
                // probing for foreign orders can be traced.
                logger.LogInformation(
                    "Portal: el cliente {ClienteId} solicito la orden {OrdenId} que no le pertenece o no existe",
                    identidad.ClienteId,
                    id);
                return NotFound();
            }

            // The full pending list is fetched and then filtered to this order in memory.
            var pendientes = await PagosController.ObtenerDocumentosPendientesInternoAsync(
                context,
                db,
                identidad.InquilinoId,
                identidad.ClienteId);

            // With no pending documents for the order the sum is 0, and the order shows as fully
            // paid.
            var pendiente = pendientes
                .Where(x => x.OrdenId == orden.OrdenId)
                .Sum(x => x.Pendiente);

            // Total is converted to decimal so the subtraction for Pagado stays in decimal. For
            // example, total 1000 with 500 pending gives Pagado 500.
            var total = Convert.ToDecimal(orden.Total);
            // An order with no cart or no articles yields an empty line list instead of failing.
            var articulos = orden.Carrito?.Articulos?.ToList() ?? new List<ArticuloCarrito>();
            // Names are fetched in a single query for all lines rather than once per line.
            var nombresProducto = await ObtenerNombresProductoAsync(articulos);

            return new PortalOrdenDetalleDTO
            {
                OrdenId = orden.OrdenId,
                Folio = orden.FolioOrden,
                Fecha = orden.FechaOrden ?? orden.FechaCotizacion ?? orden.FechaCreacion,
                FechaEnvio = orden.FechaEnvio,
                FechaEntregaReal = orden.FechaEntregaReal,
                Estado = orden.Estado.ToString(),
                FacturaFolio = orden.FacturaFolio,
                Comentario = orden.Comentario,
                Subtotal = orden.Carrito?.Subtotal ?? 0m,
                Impuestos = orden.Carrito?.Impuestos ?? 0m,
                CostodeEnvio = orden.CostodeEnvio,
                Total = total,
                Pagado = total - pendiente,
                Pendiente = pendiente,
                Articulos = articulos
                    .OrderBy(x => x.NumeroDeLinea)
                    .Select(articulo => new PortalOrdenLineaDTO
                    {
                        NumeroDeLinea = articulo.NumeroDeLinea,
                        Descripcion = nombresProducto.TryGetValue(articulo.ProductoId, out var nombre)
                            ? nombre
                            : "Producto",
                        Especificacion = articulo.Especificacion,
                        Cantidad = articulo.Cantidad,
                        PrecioUnitario = articulo.PrecioUnitario,
                        Importe = articulo.PrecioUnitario * articulo.Cantidad
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Estado de cuenta del cliente autenticado, construido por PagosController para el
        /// usuario, inquilino y cliente resueltos desde BD.
        /// </summary>
        [HttpGet("mi-estado-cuenta")]
        public async Task<ActionResult<ReporteAdeudoClienteDTO>> GetMiEstadoDeCuenta([FromQuery] int? dias = null)
        {
            // dias is optional and is passed through unchanged; null leaves the period choice to
            // the report builder.
            var identidad = await ResolverIdentidadAsync();
            if (identidad == null)
                return Forbid();

            // Scope comes only from the resolved identity; no id from the request reaches the
            // report builder.
            var reporte = await PagosController.ConstruirReporteAdeudoInternoAsync(
                context,
                db,
                identidad.UserId,
                identidad.InquilinoId,
                identidad.ClienteId,
                false,
                dias);

            // The cast gives both sides of ?? the type ActionResult<ReporteAdeudoClienteDTO>; a
            // null report becomes 404.
            return reporte ?? (ActionResult<ReporteAdeudoClienteDTO>)NotFound();
        }

        /// <summary>
        /// Maps each distinct product id in the lines to its product name, for use as line
        /// descriptions.
        /// </summary>
        private async Task<Dictionary<Guid, string>> ObtenerNombresProductoAsync(List<ArticuloCarrito> articulos)
        {
            // Distinct keeps the IN list short when several lines share a product.
            var productoIds = articulos.Select(x => x.ProductoId).Distinct().ToList();
            // Returns early so no database round trip is made for an order without lines.
            if (!productoIds.Any())
                return new Dictionary<Guid, string>();

            return await context.Productos
                .AsNoTracking()
                .Where(x => productoIds.Contains(x.ProductoId))
                .Select(x => new { x.ProductoId, x.Nombre })
                .ToDictionaryAsync(x => x.ProductoId, x => x.Nombre);
        }

        /// <summary>
        /// Builds one list row; pendientesPorOrden must already be summed per order, as
        /// GetMisOrdenes does.
        /// </summary>
        private static PortalOrdenResumenDTO MapearResumen(Orden orden, Dictionary<Guid, decimal> pendientesPorOrden)
        {
            var total = Convert.ToDecimal(orden.Total);
            // When the order has no entry, TryGetValue leaves pendiente at 0, so Pagado equals
            // Total.
            pendientesPorOrden.TryGetValue(orden.OrdenId, out var pendiente);

            return new PortalOrdenResumenDTO
            {
                OrdenId = orden.OrdenId,
                Folio = orden.FolioOrden,
                Fecha = orden.FechaOrden ?? orden.FechaCotizacion ?? orden.FechaCreacion,
                Estado = orden.Estado.ToString(),
                FacturaFolio = orden.FacturaFolio,
                Total = total,
                Pagado = total - pendiente,
                Pendiente = pendiente
            };
        }

        /// <summary>
        /// Holds the values that ResolverIdentidadAsync read from the database and that the actions
        /// use as their only source of scope. The null-forgiving initializers rely on that method
        /// always setting every string.
        /// </summary>
        private sealed class IdentidadPortal
        {
            public string UserId { get; set; } = null!;
            public Guid InquilinoId { get; set; }
            public Guid ClienteId { get; set; }
            public string ClienteNombre { get; set; } = null!;
            public string Empresa { get; set; } = null!;
        }
    }
}
