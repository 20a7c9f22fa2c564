/*
 * Serves inventory reads and container-to-container transfers, always limited to the signed-in
 * user's company (inquilino). Every action first calls ObtenerInquilinoActualAsync; a missing user
 * becomes 401 and a user with no company becomes 400, and otherwise the company id filters each
 * query. Stock and kardex read the context directly without tracking, and FIFO suggestions go to
 * the inventory service. A transfer is built as one TransaccionArticulos with its detail lines
 * inside TransaccionResiliente.EjecutarAsync, passed to AplicarTransaccion, and then committed
 * explicitly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Server.Controllers.Inventario;

[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public partial class InventarioController : ControllerBase
{
    /// <summary>
    /// The same context instance serves the read queries and is handed to TransaccionResiliente in
    /// CrearTraspaso, so the transfer's container and product reads happen on it.
    /// </summary>
    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IInventarioService inventario;

    public InventarioController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IInventarioService inventario)
    {
        this.context = context;
        _userManager = userManager;
        this.inventario = inventario;
    }

    /// <summary>
    /// A non-null error is the only failure signal. On failure inquilinoId is Guid.Empty, and
    /// sessionInvalid picks 401 (true) over 400 (false).
    /// </summary>
    private async Task<(Guid InquilinoId, string? usuarioId, bool IsForbidden, string? Error)> ObtenerInquilinoActualAsync()
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        if (user is null)
        {
            return (Guid.Empty, null, true, "Sesión inválida, favor de iniciar sesión de nuevo");
        }

        // Reloads the user with Include so the Inquilino navigation is filled. If the row is not
        // found, usr is null and the ?. leads to the no-company error instead of throwing.
        var usr = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
        if (usr?.Inquilino is null)
        {
            return (Guid.Empty, user.Id, false, "Este usuario no pertenece a ninguna empresa");
        }

        return (usr.Inquilino.InquilinoId, user.Id, false, null);
    }

    /// <summary>
    /// Lista las existencias por contenedor de un producto dentro de la empresa actual
    /// </summary>
    [HttpGet("existencias")]
    public async Task<ActionResult<List<ExistenciaProductoDTO>>> GetExistencias([FromQuery] Guid productoId, [FromQuery] Guid? almacenId = null)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.Error))
        {
            return ctxt.IsForbidden ? Unauthorized(ctxt.Error) : BadRequest(ctxt.Error);
        }

        // When almacenId is null the second Where matches every row. Otherwise it keeps only
        // containers in that warehouse, still limited to the current company's stock rows.
        return await context.StockProductos.AsNoTracking()
            .Include(x => x.Contenedor).ThenInclude(c => c.Almacen)
            .Where(x => x.ProductoId == productoId && x.InquilinoId == ctxt.InquilinoId)
            .Where(x => !almacenId.HasValue || x.Contenedor.AlmacenId == almacenId.Value)
            .Select(x => new ExistenciaProductoDTO
            {
                ProductoId = x.ProductoId,
                ContenedorId = x.ContenedorId,
                ContenedorNombre = x.Contenedor.Nombre,
                AlmacenId = x.Contenedor.AlmacenId,
                AlmacenNombre = x.Contenedor.Almacen.Nombre,
                Cantidad = x.Cantidad,
                CostoPromedio = x.CostoPromedio,
                UltimaActualizacion = x.UltimaActualizacion
            }).ToListAsync();
    }

    /// <summary>
    /// Sugiere lotes/serie disponibles siguiendo FIFO
    /// </summary>
    [HttpGet("lotes")]
    public async Task<ActionResult<List<SugerenciaLoteSerial>>> GetLotesFIFO([FromQuery] Guid productoId, [FromQuery] decimal cantidad, [FromQuery] Guid? contenedorId = null)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.Error))
        {
            return ctxt.IsForbidden ? Unauthorized(ctxt.Error) : BadRequest(ctxt.Error);
        }

        // The result is returned unchanged, and cantidad is not checked here, so zero or negative
        // values reach the service as sent.
        return await inventario.SugerirLotesFIFO(productoId, cantidad, contenedorId);
    }

    /// <summary>
    /// Lotes/series de un producto con su saldo por contenedor (StockLotes) en la empresa actual
    /// </summary>
    [HttpGet("lotes-producto")]
    public async Task<ActionResult<List<LoteSerialResumenDTO>>> GetLotesProducto([FromQuery] Guid productoId, [FromQuery] Guid? contenedorId = null)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.Error))
        {
            return ctxt.IsForbidden ? Unauthorized(ctxt.Error) : BadRequest(ctxt.Error);
        }

        return await context.StockLotes.AsNoTracking()
            .Where(x => x.LoteSerial.ProductoId == productoId && x.LoteSerial.InquilinoId == ctxt.InquilinoId)
            .Where(x => !contenedorId.HasValue || x.ContenedorId == contenedorId.Value)
            .OrderBy(x => x.LoteSerial.FechaIngreso)
            .Select(x => new LoteSerialResumenDTO
            {
                LoteSerialId = x.LoteSerialId,
                Tipo = x.LoteSerial.Tipo,
                Codigo = x.LoteSerial.Codigo,
                FechaIngreso = x.LoteSerial.FechaIngreso,
                FechaCaducidad = x.LoteSerial.FechaCaducidad,
                CostoUnitario = x.LoteSerial.CostoUnitario,
                EstadoSerial = x.LoteSerial.EstadoSerial,
                ContenedorId = x.ContenedorId,
                ContenedorNombre = x.Contenedor.Nombre,
                Cantidad = x.Cantidad
            }).ToListAsync();
    }

    /// <summary>
    /// Kardex: histórico de movimientos de un producto, con signo per-linea según el origen/destino
    /// </summary>
    [HttpGet("kardex")]
    public async Task<ActionResult<List<KardexEntryDTO>>> GetKardex(
        [FromQuery] Guid productoId,
        [FromQuery] Guid? contenedorId = null,
        [FromQuery] DateTime? desde = null,
        [FromQuery] DateTime? hasta = null,
        [FromQuery] int top = 200)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.Error))
        {
            return ctxt.IsForbidden ? Unauthorized(ctxt.Error) : BadRequest(ctxt.Error);
        }

        // Detail lines are limited to the company through the parent transaction's InquilinoId.
        var query = context.DetalleDeTransaccionArticulos.AsNoTracking()
            .Include(d => d.TransaccionArticulos).ThenInclude(t => t.Contenedor)
            .Include(d => d.TransaccionArticulos).ThenInclude(t => t.ContenedorDestino)
            .Include(d => d.TransaccionArticulos).ThenInclude(t => t.Orden)
            .Include(d => d.LoteSerial)
            .Where(d => d.ProductoId == productoId && d.TransaccionArticulos.InquilinoId == ctxt.InquilinoId);

        if (contenedorId.HasValue)
        {
            // A line matches when the container is either its origin or its destination, so a
            // transfer from A to B shows up when filtering by A or by B.
            query = query.Where(d => d.TransaccionArticulos.ContenedorId == contenedorId.Value ||
                                     d.TransaccionArticulos.ContenedorDestinoId == contenedorId.Value);
        }

        // Both bounds are inclusive and compare full DateTime values. A hasta at midnight
        // therefore leaves out later entries on that same day.
        if (desde.HasValue) query = query.Where(d => d.TransaccionArticulos.Fecha >= desde.Value);
        if (hasta.HasValue) query = query.Where(d => d.TransaccionArticulos.Fecha <= hasta.Value);

        // Newest first. The limit is clamped so that top=0 gives 1 and top=5000 gives 1000.
        // Ordering and limiting run in the database, and the sign mapping below runs in memory on
        // the result.
        var rows = await query
            .OrderByDescending(d => d.TransaccionArticulos.Fecha)
            .Take(Math.Clamp(top, 1, 1000))
            .ToListAsync();

        return rows.Select(d =>
        {
            var trans = d.TransaccionArticulos;
            var (signoO, signoD) = InventarioService.ObtenerSignos(trans.TipoDeOperacion);
            int signo;
            // With a container filter, the sign adds up over the sides that match. If
            // ObtenerSignos gives (-1, +1) for a transfer from A to B, filtering by A yields -1
            // and filtering by B yields +1.
            if (contenedorId.HasValue)
            {
                signo = 0;
                if (trans.ContenedorId == contenedorId.Value) signo += signoO;
                if (trans.ContenedorDestinoId == contenedorId.Value) signo += signoD;
            }
            else
            {
                // Without a filter, the origin sign wins whenever it is nonzero. With (-1, +1) the
                // row reads -1, and the destination sign is used only when the origin sign is 0.
                signo = signoO != 0 ? signoO : signoD;
            }
            // Related names use ?. because the container, order and lot may be absent. Cancelled
            // transactions are still listed, with their Cancelada flag copied.
            return new KardexEntryDTO
            {
                DetalleId = d.DetalleDeTransaccionArticulosId,
                TransaccionArticulosId = trans.TransaccionArticulosId,
                Folio = trans.Folio,
                Fecha = trans.Fecha,
                TipoDeOperacion = trans.TipoDeOperacion,
                Signo = signo,
                Cantidad = d.Cantidad,
                CostoUnitario = d.CostoUnitario,
                ContenedorOrigenId = trans.ContenedorId,
                ContenedorOrigenNombre = trans.Contenedor?.Nombre,
                ContenedorDestinoId = trans.ContenedorDestinoId,
                ContenedorDestinoNombre = trans.ContenedorDestino?.Nombre,
                LoteSerialId = d.LoteSerialId,
                LoteSerialCodigo = d.LoteSerial?.Codigo,
                OrdenId = trans.OrdenId,
                OrdenFolio = trans.Orden?.FolioOrden,
                Comentarios = trans.Comentarios,
                Cancelada = trans.Cancelada
            };
        }).ToList();
    }

    /// <summary>
    /// Crea un traspaso entre dos contenedores
    /// </summary>
    [HttpPost("traspasos")]
    public async Task<ActionResult<Guid>> CrearTraspaso(CrearTraspasoDTO dto)
    {
        // Shape checks run before the company lookup, so a malformed body is rejected without any
        // database access.
        if (dto is null || dto.Lineas is null || dto.Lineas.Count == 0)
        {
            return BadRequest("El traspaso no tiene líneas");
        }

        if (dto.ContenedorOrigenId == Guid.Empty || dto.ContenedorDestinoId == Guid.Empty)
        {
            return BadRequest("Selecciona contenedor origen y destino");
        }

        if (dto.ContenedorOrigenId == dto.ContenedorDestinoId)
        {
            return BadRequest("El contenedor origen y destino deben ser distintos");
        }

        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.Error))
        {
            return ctxt.IsForbidden ? Unauthorized(ctxt.Error) : BadRequest(ctxt.Error);
        }

        // The callback gets the transaction as tx. Every early BadRequest returns without calling
        // CommitAsync, and only the success path commits.
        return await TransaccionResiliente.EjecutarAsync<ActionResult<Guid>>(context, async tx =>
        {
            // Both containers are loaded in one query. Since origin and destination differ,
            // exactly two rows are expected: fewer means an unknown id, and Any rejects a
            // container whose warehouse belongs to another company.
            var contenedores = await context.Contenedores.AsNoTracking().Include(c => c.Almacen)
                .Where(c => c.ContenedorId == dto.ContenedorOrigenId || c.ContenedorId == dto.ContenedorDestinoId).ToListAsync();
            if (contenedores.Count != 2 || contenedores.Any(c => c.Almacen.InquilinoId != ctxt.InquilinoId))
                return BadRequest("Los contenedores no pertenecen a la empresa actual");

            // First cannot miss here, because the count check proved both ids were found.
            var origen = contenedores.First(c => c.ContenedorId == dto.ContenedorOrigenId);
            var destino = contenedores.First(c => c.ContenedorId == dto.ContenedorDestinoId);

            // A null result means some line's product is outside the current company. Otherwise
            // the result is handed to each line's validation.
            var tipos = await ProductosTrackingAsync(ctxt.InquilinoId, dto.Lineas);
            if (tipos is null) return BadRequest("Algún producto seleccionado no pertenece a la empresa actual");

            // The client's date defaults to server local time when omitted, and the client's
            // IdempotencyKey is copied as sent. Both warehouse ids come from the loaded
            // containers, not from the request.
            var transaccion = new TransaccionArticulos
            {
                TransaccionArticulosId = Guid.NewGuid(),
                IdempotencyKey = dto.IdempotencyKey,
                TipoDeOperacion = TipoDeOperacion.Traspaso,
                Fecha = dto.Fecha ?? DateTime.Now,
                Comentarios = dto.Comentarios,
                AlmacenId = origen.AlmacenId,
                AlmacenDestinoId = destino.AlmacenId,
                ContenedorId = dto.ContenedorOrigenId,
                ContenedorDestinoId = dto.ContenedorDestinoId,
                DetalleDeTransaccionArticulos = new List<DetalleDeTransaccionArticulos>()
            };

            foreach (var l in dto.Lineas)
            {
                // The first invalid line rejects the whole transfer. Nothing has been applied yet,
                // since AplicarTransaccion runs only after the loop.
                var err = ValidarLineaSalida(l, tipos);
                if (err is not null) return BadRequest(err);

                // Each detail copies the header date and gets its id here, and it points to the
                // header through TransaccionArticulosId.
                var detalle = new DetalleDeTransaccionArticulos
                {
                    DetalleDeTransaccionArticulosId = Guid.NewGuid(),
                    Fecha = transaccion.Fecha,
                    Cantidad = l.Cantidad,
                    CostoUnitario = l.CostoUnitario,
                    ProductoId = l.ProductoId,
                    LoteSerialId = l.LoteSerialId,
                    TransaccionArticulosId = transaccion.TransaccionArticulosId
                };
                transaccion.DetalleDeTransaccionArticulos.Add(detalle);
            }

            // Commit comes only after AplicarTransaccion returns. If that call throws, CommitAsync
            // is never reached.
            await inventario.AplicarTransaccion(transaccion, ctxt.InquilinoId, ctxt.usuarioId);
            await tx.CommitAsync();
            // The Guid converts implicitly to ActionResult<Guid>, so a successful transfer answers
            // 200 with the new transaction id.
            return transaccion.TransaccionArticulosId;
        }, true);
    }
}
