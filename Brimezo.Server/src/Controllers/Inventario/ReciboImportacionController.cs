/*
 * Serves the admin API for import receipts and limits every read and write to the company found
 * from the caller's token, which each action resolves through ObtenerInquilinoActualAsync before
 * touching data. Creating and updating a receipt first run ValidarReferenciasPaquetes over the
 * incoming packages, then assign server-side ids, package numbers and states. Creation also draws
 * a per-company folio from IFolioService inside a resilient transaction. A package is locked once
 * it has a TransaccionArticulosId, and a receipt once it reaches Procesado (or Rechazado, for
 * photos); the update and photo endpoints check these states before changing anything. The
 * in-transit order list and the reference validation use the same rule for an open purchase order
 * from a supplier.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.Inventario;

/// <summary>
/// Every action requires a Bearer token in the admin role, and each action then limits its data to
/// that user's company.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
[ApiController]
[Route("api/[controller]")]
public class ReciboImportacionController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> _userManager;
    /// <summary>
    /// Supplies the per-company receipt numbers that SiguienteFolio hands out.
    /// </summary>
    private readonly IFolioService folios;

    public ReciboImportacionController(ApplicationDbContext context, UserManager<ApplicationUser> userManager,
        IFolioService folios)
    {
        this.context = context;
        _userManager = userManager;
        this.folios = folios;
    }

    /// <summary>
    /// Resuelve el usuario y la empresa (inquilino) actuales a partir del token.
    /// </summary>
    private async Task<(Guid inquilinoId, string? usuarioId, bool porAutorizar, string? error)> ObtenerInquilinoActualAsync()
    {
        // GetUserAsync resolves the account from the token's claims. A null here is the only case
        // that sets porAutorizar, so callers answer 401 instead of 400.
        var user = await _userManager.GetUserAsync(HttpContext.User);
        if (user is null)
        {
            return (Guid.Empty, null, true, "Sesión inválida, favor de iniciar sesión de nuevo");
        }

        // The user is read again from the context with Inquilino included, because the tenant id
        // comes from that navigation.
        var usuario = await context.Users
            .Include(x => x.Inquilino)
            .FirstOrDefaultAsync(x => x.Id == user.Id);

        if (usuario?.Inquilino is null)
        {
            return (Guid.Empty, user.Id, false, "Este usuario no pertenece a ninguna empresa");
        }

        // On success the error is null. Callers test only the error string, so inquilinoId is
        // Guid.Empty whenever an error is set and must not be used.
        return (usuario.Inquilino.InquilinoId, user.Id, false, null);
    }

    [HttpPost]
    public async Task<ActionResult<Guid>> CrearRecibo(ReciboImportacion recibo)
    {
        if (recibo is null || string.IsNullOrWhiteSpace(recibo.NumeroGuia))
        {
            return BadRequest("El número de guía es requerido");
        }

        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.error))
        {
            // Every action uses the same mapping: a missing account gives 401, and a user without
            // a company gives 400.
            return ctxt.porAutorizar ? Unauthorized(ctxt.error) : BadRequest(ctxt.error);
        }

        // References are validated before the transaction opens, so a bad order or supplier link
        // returns 400 without drawing a folio.
        var errorRef = await ValidarReferenciasPaquetes(recibo.Paquetes, ctxt.inquilinoId);
        if (errorRef is not null) return BadRequest(errorRef);

        return await TransaccionResiliente.EjecutarAsync(context, async tx =>
        {
            // The server always sets the ids, tenant, receiving user and state, overwriting
            // whatever the client sent. A new receipt therefore always starts Pendiente with no
            // rejection reason.
            recibo.ReciboImportacionId = Guid.NewGuid();
            recibo.InquilinoId = ctxt.inquilinoId;
            recibo.UsuarioRecibeId = ctxt.usuarioId;
            recibo.Estado = EstadoReciboImportacion.Pendiente;
            recibo.MotivoRechazo = null;

            // A missing date (the DateTime default) becomes the server's local current time.
            if (recibo.FechaRecepcion == default) recibo.FechaRecepcion = DateTime.Now;

            // The folio is requested inside the same transaction as the insert that uses it.
            recibo.Folio = await SiguienteFolio(ctxt.inquilinoId);

            var numeroPaquete = 0;
            foreach (var paquete in recibo.Paquetes ?? new List<ReciboImportacionPaquete>())
            {
                paquete.ReciboImportacionPaqueteId = Guid.NewGuid();
                paquete.ReciboImportacionId = recibo.ReciboImportacionId;
                // Packages are numbered 1, 2, 3 in the order they arrive, replacing any number or
                // state from the client. TransaccionArticulosId is cleared so no new package
                // starts out tied to an articles transaction.
                paquete.Numero = ++numeroPaquete;
                paquete.Estado = EstadoPaqueteRecibo.Pendiente;
                paquete.TransaccionArticulosId = null;
                // Photos nested in a package point to both the receipt and that package.
                foreach (var foto in paquete.Fotos ?? new List<ReciboImportacionFoto>())
                {
                    foto.ReciboImportacionFotoId = Guid.NewGuid();
                    foto.ReciboImportacionId = recibo.ReciboImportacionId;
                    foto.ReciboImportacionPaqueteId = paquete.ReciboImportacionPaqueteId;
                }
            }

            // Photos attached directly to the receipt are forced to have no package.
            foreach (var foto in recibo.Fotos ?? new List<ReciboImportacionFoto>())
            {
                foto.ReciboImportacionFotoId = Guid.NewGuid();
                foto.ReciboImportacionId = recibo.ReciboImportacionId;
                foto.ReciboImportacionPaqueteId = null;
            }

            // Adding the root receipt adds the whole graph of packages and photos. The commit
            // happens inside the delegate, only after SaveChangesAsync succeeds.
            context.RecibosImportacion.Add(recibo);
            await context.SaveChangesAsync();
            await tx.CommitAsync();
            return recibo.ReciboImportacionId;
        }, true);
    }

    [HttpGet]
    public async Task<ActionResult<List<ReciboImportacionResumenDTO>>> GetRecibos(
        [FromQuery] int? estado = null,
        [FromQuery] string? buscar = null,
        [FromQuery] int top = 50)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.error))
        {
            return ctxt.porAutorizar ? Unauthorized(ctxt.error) : BadRequest(ctxt.error);
        }

        var consulta = context.RecibosImportacion
            .AsNoTracking()
            .Where(x => x.InquilinoId == ctxt.inquilinoId);

        if (estado.HasValue)
        {
            // The state filter compares the enum's integer value, so an unknown number matches no
            // rows instead of failing.
            consulta = consulta.Where(x => (int)x.Estado == estado.Value);
        }

        if (!string.IsNullOrWhiteSpace(buscar))
        {
            // The search text is trimmed and lowercased, and each column is lowercased too, so
            // matching ignores case. It is a substring match on guide number, carrier or
            // description.
            var filtro = buscar.Trim().ToLower();
            consulta = consulta.Where(x =>
                (x.NumeroGuia != null && x.NumeroGuia.ToLower().Contains(filtro)) ||
                (x.Transportista != null && x.Transportista.ToLower().Contains(filtro)) ||
                (x.Descripcion != null && x.Descripcion.ToLower().Contains(filtro)));
        }

        return await consulta
            .OrderByDescending(x => x.Folio)
            .Take(Math.Clamp(top, 1, 500))
            .Select(x => new ReciboImportacionResumenDTO
            {
                ReciboImportacionId = x.ReciboImportacionId,
                Folio = x.Folio,
                FechaRecepcion = x.FechaRecepcion,
                NumeroGuia = x.NumeroGuia,
                Transportista = x.Transportista,
                Bultos = x.Bultos,
                Estado = x.Estado,
                CantidadPaquetes = x.Paquetes.Count,
                CantidadFotos = x.Fotos.Count,
                Descripcion = x.Descripcion
            })
            .ToListAsync();
    }

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<ReciboImportacion>> GetRecibo(Guid id)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.error))
        {
            return ctxt.porAutorizar ? Unauthorized(ctxt.error) : BadRequest(ctxt.error);
        }

        var recibo = await context.RecibosImportacion
            .AsNoTracking()
            .Include(x => x.Paquetes.OrderBy(p => p.Numero))
            .Include(x => x.Fotos)
            .FirstOrDefaultAsync(x => x.ReciboImportacionId == id && x.InquilinoId == ctxt.inquilinoId);

        if (recibo is null)
        {
            return NotFound();
        }

        return recibo;
    }

    [HttpPut]
    public async Task<ActionResult> ActualizarRecibo(ReciboImportacion dto)
    {
        if (dto is null || dto.ReciboImportacionId == Guid.Empty)
        {
            return BadRequest("Datos inválidos");
        }

        if (string.IsNullOrWhiteSpace(dto.NumeroGuia))
        {
            return BadRequest("El número de guía es requerido");
        }

        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.error))
        {
            return ctxt.porAutorizar ? Unauthorized(ctxt.error) : BadRequest(ctxt.error);
        }

        // Packages are loaded tracked, so the edits below are all written by the single
        // SaveChangesAsync at the end.
        var recibo = await context.RecibosImportacion
            .Include(x => x.Paquetes)
            .FirstOrDefaultAsync(x => x.ReciboImportacionId == dto.ReciboImportacionId && x.InquilinoId == ctxt.inquilinoId);

        if (recibo is null)
        {
            return NotFound();
        }

        // A processed receipt can no longer be edited at all.
        if (recibo.Estado == EstadoReciboImportacion.Procesado)
        {
            return BadRequest("El recibo ya fue procesado");
        }

        // Clients cannot move a receipt to Procesado through this endpoint. Integers outside the
        // enum are also rejected.
        if (dto.Estado == EstadoReciboImportacion.Procesado || !Enum.IsDefined(typeof(EstadoReciboImportacion), dto.Estado))
        {
            return BadRequest("Estado de recibo inválido");
        }

        var errorRef = await ValidarReferenciasPaquetes(dto.Paquetes?.Where(p => !recibo.Paquetes.Any(e =>
            e.ReciboImportacionPaqueteId == p.ReciboImportacionPaqueteId && e.TransaccionArticulosId is not null)), ctxt.inquilinoId);
        if (errorRef is not null) return BadRequest(errorRef);

        // Header fields are copied as sent, except that a default FechaRecepcion keeps the stored
        // date.
        recibo.Transportista = dto.Transportista;
        recibo.NumeroGuia = dto.NumeroGuia;
        recibo.Bultos = dto.Bultos;
        recibo.Descripcion = dto.Descripcion;
        recibo.Comentarios = dto.Comentarios;
        recibo.FechaRecepcion = dto.FechaRecepcion == default ? recibo.FechaRecepcion : dto.FechaRecepcion;
        recibo.Estado = dto.Estado;
        recibo.MotivoRechazo = dto.MotivoRechazo;

        // These are the ids of packages the client kept. Empty ids mark new packages and are left
        // out, so every stored package without a transaction that is missing from this set is
        // deleted.
        var idsEntrantes = (dto.Paquetes ?? new List<ReciboImportacionPaquete>())
            .Where(p => p.ReciboImportacionPaqueteId != Guid.Empty)
            .Select(p => p.ReciboImportacionPaqueteId)
            .ToHashSet();

        // Se elimina lo que el usuario quitó del recibo, siempre que no esté en proceso.
        var quitados = recibo.Paquetes.Where(p => p.TransaccionArticulosId is null && !idsEntrantes.Contains(p.ReciboImportacionPaqueteId)).ToList();
        if (quitados.Count > 0)
        {
            var idsEliminar = quitados.Select(p => p.ReciboImportacionPaqueteId).ToList();
            // Photos belonging to the removed packages are deleted along with them; receipt-level
            // photos are untouched.
            var fotosEliminar = await context.RecibosImportacionFotos
                .Where(f => f.ReciboImportacionPaqueteId != null && idsEliminar.Contains(f.ReciboImportacionPaqueteId.Value))
                .ToListAsync();
            context.RecibosImportacionFotos.RemoveRange(fotosEliminar);
            foreach (var quitado in quitados)
            {
                // Each package is taken out of the loaded collection as well as marked deleted, so
                // the numbering and lookups below no longer see it.
                recibo.Paquetes.Remove(quitado);
                context.RecibosImportacionPaquetes.Remove(quitado);
            }
        }

        // New packages continue from the highest remaining number, computed after removals. With
        // 1, 2, 3 and package 2 removed, the next new one gets 4; with package 3 removed instead,
        // the next one gets 3 again.
        var numeroPaquete = recibo.Paquetes.Count > 0 ? recibo.Paquetes.Max(p => p.Numero) : 0;
        foreach (var entrante in dto.Paquetes ?? new List<ReciboImportacionPaquete>())
        {
            var existente = recibo.Paquetes.FirstOrDefault(p => p.ReciboImportacionPaqueteId == entrante.ReciboImportacionPaqueteId);
            var estado = entrante.Estado;
            // An incoming state of Procesado, or one outside the enum, is replaced by the
            // package's current state, or by Pendiente for a new package.
            if (estado == EstadoPaqueteRecibo.Procesado || !Enum.IsDefined(typeof(EstadoPaqueteRecibo), estado))
            {
                estado = existente?.Estado ?? EstadoPaqueteRecibo.Pendiente;
            }

            // An editable existing package receives the incoming description, supplier, order and
            // state; its photos and number are left as they are.
            if (existente is not null)
            {
                if (existente.TransaccionArticulosId is not null) continue; // Ya procesado: se respeta.
                existente.Descripcion = entrante.Descripcion;
                existente.ProveedorClienteId = entrante.ProveedorClienteId;
                existente.OrdenId = entrante.OrdenId;
                existente.Estado = estado;
                continue;
            }

            // Any incoming package whose id matches no package of this receipt, including one with
            // a non-empty id, lands here and is added with a fresh id.
            var nuevo = new ReciboImportacionPaquete
            {
                ReciboImportacionPaqueteId = Guid.NewGuid(),
                ReciboImportacionId = recibo.ReciboImportacionId,
                Numero = ++numeroPaquete,
                Descripcion = entrante.Descripcion,
                ProveedorClienteId = entrante.ProveedorClienteId,
                OrdenId = entrante.OrdenId,
                TransaccionArticulosId = null,
                Estado = estado
            };
            recibo.Paquetes.Add(nuevo);
        }

        // Header changes, deletions, edits and inserts are all saved together in this one call.
        await context.SaveChangesAsync();
        return NoContent();
    }

    [HttpPost("{id:guid}/fotos")]
    public async Task<ActionResult<Guid>> AgregarFoto(Guid id, ReciboFotoDTO dto)
    {
        if (dto is null || dto.ArchivoId == Guid.Empty)
        {
            return BadRequest("Archivo inválido");
        }

        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.error))
        {
            return ctxt.porAutorizar ? Unauthorized(ctxt.error) : BadRequest(ctxt.error);
        }

        // Only the state is read, cast to nullable so a missing or foreign receipt yields null
        // rather than the enum's default value.
        var estado = await context.RecibosImportacion
            .Where(x => x.ReciboImportacionId == id && x.InquilinoId == ctxt.inquilinoId)
            .Select(x => (EstadoReciboImportacion?)x.Estado)
            .FirstOrDefaultAsync();

        if (estado is null)
        {
            return NotFound();
        }

        // Photos can be added only while the receipt is neither processed nor rejected.
        if (estado == EstadoReciboImportacion.Procesado || estado == EstadoReciboImportacion.Rechazado)
        {
            return BadRequest("No se pueden modificar las fotos de un recibo procesado o rechazado");
        }

        if (dto.ReciboImportacionPaqueteId is not null)
        {
            // El paquete al que se liga la foto no debe estar ya procesado ni ser de otro recibo.
            var paquete = await context.RecibosImportacionPaquetes
                .Where(p => p.ReciboImportacionPaqueteId == dto.ReciboImportacionPaqueteId && p.ReciboImportacionId == id)
                .Select(p => new { p.Estado, p.TransaccionArticulosId })
                .FirstOrDefaultAsync();

            // Because the query also filters by receipt id, a package from another receipt is
            // reported as not belonging to this one.
            if (paquete is null)
            {
                return BadRequest("El paquete no pertenece a este recibo");
            }

            // A package counts as closed either by its state or by being tied to an articles
            // transaction; either one blocks new photos.
            if (paquete.TransaccionArticulosId is not null || paquete.Estado == EstadoPaqueteRecibo.Procesado ||
                paquete.Estado == EstadoPaqueteRecibo.Rechazado)
            {
                return BadRequest("No se pueden agregar fotos a un paquete procesado o rechazado");
            }
        }

        // The photo row records only the ArchivoId and file name given by the client, linked to
        // the package when one was named.
        var foto = new ReciboImportacionFoto
        {
            ReciboImportacionFotoId = Guid.NewGuid(),
            ReciboImportacionId = id,
            ReciboImportacionPaqueteId = dto.ReciboImportacionPaqueteId,
            ArchivoId = dto.ArchivoId,
            NombreArchivo = dto.NombreArchivo
        };

        context.RecibosImportacionFotos.Add(foto);
        await context.SaveChangesAsync();
        return foto.ReciboImportacionFotoId;
    }

    [HttpDelete("{id:guid}/fotos/{fotoId:guid}")]
    public async Task<ActionResult> EliminarFoto(Guid id, Guid fotoId)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.error))
        {
            return ctxt.porAutorizar ? Unauthorized(ctxt.error) : BadRequest(ctxt.error);
        }

        var estado = await context.RecibosImportacion
            .Where(x => x.ReciboImportacionId == id && x.InquilinoId == ctxt.inquilinoId)
            .Select(x => (EstadoReciboImportacion?)x.Estado)
            .FirstOrDefaultAsync();

        if (estado is null)
        {
            return NotFound();
        }

        // Deleting a photo passes the same receipt-state check as adding one.
        if (estado == EstadoReciboImportacion.Procesado || estado == EstadoReciboImportacion.Rechazado)
        {
            return BadRequest("No se pueden modificar las fotos de un recibo procesado o rechazado");
        }

        // Matching on receipt id too stops a photo of another receipt from being deleted through
        // this route.
        var foto = await context.RecibosImportacionFotos
            .FirstOrDefaultAsync(f => f.ReciboImportacionFotoId == fotoId && f.ReciboImportacionId == id);

        if (foto is null)
        {
            return NotFound();
        }

        context.RecibosImportacionFotos.Remove(foto);
        await context.SaveChangesAsync();
        return NoContent();
    }

    [HttpGet("pedidos-transito")]
    public async Task<ActionResult<List<PedidoTransitoDTO>>> GetPedidosTransito([FromQuery] Guid? proveedorId = null)
    {
        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.error))
        {
            return ctxt.porAutorizar ? Unauthorized(ctxt.error) : BadRequest(ctxt.error);
        }

        // An order counts as in transit when it is accepted, not cancelled, not closed, voided or
        // returned, and its client is a supplier. ValidarReferenciasPaquetes applies the same
        // rule.
        var consulta = context.Ordenes
            .AsNoTracking()
            .Where(x => x.InquilinoId == ctxt.inquilinoId &&
                        x.Aceptada &&
                        !x.Cancelada &&
                        x.EstadoCompra != EstadoCompraOrden.Cerrada &&
                        x.EstadoCompra != EstadoCompraOrden.Cancelada &&
                        x.EstadoCompra != EstadoCompraOrden.OrdenDevolucion &&
                        x.Cliente.ClienteProveedor == ClienteProveedor.Proveedor);

        if (proveedorId.HasValue)
        {
            // With proveedorId, only that supplier's orders are listed.
            consulta = consulta.Where(x => x.ClienteId == proveedorId.Value);
        }

        return await consulta
            .OrderByDescending(x => x.FechaOrden)
            .Select(x => new PedidoTransitoDTO
            {
                OrdenId = x.OrdenId,
                FolioOrden = x.FolioOrden,
                ProveedorNombre = x.Cliente.Nombre,
                ProveedorClienteId = x.ClienteId,
                FechaOrden = x.FechaOrden,
                Total = x.Carrito.Articulos.Sum(a => (decimal?)(a.PrecioSinImpuestos * a.Cantidad) + (a.ImporteImpuestos ?? ((a.PrecioConImpuestos - a.PrecioSinImpuestos) * a.Cantidad))) ?? 0m
            })
            .ToListAsync();
    }

    [HttpPost("proveedor")]
    public async Task<ActionResult<Guid>> CrearProveedorRapido(CrearProveedorRapidoDTO dto)
    {
        if (dto is null || string.IsNullOrWhiteSpace(dto.Nombre))
        {
            return BadRequest("El nombre del proveedor es requerido");
        }

        var ctxt = await ObtenerInquilinoActualAsync();
        if (!string.IsNullOrWhiteSpace(ctxt.error))
        {
            return ctxt.porAutorizar ? Unauthorized(ctxt.error) : BadRequest(ctxt.error);
        }

        // Only the name is required; blank optional fields are stored as null and filled ones are
        // trimmed.
        var proveedor = new Brimezo.Shared.Models.ClienteModel.Cliente
        {
            ClienteId = Guid.NewGuid(),
            InquilinoId = ctxt.inquilinoId,
            Nombre = dto.Nombre.Trim(),
            Rfc = string.IsNullOrWhiteSpace(dto.Rfc) ? null : dto.Rfc.Trim(),
            Email = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email.Trim(),
            Celular = string.IsNullOrWhiteSpace(dto.Celular) ? null : dto.Celular.Trim(),
            ClienteProveedor = Brimezo.Shared.Models.ClienteModel.ClienteProveedor.Proveedor,
            FechadeAlta = DateTime.Now,
            Activo = true
        };

        context.Clientes.Add(proveedor);
        // Each quick supplier also gets a system configuration row for the company. It is linked
        // only through ClienteId, with the navigation left null, and both rows are saved in the
        // same SaveChangesAsync.
        context.ConfiguraciondelSistema.Add(new ConfiguraciondelSistema
        {
            ConfiguraciondelSistemaId = Guid.NewGuid(),
            InquilinoId = ctxt.inquilinoId,
            ClienteId = proveedor.ClienteId,
            Cliente = null
        });

        await context.SaveChangesAsync();
        return proveedor.ClienteId;
    }

    /// <summary>
    /// Valida que cada paquete ligado a una orden o proveedor exista y pertenezca a la
    /// empresa actual; para ligar una orden se exige también que, de darse ambos a la vez,
    /// la orden sea de ese mismo proveedor. Devuelve null si todo es válido.
    /// </summary>
    private async Task<string?> ValidarReferenciasPaquetes(IEnumerable<ReciboImportacionPaquete>? paquetes, Guid inquilinoId)
    {
        // A null package list is treated as empty, which skips every check and returns null.
        var lista = paquetes?.ToList() ?? new List<ReciboImportacionPaquete>();

        // Distinct order ids are counted against matching open orders. Packages linked to orders
        // A, A and B give 2 ids, and fewer than 2 matches fail, whether an order is missing,
        // belongs to another company or is no longer open.
        var ordenIds = lista.Where(p => p.OrdenId.HasValue).Select(p => p.OrdenId!.Value).Distinct().ToList();
        if (ordenIds.Count > 0)
        {
            var conteo = await context.Ordenes.CountAsync(o => ordenIds.Contains(o.OrdenId) && o.InquilinoId == inquilinoId
                && o.Aceptada && !o.Cancelada
                && o.EstadoCompra != EstadoCompraOrden.Cerrada
                && o.EstadoCompra != EstadoCompraOrden.Cancelada
                && o.EstadoCompra != EstadoCompraOrden.OrdenDevolucion
                && o.Cliente.ClienteProveedor == ClienteProveedor.Proveedor);
            if (conteo != ordenIds.Count)
            {
                return "Algún pedido ligado no es una orden de compra vigente de esta empresa";
            }
        }

        var proveedorIds = lista.Where(p => p.ProveedorClienteId.HasValue).Select(p => p.ProveedorClienteId!.Value).Distinct().ToList();
        if (proveedorIds.Count > 0)
        {
            // Suppliers are checked only for existing within the company, using the same
            // distinct-count comparison.
            var conteo = await context.Clientes.CountAsync(c => proveedorIds.Contains(c.ClienteId) && c.InquilinoId == inquilinoId);
            if (conteo != proveedorIds.Count)
            {
                return "Algún proveedor ligado no pertenece a la empresa actual";
            }
        }

        // Each distinct order–supplier pair from packages that carry both links costs one query,
        // which requires the order's client to be that supplier.
        var referencias = lista.Where(p => p.OrdenId.HasValue && p.ProveedorClienteId.HasValue)
            .Select(p => new { OrdenId = p.OrdenId!.Value, ProveedorId = p.ProveedorClienteId!.Value })
            .Distinct()
            .ToList();

        foreach (var referencia in referencias)
        {
            var coincide = await context.Ordenes.AnyAsync(o => o.OrdenId == referencia.OrdenId
                && o.InquilinoId == inquilinoId
                && o.ClienteId == referencia.ProveedorId);
            if (!coincide)
            {
                return "El proveedor de un paquete no coincide con su orden de compra";
            }
        }

        // A null result means every reference passed; callers treat any string as a 400 message.
        return null;
    }

    /// <summary>
    /// Siguiente folio de recibo de la empresa, tomado del servicio de folios; como respaldo
    /// se le entrega el folio más alto existente (0 si no hay recibos).
    /// </summary>
    private Task<int> SiguienteFolio(Guid inquilinoId)
    {
        // The delegate gives the service the company's highest existing folio, or 0 through the
        // nullable cast when the company has no receipts yet.
        return folios.SiguienteAsync(inquilinoId, "ReciboImportacion", async () =>
            await context.RecibosImportacion.Where(x => x.InquilinoId == inquilinoId)
                .MaxAsync(x => (int?)x.Folio) ?? 0);
    }
}
