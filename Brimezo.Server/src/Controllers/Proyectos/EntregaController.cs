/*
 * An admin-only HTTP API for delivery records in the caller's tenant. It creates a delivery with
 * its related entities reduced to foreign keys, reads and deletes deliveries, posts a delivery's
 * cart material out of inventory once, and checks tools out and back in against a delivery. Every
 * action first resolves the caller's tenant through InquilinoActualAsync, then filters its
 * delivery and tool queries by it or stamps it on new rows. Posting material hands a
 * TransaccionArticulos to IInventarioService and then sets MaterialAplicado, which blocks both a
 * second posting and deletion.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Server.Controllers.Proyectos
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class EntregaController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IInventarioService inventario;

        public EntregaController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IInventarioService inventario)
        {
            this.context = context;
            _userManager = userManager;
            this.inventario = inventario;
        }

        /// <summary>
        /// Looks the user up through UserManager, then reloads it from the context with Inquilino
        /// included; a missing user or a user without a tenant ends in an exception rather than a
        /// result.
        /// </summary>
        private async Task<Guid> InquilinoActualAsync()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var userWithInquilino = await context.Users
                                            .Include(x => x.Inquilino)
                                            .FirstOrDefaultAsync(x => x.Id == user!.Id);
            return userWithInquilino!.Inquilino!.InquilinoId;
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Entrega entrega)
        {
            var inquilinoId = await InquilinoActualAsync();

            // Any InquilinoId sent by the client is overwritten, so a delivery can only be created
            // in the caller's own tenant.
            entrega.InquilinoId = inquilinoId;

            // A client-chosen id is kept; only an empty one is replaced.
            if (entrega.EntregaId == Guid.Empty)
            {
                entrega.EntregaId = Guid.NewGuid();
            }

            // New deliveries always start unapplied, so AplicarSalida can post their material once
            // and the client cannot skip that step.
            entrega.MaterialAplicado = false;

            // Solo guardamos los IDs en la visita; la entidad principal ya existe y no debe crearse de nuevo.
            if (entrega.Empleado != null)
            {
                entrega.EmpleadoId = entrega.Empleado.EmpleadoId;
                entrega.Empleado = null;
            }
            if (entrega.Cliente != null)
            {
                entrega.ClienteId = entrega.Cliente.ClienteId;
                entrega.Cliente = null;
            }
            if (entrega.Direccion != null)
            {
                entrega.DireccionId = entrega.Direccion.DireccionId;
                entrega.Direccion = null;
            }
            // These two are dropped without copying a key, so the delivery keeps only whatever
            // scalar key the client already sent for them.
            entrega.Actividad = null;
            entrega.Proyecto = null;

            if (entrega.Carrito != null)
            {
                // Unlike the references above, the cart is inserted together with the delivery, so
                // it gets its own id when empty and CarritoId is copied to keep the foreign key
                // consistent.
                if (entrega.Carrito.CarritoId == Guid.Empty)
                {
                    entrega.Carrito.CarritoId = Guid.NewGuid();
                }
                entrega.CarritoId = entrega.Carrito.CarritoId;
                // Forzamos que no se cree un Producto/relación nuevos al guardar cada ArticuloCarrito.
                if (entrega.Carrito.Articulos != null)
                {
                    foreach (var art in entrega.Carrito.Articulos)
                    {
                        art.Producto = null;
                        art.Carrito = null;
                    }
                }
            }

            // Add marks the delivery and everything still reachable from it, namely the cart and
            // its articles, as new rows; clearing the navigations above keeps existing employees,
            // clients, addresses and products out of that insert.
            context.Entregas.Add(entrega);
            await context.SaveChangesAsync();
            return entrega.EntregaId;
        }

        [HttpGet("PorProyecto/{proyectoId}")]
        public async Task<ActionResult<List<Entrega>>> GetPorProyecto(Guid proyectoId)
        {
            var inquilinoId = await InquilinoActualAsync();
            // Newest first by FechaInicio; only employee and address are loaded, so list items
            // carry no cart.
            return await context.Entregas
                .Where(x => x.ProyectoId == proyectoId && x.InquilinoId == inquilinoId)
                .Include(x => x.Empleado)
                .Include(x => x.Direccion)
                .OrderByDescending(x => x.FechaInicio)
                .ToListAsync();
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Entrega>> Get(Guid id)
        {
            var inquilinoId = await InquilinoActualAsync();
            // A delivery from another tenant is filtered out here and answers 404 just like an
            // unknown id.
            var entrega = await context.Entregas
                .Where(x => x.EntregaId == id && x.InquilinoId == inquilinoId)
                .Include(x => x.Empleado)
                .Include(x => x.Direccion)
                .Include(x => x.Cliente)
                .Include(x => x.Proyecto)
                .Include(x => x.Carrito).ThenInclude(c => c!.Articulos).ThenInclude(a => a.Producto)
                .FirstOrDefaultAsync();
            if (entrega == null)
            {
                return NotFound();
            }

            return entrega;
        }

        [HttpGet("{id}/herramientas")]
        public async Task<ActionResult<List<HerramientaVisitaDTO>>> GetHerramientas(Guid id)
        {
            var inquilinoId = await InquilinoActualAsync();
            // The inner join drops movements whose tool row no longer matches; movements not yet
            // returned are listed too, in checkout order.
            return await context.HerramientaMovimientos
                .Where(m => m.EntregaId == id && m.InquilinoId == inquilinoId)
                .Join(context.Herramientas, m => m.HerramientaId, h => h.HerramientaId,
                    (m, h) => new { m, h })
                .OrderBy(x => x.m.FechaSalida)
                .Select(x => new HerramientaVisitaDTO
                {
                    HerramientaId = x.h.HerramientaId,
                    Nombre = x.h.Nombre,
                    CodigoActivo = x.h.CodigoActivo,
                    FechaSalida = x.m.FechaSalida,
                    FechaRetorno = x.m.FechaRetorno,
                    Condicion = x.m.CondicionRetorno
                })
                .ToListAsync();
        }

        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var inquilinoId = await InquilinoActualAsync();
            var entrega = await context.Entregas
                .FirstOrDefaultAsync(x => x.EntregaId == id && x.InquilinoId == inquilinoId);
            if (entrega == null) return NotFound();
            // Once material has been posted to inventory the delivery must stay, so deletion is
            // refused.
            if (entrega.MaterialAplicado)
            {
                return BadRequest("No se puede borrar una visita con material ya aplicado al inventario.");
            }
            context.Entregas.Remove(entrega);
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPost("{id}/aplicar-salida")]
        public async Task<ActionResult> AplicarSalida(Guid id, AplicarSalidaDTO dto)
        {
            var inquilinoId = await InquilinoActualAsync();
            // The user id is passed to the inventory service along with the tenant.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var entrega = await context.Entregas
                .Include(e => e.Carrito).ThenInclude(c => c!.Articulos)
                .FirstOrDefaultAsync(e => e.EntregaId == id && e.InquilinoId == inquilinoId);
            if (entrega == null) return NotFound();
            if (entrega.MaterialAplicado)
            {
                return BadRequest("El material de esta visita ya fue aplicado al inventario.");
            }
            // A missing cart and an empty article list are both rejected.
            if (entrega.Carrito?.Articulos == null || !entrega.Carrito.Articulos.Any())
            {
                return BadRequest("La visita no tiene material para aplicar.");
            }

            // Se excluyen los "productos" que son servicios: no son inventario y no deben generar costo.
            var productoIds = entrega.Carrito.Articulos.Select(a => a.ProductoId).Distinct().ToList();
            var productos = await context.Productos
                .Where(p => productoIds.Contains(p.ProductoId))
                .ToDictionaryAsync(p => p.ProductoId);

            var detalles = new List<DetalleDeTransaccionArticulos>();
            foreach (var art in entrega.Carrito.Articulos)
            {
                // A product id absent from the dictionary leaves producto null, so the line is
                // still posted with cost 0. Example: three articles where one is a service and one
                // has no product row give two detail lines, the unknown one costing 0.
                productos.TryGetValue(art.ProductoId, out var producto);
                if (producto != null && producto.Es_Servicio) continue;
                detalles.Add(new DetalleDeTransaccionArticulos
                {
                    ProductoId = art.ProductoId,
                    Cantidad = (decimal)art.Cantidad,
                    CostoUnitario = producto?.Costo ?? 0,
                    LoteSerialId = art.LoteSerialId,
                });
            }
            if (!detalles.Any())
            {
                return BadRequest("No hay material almacenable para aplicar (solo servicios).");
            }

            // Si el cliente no eligió almacén, usa el primero disponible (Incluir en Existencias).
            var contenedorId = dto.ContenedorId;
            // Null and Guid.Empty both fall back to the tenant's first container in a warehouse
            // counted in stock, ordered by warehouse name and then container number. The cast to
            // Guid? makes FirstOrDefault yield null, not Guid.Empty, when none exists.
            if (contenedorId == null || contenedorId == Guid.Empty)
            {
                contenedorId = await context.Contenedores
                    .Include(c => c.Almacen)
                    .Where(c => c.Almacen!.InquilinoId == inquilinoId && c.Almacen!.IncluirEnExistencias)
                    .OrderBy(c => c.Almacen!.Nombre)
                    .ThenBy(c => c.Numero)
                    .Select(c => (Guid?)c.ContenedorId)
                    .FirstOrDefaultAsync();
                if (contenedorId == null)
                {
                    return BadRequest("No hay un almacén/contenedor configurado para la salida de material.");
                }
            }

            // Fecha uses the server's local time; the client's IdempotencyKey is passed through
            // unchanged.
            var transaccion = new TransaccionArticulos
            {
                TipoDeOperacion = TipoDeOperacion.SalidaInstalacion,
                EntregaId = entrega.EntregaId,
                ContenedorId = contenedorId,
                Fecha = DateTime.Now,
                Comentarios = "Salida de material - visita " + entrega.Nombre,
                IdempotencyKey = dto.IdempotencyKey,
                DetalleDeTransaccionArticulos = detalles
            };

            // The flag is set and saved only after the service returns, in a separate SaveChanges;
            // if the service throws, MaterialAplicado stays false and the posting can be retried.
            var result = await inventario.AplicarTransaccion(transaccion, inquilinoId, user!.Id);
            entrega.MaterialAplicado = true;
            await context.SaveChangesAsync();
            return Ok(result);
        }

        [HttpPost("{id}/sacar-herramientas")]
        public async Task<ActionResult> SacarHerramientas(Guid id, SacarHerramientasDTO dto)
        {
            var inquilinoId = await InquilinoActualAsync();
            var entrega = await context.Entregas
                .FirstOrDefaultAsync(e => e.EntregaId == id && e.InquilinoId == inquilinoId);
            if (entrega == null) return NotFound();
            // Unknown ids and tools of another tenant are simply left out, with no error.
            var herramientas = await context.Herramientas
                .Where(h => dto.HerramientaIds.Contains(h.HerramientaId) && h.InquilinoId == inquilinoId)
                .ToListAsync();
            foreach (var h in herramientas)
            {
                // Tools not in Disponible are skipped silently; each tool that does go out gets an
                // open movement with no return date, which the return action later closes.
                if (h.Estado == EstadoHerramienta.Disponible)
                {
                    h.Estado = EstadoHerramienta.EnUso;
                    context.HerramientaMovimientos.Add(new HerramientaMovimiento
                    {
                        InquilinoId = inquilinoId,
                        HerramientaId = h.HerramientaId,
                        EntregaId = entrega.EntregaId,
                        EmpleadoId = dto.EmpleadoId,
                        FechaSalida = DateTime.Now,
                    });
                }
            }
            // State changes and new movements are committed in one save, so the response is 204
            // even when no tool was taken.
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPost("{id}/devolver-herramientas")]
        public async Task<ActionResult> DevolverHerramientas(Guid id, DevolverHerramientasDTO dto)
        {
            var inquilinoId = await InquilinoActualAsync();
            var entrega = await context.Entregas.FirstOrDefaultAsync(e => e.EntregaId == id && e.InquilinoId == inquilinoId);
            if (entrega == null) return NotFound();
            // Each return is matched to an open movement of this delivery and tool; without one
            // the entry is ignored, and with several open ones FirstOrDefault closes just one.
            foreach (var d in dto.Devoluciones)
            {
                var mov = await context.HerramientaMovimientos
                    .FirstOrDefaultAsync(m => m.EntregaId == id && m.HerramientaId == d.HerramientaId && m.FechaRetorno == null && m.InquilinoId == inquilinoId);
                if (mov != null)
                {
                    mov.FechaRetorno = DateTime.Now;
                    mov.CondicionRetorno = d.Condicion;
                    var herr = await context.Herramientas.FirstOrDefaultAsync(h => h.HerramientaId == d.HerramientaId && h.InquilinoId == inquilinoId);
                    if (herr != null)
                    {
                        // Buena frees the tool, Dañada sends it to maintenance and Perdida retires
                        // it; any other value falls back to Disponible.
                        herr.Estado = d.Condicion switch
                        {
                            CondicionRetorno.Buena => EstadoHerramienta.Disponible,
                            CondicionRetorno.Dañada => EstadoHerramienta.Mantenimiento,
                            CondicionRetorno.Perdida => EstadoHerramienta.Baja,
                            _ => EstadoHerramienta.Disponible,
                        };
                    }
                }
            }
            // All returns of the request are committed together in this single save.
            await context.SaveChangesAsync();
            return NoContent();
        }
    }
}
