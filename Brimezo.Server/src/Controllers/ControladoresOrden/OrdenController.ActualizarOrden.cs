/*
 * Updates an existing order or quotation from a PUT body, scoped to the signed-in user's tenant.
 * It reads the stored workflow states and dates and copies them over the incoming values, so this
 * endpoint cannot move fulfillment or purchase progress. Related objects are reduced to their
 * foreign keys, and cart rows are checked to belong to the order before they are saved. Any
 * contracts in the body mark the order conciliated. After the final save, the order is synced with
 * accounting.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using System.Text.Json;
namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class OrdenController : Controller
{
    [HttpPut]
    public async Task<ActionResult> Put(Orden orden)
    {

        var user = await _userManager.GetUserAsync(HttpContext.User);
        if (user == null)
        {
            string msg = "Sesión inválida, favor de iniciar sesión de nuevo";
            return BadRequest(msg);
        }

        var InquilinoUsuario = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
        if (InquilinoUsuario.Inquilino == null)
        {
            string msg = "Este usuario no pertenece a ninguna Empresa";
            return BadRequest(msg);
        }

        // The tenant comes from the session, not the body, so every lookup below only matches
        // orders of the caller's tenant.
        orden.InquilinoId = InquilinoUsuario.Inquilino.InquilinoId;

        // The anonymous projection with AsNoTracking leaves no tracked Orden behind, so the later
        // context.Update(orden) attaches the incoming instance for this key.
        var estadoActual = await context.Ordenes
            .AsNoTracking()
            .Where(x => x.OrdenId == orden.OrdenId && x.InquilinoId == orden.InquilinoId)
            .Select(x => new
            {
                x.Aceptada,
                x.EstadoCumplimiento,
                x.EstadoCompra,
                x.FechaEntrega,
                x.FechaEnvio,
                x.FechaEntregaReal,
                x.FechaConfirmacionProveedor,
                x.FechaRecepcionCompleta
            })
            .FirstOrDefaultAsync();

        if (estadoActual == null)
            return NotFound();

        // A quotation cannot become accepted here: a stored false with a body true gives 400,
        // while true to true passes.
        if (!estadoActual.Aceptada && orden.Aceptada)
            return BadRequest("Usa la acción Aceptar para convertir la cotización en orden.");

        // Stored states and dates replace whatever the body sent, and the child collections are
        // nulled so Update does not attach or write those graphs.
        orden.EstadoCumplimiento = estadoActual.EstadoCumplimiento;
        orden.EstadoCompra = estadoActual.EstadoCompra;
        orden.FechaEntrega = estadoActual.FechaEntrega;
        orden.FechaEnvio = estadoActual.FechaEnvio;
        orden.FechaEntregaReal = estadoActual.FechaEntregaReal;
        orden.FechaConfirmacionProveedor = estadoActual.FechaConfirmacionProveedor;
        orden.FechaRecepcionCompleta = estadoActual.FechaRecepcionCompleta;
        orden.ReservasInventario = null;
        orden.Envios = null;
        orden.Eventos = null;
        orden.EventosCompra = null;

        // Falls back to the stored creator when the body leaves it empty.
        if (string.IsNullOrEmpty(orden.CreadoPorId))
        {
         
                orden.CreadoPorId = await context.Ordenes
                    .AsNoTracking()
                    .Where(x => x.OrdenId == orden.OrdenId)
                    .Select(x => x.CreadoPorId)
                    .FirstOrDefaultAsync();
            
        }

        string? errorConfiguracion = await polizas.ErrorDeConfiguracionAsync(orden.InquilinoId);
        if (errorConfiguracion != null)
            return BadRequest(errorConfiguracion);

        // Each update takes the next folio from the tenant's order concept; when none is
        // configured, the request stops before any write.
        int? folio = await folios.SiguienteDesdeConceptoAsync(orden.InquilinoId, TipoDeConcepto.FolioOrdenes);
        if (folio == null)
            return BadRequest("No está configurado el folio de órdenes (Conceptos)");

        orden.FolioOrden = (int)folio;
        // Keeping only the key stops Update from attaching or modifying the client row itself.
        orden.ClienteId = orden.Cliente.ClienteId;
        orden.Cliente = null;

        string? erroroportunidad = await ValidarOportunidadAsync(orden);
        if (erroroportunidad != null)
            return BadRequest(erroroportunidad);

        if (orden.Direccion != null)
        {
            orden.DireccionId = orden.Direccion.DireccionId;
            orden.Direccion = null;
        }

        if (orden.Contacto != null)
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

        // Once the order is accepted, the cart leaves the graph and its lines stay as stored;
        // quotations still save cart edits.
        if (estadoActual.Aceptada)
        {
            orden.Carrito = null;
        }
        else
        {
            var carrito = orden.Carrito;
            // IsKeySet is true when the cart carries an Id, and only then must it match this
            // order's cart; a cart without a key skips the check.
            if (context.Entry(carrito).IsKeySet)
            {
                bool carritoDeLaOrden = await context.Ordenes
                    .AsNoTracking()
                    .AnyAsync(x => x.OrdenId == orden.OrdenId && x.InquilinoId == orden.InquilinoId && x.Carrito == carrito);
                if (!carritoDeLaOrden)
                    return BadRequest("El carrito no pertenece a esta orden.");
            }

            foreach (ArticuloCarrito item in orden.Carrito.Articulos)
            {
                // Each keyed article needs its own query proving it sits in this order's cart.
                if (context.Entry(item).IsKeySet)
                {
                    bool articuloDeLaOrden = await context.Ordenes
                        .AsNoTracking()
                        .AnyAsync(x => x.OrdenId == orden.OrdenId && x.InquilinoId == orden.InquilinoId && x.Carrito.Articulos.Any(a => a == item));
                    if (!articuloDeLaOrden)
                        return BadRequest("Uno de los artículos no pertenece a esta orden.");
                }

                item.ProductoId = item.Producto.ProductoId;
                item.Producto = null;
                // Each article is saved at once, so if a later article fails its check, the
                // earlier ones are already persisted.
                context.ArticuloCarritos.Update(item);
                context.SaveChanges();
            }
        }

        if (orden.Contratos != null && orden.Contratos.Count > 0)
        {
            // The flag is set before the loop, and the loop refuses when any ContratoOrden row
            // already exists for that ContratoId.
            orden.Conciliada=true;
            foreach (ContratoOrden item in orden.Contratos)
            {
                var yaConciliado = context.ContratoOrden.Any(x => x.ContratoId == item.Contrato.ContratoId);
                if (yaConciliado)
                {
                    string msg = $"El contrato: {item.Contrato.Nombre} ya fue conciliado con esta orden";
                    return BadRequest(msg);
                }
            }
        }

        context.Update(orden);
        await context.SaveChangesAsync();
        // Accounting sync runs after the order is saved and is not part of a transaction.
        await SincronizarOrdenContabilidad(orden.InquilinoId, orden.OrdenId);
        return NoContent();
    }
}
