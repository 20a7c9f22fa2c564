/*
 * Serves tenant-scoped web endpoints for warehouses (Almacen) and their containers (Contenedor),
 * plus shortage reports and pending-order application that are handed to the inventario service.
 * Every action first resolves the caller's company through ObtenerInquilinoActualAsync and stops
 * with 401 or 400 if that fails. Containers hold no company id of their own, so ownership is
 * always checked through the parent warehouse's InquilinoId. Warehouses and containers are only
 * deleted after StockProductos shows no stock in the affected containers.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Controllers.Inventario
{
    public partial class InventarioController : ControllerBase
    {
        #region Contenedores

        [HttpGet("contenedores")]
        public async Task<ActionResult<List<Contenedor>>> GetContenedores()
        {
            // A non-blank ctx.Error means the company could not be resolved. IsForbidden chooses
            // 401 over 400, and every action here repeats this same guard before touching data.
            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // The filter goes through the Almacen navigation because a container reaches its
            // company only via its warehouse. The Include also returns that warehouse in the
            // response, and the list is sorted by warehouse name, then container name.
            return await context.Contenedores
                .AsNoTracking()
                .Include(c => c.Almacen)
                .Where(c => c.Almacen.InquilinoId == ctx.InquilinoId)
                .OrderBy(c => c.Almacen.Nombre)
                .ThenBy(c => c.Nombre)
                .ToListAsync();
        }

        #endregion

        #region Almacenes

        [HttpGet("almacenes")]
        public async Task<ActionResult<List<Almacen>>> GetAlmacenes()
        {
            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // Each warehouse comes back with its Contenedores loaded. The query is read-only and
            // untracked, like the other GET queries.
            return await context.Almacenes
                .AsNoTracking()
                .Include(x => x.Contenedores)
                .Where(x => x.InquilinoId == ctx.InquilinoId)
                .OrderBy(x => x.Nombre)
                .ToListAsync();
        }

        [HttpGet("almacenes/{id:guid}")]
        public async Task<ActionResult<Almacen>> GetAlmacen(Guid id)
        {
            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // Matching on both id and InquilinoId makes another company's warehouse return 404,
            // the same as an id that does not exist.
            var almacen = await context.Almacenes
                .AsNoTracking()
                .Include(x => x.Contenedores)
                .FirstOrDefaultAsync(x => x.AlmacenId == id && x.InquilinoId == ctx.InquilinoId);

            if (almacen == null)
            {
                return NotFound();
            }

            return almacen;
        }

        [HttpPost("almacenes")]
        public async Task<ActionResult<Guid>> CrearAlmacen(Almacen almacen)
        {
            // Validation runs before the company lookup, so a blank name gets 400 even when the
            // caller's company could not be resolved.
            if (almacen == null || string.IsNullOrWhiteSpace(almacen.Nombre))
            {
                return BadRequest("El nombre del almacén es requerido");
            }

            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // A non-empty id sent by the client is kept as is. Whether that id already exists is
            // not checked before saving.
            almacen.AlmacenId = almacen.AlmacenId == Guid.Empty ? Guid.NewGuid() : almacen.AlmacenId;
            // The company is always taken from the resolved context and never from the request
            // body.
            almacen.InquilinoId = ctx.InquilinoId;

            // Evitar conflictos de tracked entity con navegaciones (si vienen populated)
            almacen.Sucursal = null;
            almacen.Departamento = null;
            almacen.Dimensiones = null;
            almacen.TipodeAlmacen = null;
            // Because Contenedores is cleared, containers sent with a new warehouse are dropped.
            // They must be created one at a time through CrearContenedor.
            almacen.Contenedores = null;

            context.Almacenes.Add(almacen);
            await context.SaveChangesAsync();

            return almacen.AlmacenId;
        }

        [HttpPut("almacenes/{id:guid}")]
        public async Task<ActionResult> ActualizarAlmacen(Guid id, Almacen dto)
        {
            if (dto == null)
            {
                return BadRequest("Datos inválidos");
            }

            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // This query is tracked, unlike the GETs, so the property assignments below are
            // detected and written by SaveChangesAsync.
            var almacen = await context.Almacenes
                .FirstOrDefaultAsync(x => x.AlmacenId == id && x.InquilinoId == ctx.InquilinoId);

            if (almacen == null)
            {
                return NotFound();
            }

            // Only these fields are copied. AlmacenId and InquilinoId are never read from dto, so
            // the route id decides the row and the owning company cannot change.
            almacen.Nombre = dto.Nombre;
            almacen.Detalles = dto.Detalles;
            almacen.ClavedeAlmacenaje = dto.ClavedeAlmacenaje;
            almacen.EsAlmacenSeco = dto.EsAlmacenSeco;
            almacen.EsAlmacenInterior = dto.EsAlmacenInterior;
            almacen.IncluirEnExistencias = dto.IncluirEnExistencias;
            almacen.ZonaAlmacenaje = dto.ZonaAlmacenaje;
            almacen.SucursalId = dto.SucursalId;
            almacen.DepartamentoId = dto.DepartamentoId;
            almacen.TipodeAlmacenId = dto.TipodeAlmacenId;

            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpDelete("almacenes/{id:guid}")]
        public async Task<ActionResult> EliminarAlmacen(Guid id)
        {
            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // Contenedores are loaded so their ids are available for the stock check before
            // removal.
            var almacen = await context.Almacenes
                .Include(x => x.Contenedores)
                .FirstOrDefaultAsync(x => x.AlmacenId == id && x.InquilinoId == ctx.InquilinoId);

            if (almacen == null)
            {
                return NotFound();
            }

            // No borrar si hay contenedores con existencias
            var contenedorIds = (almacen.Contenedores ?? new List<Contenedor>()).Select(c => c.ContenedorId).ToList();
            // A warehouse with no containers skips the stock query and is removed directly.
            if (contenedorIds.Count > 0)
            {
                // Contains over the id list becomes a single query. For example, containers A and
                // B with a stock row only in B still block the delete.
                var tieneStock = await context.StockProductos.AnyAsync(s => contenedorIds.Contains(s.ContenedorId));
                if (tieneStock)
                {
                    return BadRequest("No se puede eliminar: existen contenedores con stock");
                }
            }

            context.Almacenes.Remove(almacen);
            await context.SaveChangesAsync();

            return NoContent();
        }

        [HttpPost("contenedores")]
        public async Task<ActionResult<Guid>> CrearContenedor(Contenedor contenedor)
        {
            if (contenedor == null || string.IsNullOrWhiteSpace(contenedor.Nombre))
            {
                return BadRequest("El nombre del contenedor es requerido");
            }

            if (contenedor.AlmacenId == Guid.Empty)
            {
                return BadRequest("El contenedor debe pertenecer a un almacén");
            }

            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // The target warehouse must belong to the caller's company. A missing or foreign
            // warehouse gives 400 rather than 404, because the id came from the body and not from
            // the route.
            var almacenOk = await context.Almacenes.FirstOrDefaultAsync(x => x.AlmacenId == contenedor.AlmacenId && x.InquilinoId == ctx.InquilinoId);
            if (almacenOk == null)
            {
                return BadRequest("El almacén seleccionado no pertenece a la empresa actual");
            }

            // Same id rule as for warehouses: a supplied non-empty ContenedorId is kept, otherwise
            // a new one is generated.
            contenedor.ContenedorId = contenedor.ContenedorId == Guid.Empty ? Guid.NewGuid() : contenedor.ContenedorId;

            // Evitar conflictos de tracked entity con navegaciones
            contenedor.Almacen = null;
            // With the navigations cleared, Add inserts only the container. AlmacenId alone links
            // it to the warehouse checked above.
            contenedor.Dimensiones = null;

            context.Contenedores.Add(contenedor);
            await context.SaveChangesAsync();

            return contenedor.ContenedorId;
        }

        [HttpPut("contenedores/{id:guid}")]
        public async Task<ActionResult> ActualizarContenedor(Guid id, Contenedor dto)
        {
            if (dto == null || string.IsNullOrWhiteSpace(dto.Nombre))
            {
                return BadRequest("El nombre del contenedor es requerido");
            }

            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // The Include lets the company filter on Almacen apply. Matching neither id nor
            // company returns 404.
            var contenedor = await context.Contenedores
                .Include(c => c.Almacen)
                .FirstOrDefaultAsync(c => c.ContenedorId == id && c.Almacen.InquilinoId == ctx.InquilinoId);

            if (contenedor == null)
            {
                return NotFound();
            }

            // AlmacenId is not copied, so this endpoint cannot move a container to another
            // warehouse.
            contenedor.Nombre = dto.Nombre;
            contenedor.Detalles = dto.Detalles;
            contenedor.Numero = dto.Numero;

            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpDelete("contenedores/{id:guid}")]
        public async Task<ActionResult> EliminarContenedor(Guid id)
        {
            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            var contenedor = await context.Contenedores
                .Include(c => c.Almacen)
                .FirstOrDefaultAsync(c => c.ContenedorId == id && c.Almacen.InquilinoId == ctx.InquilinoId);

            if (contenedor == null)
            {
                return NotFound();
            }

            // The stock check uses only the container id. The company was already confirmed by the
            // lookup above.
            var tieneStock = await context.StockProductos.AnyAsync(s => s.ContenedorId == id);
            if (tieneStock)
            {
                return BadRequest("No se puede eliminar: el contenedor tiene stock");
            }

            context.Contenedores.Remove(contenedor);
            await context.SaveChangesAsync();

            return NoContent();
        }

        #endregion

        #region Faltantes de derivados / Órdenes pendientes

        [HttpGet("faltantes")]
        public async Task<ActionResult<List<FaltanteAlmacenDTO>>> GetFaltantes()
        {
            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // The service computes the shortages for the resolved company, and the result is
            // returned unchanged.
            return await inventario.ObtenerFaltantesAlmacen(ctx.InquilinoId);
        }

        [HttpGet("ordenes-pendientes")]
        public async Task<ActionResult<List<OrdenPendienteDTO>>> GetOrdenesPendientes()
        {
            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            // Pending orders are only listed here, and stock is not changed.
            // AplicarOrdenesPendientes is the endpoint that applies them.
            return await inventario.ObtenerOrdenesPendientesDeAplicar(ctx.InquilinoId);
        }

        [HttpPost("aplicar-ordenes-pendientes")]
        public async Task<ActionResult<AplicarOrdenesPendientesResult>> AplicarOrdenesPendientes()
        {
            var ctx = await ObtenerInquilinoActualAsync();
            if (!string.IsNullOrWhiteSpace(ctx.Error)) return ctx.IsForbidden ? Unauthorized(ctx.Error) : BadRequest(ctx.Error);

            try
            {
                // Besides the company id, the caller's Email from the resolved context is also
                // passed to the service.
                return await inventario.AplicarOrdenesPendientes(ctx.InquilinoId, ctx.usuarioId);
            }
            catch (Exception ex)
            {
                // Any exception from applying the orders becomes a 400 carrying its message. The
                // other actions in this controller let exceptions propagate.
                return BadRequest(ex.Message);
            }
        }

        #endregion
    }
}
