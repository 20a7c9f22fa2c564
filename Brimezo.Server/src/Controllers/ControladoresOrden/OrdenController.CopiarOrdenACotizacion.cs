/*
 * Saves a submitted order as a new quotation. The tenant comes from the signed-in user's database
 * record, and a new quotation folio is drawn for that tenant. Each navigation object is swapped
 * for its foreign key. Acceptance, billing and fulfillment state is reset. The cart items are
 * copied into a fresh cart with new ids, and the order is inserted under a new OrdenId, which is
 * returned. ObtenerProductoId picks each copied item's product key.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Brimezo.Server.Contexts;
using Brimezo.Shared;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using System.Linq;
using System.Linq.Expressions;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class OrdenController : Controller
    {

		[Route("CopiarOrdenACotizacion")]
		[HttpPost()]
        public async Task<ActionResult<string>> PostCopiarOrdenACotizacion([FromBody] Orden orden)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if(user == null)
            {
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");
            }
            // The tenant is read from the stored user rather than the request body, so any
            // InquilinoId the client sent is overwritten below.
            ApplicationUser? userContodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (userContodo.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }
            orden.InquilinoId = userContodo.Inquilino.InquilinoId;

            orden.CreadoPorId = user.Id;
            //secuencias de ordenes
            int? sec1 = await folios.SiguienteDesdeConceptoAsync(orden.InquilinoId, TipoDeConcepto.FolioCotizaciones);
            if (sec1 == null)
            {
                return BadRequest("No está configurado el folio de cotizaciones (Conceptos)");
            }

            orden.FolioCotizacion = sec1.Value;
            // Navigations are replaced by their ids and nulled so that context.Add below does not
            // insert the referenced client, contact or payment method as new rows. Cliente and
            // MetododePago are dereferenced without a null check, so the body must carry both.
            orden.ClienteId = orden.Cliente.ClienteId;
            orden.Cliente = null;
            if(orden.Direccion != null)
            {
                orden.DireccionId = orden.Direccion.DireccionId;
                orden.Direccion = null;
            }
            if(orden.Contacto != null)
            {
                orden.ContactoId = orden.Contacto.ContactoId;
                orden.Contacto = null;
            }
            if (orden.Comprador != null)
            {
                orden.CompradorId = orden.Comprador.ContactoId;
                orden.Comprador = null;
            }
            orden.MetododePagoId = orden.MetododePago.MetododePagoId;
            orden.MetododePago = null;
            // The copy starts as an unaccepted quotation with no order folio, payments, invoice,
            // shipments, reservations or events carried over from the source.
            orden.Aceptada = false;
            orden.FolioOrden = 0;
            orden.FechaOrden = null;
            orden.FechaAutorizacion = null;
            orden.FechaCotizacion = DateTime.Now;
            orden.ListaDePagos = null;
            orden.FacturaId = null;
            orden.FacturaFolio = null;
            orden.Cancelada = false;
            orden.EstadoCumplimiento = EstadoCumplimientoOrden.NoIniciada;
            orden.EstadoCompra = EstadoCompraOrden.NoIniciada;
            orden.FechaEntrega = null;
            orden.FechaEnvio = null;
            orden.FechaEntregaReal = null;
            orden.FechaConfirmacionProveedor = null;
            orden.FechaRecepcionCompleta = null;
            orden.RowVersion = null;
            orden.ReservasInventario = new List<ReservaInventarioOrden>();
            orden.Envios = new List<EnvioOrden>();
            orden.Eventos = new List<EventoOrden>();
            orden.EventosCompra = new List<EventoCompraOrden>();
            // A new cart key keeps the source order's cart and items untouched.
            Carrito nuevoCarrito = new()
            {
                CarritoId = Guid.NewGuid(),
                Articulos = new List<ArticuloCarrito>(),
                TiempoDeVidaEnSegundos = 100,
                UltimoAcceso = DateTime.Now,
            };
            List<ArticuloCarrito> articulocarritosnuevos = new List<ArticuloCarrito>();
            // Every item gets a new ArticuloCarritoId. Only the price, quantity and product fields
            // are carried over.
            foreach (var item in orden.Carrito.Articulos)
            {
                var entidadArticulo = new ArticuloCarrito()
                {
                    ArticuloCarritoId = Guid.NewGuid(),
                    ProductoId = ObtenerProductoId(item),
                    Producto = item.Producto,
                    Cantidad = item.Cantidad,
                    PrecioSinImpuestos = item.PrecioSinImpuestos,
                    PrecioConImpuestos = item.PrecioConImpuestos,
                    VerPrecioConImpuestos = item.VerPrecioConImpuestos,
                    Carrito = nuevoCarrito,
                };
                articulocarritosnuevos.Add(entidadArticulo);
            }
            foreach (var item in articulocarritosnuevos)
            {
                item.ProductoId = (Guid)item.ProductoId;
                // Producto is cleared before Add so the product is not inserted again. The first
                // save also inserts nuevoCarrito through the item's Carrito link. With an empty
                // cart, nothing is saved here and the cart is inserted with the order instead.
                item.Producto = null;
                context.ArticuloCarritos.Add(item);
                context.SaveChanges();
            }
            orden.Carrito = nuevoCarrito;
            // A fresh key prevents the insert from colliding with the source order's row.
            orden.OrdenId = Guid.NewGuid();
            context.Add(orden);
            await context.SaveChangesAsync();
            return orden.OrdenId.ToString();
        }

        /// <summary>
        /// Prefers the item's own ProductoId and falls back to its Producto object. For example,
        /// ProductoId Empty with a Producto whose id is X yields X, and Empty with no Producto
        /// yields Empty.
        /// </summary>
        internal static Guid ObtenerProductoId(ArticuloCarrito articulo)
        {
            if (articulo.ProductoId != Guid.Empty)
            {
                return articulo.ProductoId;
            }
            return articulo.Producto?.ProductoId ?? Guid.Empty;
        }
    }
}
