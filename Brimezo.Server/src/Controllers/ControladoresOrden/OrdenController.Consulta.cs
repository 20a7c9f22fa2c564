/*
 * Serves read-only lookups of a single sales order for the signed-in user's company (Inquilino),
 * either by order id or by an invoice id. Each action first resolves the current Identity user
 * through _userManager, then reads that user's InquilinoId from context.Users, and answers 400
 * when either step yields nothing. The order is then loaded in one EF Core query with its
 * customer, address, contacts, payment method, payments, cart items with products and taxes, and
 * inventory transactions. The tenant filter is part of that query, so an order belonging to
 * another company comes back as 404, not as a forbidden response.
 */
using Brimezo.Server.Contexts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;


namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class OrdenController : Controller
    {
        /// <summary>
        /// Returns the order whose OrdenId matches the route id, with the full related graph, or
        /// 404 when it is not found under the caller's company.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<Orden>> Get(Guid id)
        {
            Orden orden;
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null) { return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo"); }
            // The projection yields a nullable id, so a user whose Inquilino navigation is empty
            // produces null here instead of throwing.
            var inquilinoId = await context.Users.Where(x => x.Id == user.Id).Select(x => (Guid?)x.Inquilino.InquilinoId).FirstOrDefaultAsync();
            if (!inquilinoId.HasValue) { return BadRequest("Este usuario no pertenece a ninguna Empresa"); }
            // ListaDePagos and Carrito are each included twice because a ThenInclude chain follows
            // only one path. The second Include starts a sibling branch: DetalledePagos next to
            // CuentasBancarias, and ListaImpuestos next to Producto.
            orden = await context.Ordenes
                                            .Include(x => x.Cliente)
                                            .Include(x => x.Direccion)
                                            .Include(x => x.Contacto)
                                            .Include(x => x.Comprador)
                                            .Include(x => x.MetododePago)
                                            .Include(x => x.ListaDePagos)
                                            .ThenInclude(x => x.Pago)
                                            .ThenInclude(x => x.CuentasBancarias)
                                            .Include(x => x.ListaDePagos)
                                            .ThenInclude(x => x.Pago)
                                            .ThenInclude(x => x.DetalledePagos)
                                            .Include(x => x.Carrito)
                                            .ThenInclude(x => x.Articulos)
                                            .ThenInclude(x => x.Producto)
                                            .Include(x => x.Carrito)
                                            .ThenInclude(x => x.Articulos)
                                            .ThenInclude(x => x.ListaImpuestos)
                                            .Include(x => x.ListaTransaccionesArticulos)
                                            .ThenInclude(x => x.TransaccionArticulos)
                                            .ThenInclude(x => x.DetalleDeTransaccionArticulos)
                                            .Where(x => x.OrdenId == id && x.InquilinoId == inquilinoId.Value)
                                            .FirstOrDefaultAsync();



            if (orden == null)
            {
                return NotFound();
            }
            // Include gives no ordering for the loaded collection, so the items are sorted in
            // memory by NumeroDeLinea before the order is returned.
            orden.Carrito.Articulos = orden.Carrito.Articulos.OrderBy(x => x.NumeroDeLinea).ToList();
            return orden;
        }

        /// <summary>
        /// Finds the order belonging to an invoice id, first through the FacturaOrden link table
        /// and otherwise through the order's own FacturaId column.
        /// </summary>
        [HttpGet("OrdenDesdeFolioFactura/{id}")]
        public async Task<ActionResult<Orden>> GetOrdenDesdeFolioFactura(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null) { return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo"); }
            var inquilinoId = await context.Users.Where(x => x.Id == user.Id).Select(x => (Guid?)x.Inquilino.InquilinoId).FirstOrDefaultAsync();
            if (!inquilinoId.HasValue) { return BadRequest("Este usuario no pertenece a ninguna Empresa"); }
            // This lookup is not filtered by company. The tenant restriction is applied later, by
            // the order query.
            var factura = await context.FacturaOrden.Where(x => x.FacturaId == id).FirstOrDefaultAsync();
            var ordenId = factura?.OrdenId;
            // This only builds the query with its includes. Nothing is sent to the database until
            // one of the FirstOrDefaultAsync calls below adds its predicate.
            var orden = context.Ordenes.Where(x => x.InquilinoId == inquilinoId.Value)
                                            .Include(x => x.Cliente)
                                            .Include(x => x.Direccion)
                                            .Include(x => x.Contacto)
                                            .Include(x => x.Comprador)
                                            .Include(x => x.MetododePago)
                                            .Include(x => x.ListaDePagos)
                                            .ThenInclude(x => x.Pago)
                                            .ThenInclude(x => x.CuentasBancarias)
                                            .Include(x => x.ListaDePagos)
                                            .ThenInclude(x => x.Pago)
                                            .ThenInclude(x => x.DetalledePagos)
                                            .Include(x => x.Carrito)
                                            .ThenInclude(x => x.Articulos)
                                            .ThenInclude(x => x.Producto)
                                            .Include(x => x.Carrito)
                                            .ThenInclude(x => x.Articulos)
                                            .ThenInclude(x => x.ListaImpuestos)
                                            .Include(x => x.ListaTransaccionesArticulos)
                                            .ThenInclude(x => x.TransaccionArticulos)
                                            .ThenInclude(x => x.DetalleDeTransaccionArticulos);

            Orden? respuesta;
            // A link row found in FacturaOrden takes priority. With no link row, or one whose
            // OrdenId is null, the search falls back to orders whose FacturaId equals the
            // requested id.
            if (ordenId.HasValue)
            {
                respuesta = await orden.FirstOrDefaultAsync(x => x.OrdenId == ordenId.Value);
            }
            else
            {
                respuesta = await orden.FirstOrDefaultAsync(x => x.FacturaId == id);
            }
            if (respuesta == null)
            {
                return NotFound();
            }
            // The returned object always carries the requested invoice id, including when the
            // order was reached through the link table and its stored FacturaId differs.
            respuesta.FacturaId = id;
            // Items here are ordered by ArticuloCarritoId, whereas Get orders them by
            // NumeroDeLinea.
            respuesta.Carrito.Articulos = respuesta.Carrito.Articulos.OrderBy(x => x.ArticuloCarritoId).ToList();
            return respuesta;
        }
    }
}
