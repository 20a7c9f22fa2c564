/*
 * Serves an administrator's single view of one customer and lets them manage that customer's notes
 * and owner. Every action first resolves the signed-in user and their tenant (Inquilino), and each
 * query then filters by that tenant id. As a result, a customer or note belonging to another
 * tenant behaves as if it did not exist. Get assembles the DTO from several independent queries.
 * The quote totals leave out cancelled and draft orders, but the recent-quotes list keeps them and
 * sorts by the first non-null of FechaOrden, FechaCotizacion and FechaCreacion.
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
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Crm;
using Brimezo.Shared.Models.Correos;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.Crm
{
    /// <summary>
    /// Only bearer-token callers in the admin role reach these actions; the tenant checks inside
    /// each action narrow access further.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class Cliente360Controller : Controller
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public Cliente360Controller(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        [HttpGet("{clienteId:guid}")]
        public async Task<ActionResult<Cliente360DTO>> Get(Guid clienteId)
        {
            // GetUserAsync yields null when the token's principal no longer maps to a stored user,
            // so that case is answered with 400 rather than an exception.
            var user = await _userManager.GetUserAsync(this.HttpContext.User);
            if (user == null)
            {
                var rs = "Sesión inválida, favor de iniciar sesión de nuevo";
                return BadRequest(rs);
            }

            // The user is reloaded with Include so the tenant navigation is populated; its
            // InquilinoId becomes the filter for every query that follows.
            var userconinquilino = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (userconinquilino.Inquilino == null)
            {
                var rs = "Este usuario no pertenece a ninguna Empresa";
                return BadRequest(rs);
            }

            Guid inquilinoId = userconinquilino.Inquilino.InquilinoId;

            // Projecting to an anonymous type reads only the listed columns. Because the customer
            // id and the tenant id are matched together, another tenant's customer falls through
            // to 404.
            var cliente = await context.Clientes.AsNoTracking()
                .Where(x => x.ClienteId == clienteId && x.InquilinoId == inquilinoId)
                .Select(x => new
                {
                    x.ClienteId,
                    x.Nombre,
                    x.Rfc,
                    x.Email,
                    x.Celular,
                    x.Telefono,
                    x.Activo,
                    x.Tiene_Credito,
                    x.Dias_Credito,
                    x.Limite_Credito,
                    x.FechadeAlta,
                    x.PropietarioUserId
                })
                .FirstOrDefaultAsync();

            if (cliente == null)
            {
                return NotFound("No se encontró el cliente");
            }

            var dto = new Cliente360DTO
            {
                ClienteId = cliente.ClienteId,
                Nombre = cliente.Nombre,
                Rfc = cliente.Rfc,
                Email = cliente.Email,
                Celular = cliente.Celular,
                Telefono = cliente.Telefono,
                Activo = cliente.Activo,
                TieneCredito = cliente.Tiene_Credito,
                DiasCredito = cliente.Dias_Credito,
                LimiteCredito = cliente.Limite_Credito,
                FechadeAlta = cliente.FechadeAlta,
                PropietarioUserId = cliente.PropietarioUserId
            };

            // The owner's display name is Nombre, a space and ApellidoPaterno, then trimmed; for
            // example "Ana" with a null surname gives "Ana". If no user has that id,
            // PropietarioNombre stays null.
            if (!string.IsNullOrWhiteSpace(cliente.PropietarioUserId))
            {
                dto.PropietarioNombre = await context.Users.AsNoTracking()
                    .Where(u => u.Id == cliente.PropietarioUserId)
                    .Select(u => ((u.Nombre ?? "") + " " + (u.ApellidoPaterno ?? "")).Trim())
                    .FirstOrDefaultAsync();
            }

            // This query is only composed here, not run; each CountAsync or SumAsync below sends
            // its own SQL built on these filters.
            var ordenesBase = context.Ordenes.AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.ClienteId == clienteId && !x.Cancelada && !x.EsBorrador);

            dto.CotizacionesTotal = await ordenesBase.CountAsync();
            dto.CotizacionesAceptadas = await ordenesBase.CountAsync(x => x.Aceptada);

            // Monto vendido (suma de las cotizaciones aceptadas)
            var aceptadasQ = ordenesBase.Where(x => x.Aceptada);
            // Each article adds its net price times quantity plus its tax. The tax is
            // ImporteImpuestos, taken as the line's whole tax, or, when that is null,
            // (PrecioConImpuestos − PrecioSinImpuestos) × Cantidad. Example: net 100, gross 116,
            // quantity 2 and no ImporteImpuestos gives 200 + 32 = 232. The decimal? cast lets an
            // empty cart sum to null, which ?? turns into 0.
            dto.MontoVendido = await aceptadasQ
                .Select(x => x.Carrito.Articulos.Sum(a => (decimal?)((a.PrecioSinImpuestos * a.Cantidad) + (a.ImporteImpuestos ?? (a.PrecioConImpuestos - a.PrecioSinImpuestos) * a.Cantidad))) ?? 0)
                .SumAsync();

            // Monto cobrado (sumatoria de pagos recibidos de esas ordenes aceptadas)
            var ordenesAceptadasIds = aceptadasQ.Select(x => x.OrdenId);
            // ordenesAceptadasIds is still a query, so Contains becomes a subquery in the same SQL
            // statement. Payments without an OrdenId are skipped, and ?? 0 turns a null sum into
            // zero.
            dto.MontoCobrado = await context.DetallePago.AsNoTracking()
                .Where(d => d.OrdenId != null && ordenesAceptadasIds.Contains(d.OrdenId.Value))
                .SumAsync(d => (decimal?)d.ImportePagado) ?? 0;

            // Example: sold 232 and collected 100 leaves 132. The subtraction is not clamped, so
            // payments larger than the sold amount give a negative balance.
            dto.SaldoPendiente = dto.MontoVendido - dto.MontoCobrado;

            // Ultimas 10 cotizaciones
            dto.UltimasCotizaciones = await context.Ordenes.AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.ClienteId == clienteId)
                .OrderByDescending(x => x.FechaOrden ?? x.FechaCotizacion ?? x.FechaCreacion)
                .Take(10)
                .Select(x => new Cliente360CotizacionDTO
                {
                    OrdenId = x.OrdenId,
                    FolioCotizacion = x.FolioCotizacion,
                    FolioOrden = x.FolioOrden,
                    FechaCotizacion = x.FechaCotizacion,
                    FechaVencimiento = x.FechaVencimiento,
                    Aceptada = x.Aceptada,
                    Cancelada = x.Cancelada,
                    EsBorrador = x.EsBorrador,
                    Total = x.Carrito.Articulos.Sum(a => (decimal?)((a.PrecioSinImpuestos * a.Cantidad) + (a.ImporteImpuestos ?? (a.PrecioConImpuestos - a.PrecioSinImpuestos) * a.Cantidad))) ?? 0
                })
                .ToListAsync();

            // Ordenes de trabajo (ultimas 10)
            dto.OrdenesTrabajo = await context.OrdenesTrabajo.AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.ClienteId == clienteId)
                .OrderByDescending(x => x.FechaCreacion)
                .Take(10)
                .Select(x => new Cliente360OrdenTrabajoDTO
                {
                    OrdenTrabajoId = x.OrdenTrabajoId,
                    Asunto = x.Asunto,
                    Estado = x.Estado,
                    Cancelada = x.Cancelada,
                    Fecha = x.FechaCreacion,
                    Interacciones = x.Interacciones.Count()
                })
                .ToListAsync();

            // Correos cruzados por email del cliente
            if (!string.IsNullOrWhiteSpace(cliente.Email))
            {
                // Emails are matched only by exact equality between Destinatario and the
                // customer's email. When the customer has no email this query is skipped and
                // Correos keeps whatever the DTO starts with.
                dto.Correos = await context.Correos.AsNoTracking()
                    .Where(x => x.InquilinoId == inquilinoId && x.Destinatario == cliente.Email)
                    .OrderByDescending(x => x.Fecha_envio)
                    .Take(10)
                    .Select(x => new Cliente360CorreoDTO
                    {
                        CorreoId = x.CorreoId,
                        Asunto = x.Asunto,
                        Fecha_envio = x.Fecha_envio,
                        Estado_Mensajes = x.Estado_Mensajes
                    })
                    .ToListAsync();
            }

            // Oportunidades
            dto.Oportunidades = await context.Oportunidades.AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.ClienteId == clienteId)
                .OrderByDescending(x => x.FechaCreacion)
                .Select(x => new Cliente360OportunidadDTO
                {
                    OportunidadId = x.OportunidadId,
                    Nombre = x.Nombre,
                    Etapa = x.Etapa,
                    ValorEstimado = x.ValorEstimado,
                    Probabilidad = x.Probabilidad,
                    FechaCierreEstimada = x.FechaCierreEstimada
                })
                .ToListAsync();

            // Notas
            dto.Notas = await context.NotasCliente.AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId && x.ClienteId == clienteId)
                .OrderByDescending(x => x.Fecha)
                .ToListAsync();

            // The DTO is wrapped implicitly in ActionResult and returned with status 200.
            return dto;
        }

        /// <summary>
        /// Adds a note to a customer of the caller's tenant and returns the stored note.
        /// </summary>
        [HttpPost("nota")]
        public async Task<ActionResult<NotaCliente>> PostNota(NotaCliente nota)
        {
            var user = await _userManager.GetUserAsync(this.HttpContext.User);
            if (user == null)
            {
                var rs = "Sesión inválida, favor de iniciar sesión de nuevo";
                return BadRequest(rs);
            }

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo.Inquilino == null)
            {
                var rs = "Este usuario no pertenece a ninguna Empresa";
                return BadRequest(rs);
            }
            Guid inquilinoId = usercontodo.Inquilino.InquilinoId;

            // Content made only of whitespace counts as empty and is rejected with 400.
            if (nota == null || string.IsNullOrWhiteSpace(nota.Contenido))
            {
                return BadRequest("El contenido de la nota es requerido");
            }

            // Checking that the customer exists under the caller's tenant stops a note from being
            // attached to another tenant's customer id.
            var clienteExiste = await context.Clientes.AnyAsync(x => x.ClienteId == nota.ClienteId && x.InquilinoId == inquilinoId);
            if (!clienteExiste)
            {
                return NotFound("No se encontró el cliente");
            }

            // Concatenating null parts yields empty strings, so a user with neither name part
            // gives " ", which trims to empty and falls back to UserName.
            var nombreAutor = (usercontodo.Nombre + " " + usercontodo.ApellidoPaterno).Trim();
            if (string.IsNullOrWhiteSpace(nombreAutor))
            {
                nombreAutor = usercontodo.UserName;
            }

            // Id, tenant, author and date are always set on the server, overwriting anything the
            // request body carried for them. Fecha uses the server's local clock.
            nota.NotaClienteId = Guid.NewGuid();
            nota.InquilinoId = inquilinoId;
            nota.AutorUserId = user.Id;
            nota.AutorNombre = nombreAutor;
            nota.Fecha = DateTime.Now;

            // The new note is inserted by SaveChangesAsync, and the same instance, now holding the
            // server-set fields, is returned.
            context.Add(nota);
            await context.SaveChangesAsync();

            return nota;
        }

        /// <summary>
        /// Deletes a note, but only when the caller wrote it.
        /// </summary>
        [HttpDelete("nota/{id:guid}")]
        public async Task<ActionResult> DeleteNota(Guid id)
        {
            var user = await _userManager.GetUserAsync(this.HttpContext.User);
            if (user == null)
            {
                var rs = "Sesión inválida, favor de iniciar sesión de nuevo";
                return BadRequest(rs);
            }

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo.Inquilino == null)
            {
                var rs = "Este usuario no pertenece a ninguna Empresa";
                return BadRequest(rs);
            }

            // The lookup is tracked, unlike the reads in Get, because the entity is passed to
            // Remove; the tenant filter hides other tenants' notes.
            var nota = await context.NotasCliente
                .FirstOrDefaultAsync(x => x.NotaClienteId == id && x.InquilinoId == usercontodo.Inquilino.InquilinoId);

            if (nota == null)
            {
                // A missing note answers 204, the same as a successful delete, so repeating the
                // request gives the same result.
                return NoContent();
            }

            // Authorship is compared by user id, so another admin of the same tenant receives 400
            // and the note stays.
            if (nota.AutorUserId != user.Id)
            {
                return BadRequest("Solo el autor puede borrar esta nota");
            }

            context.Remove(nota);
            await context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Sets or clears the user who owns a customer of the caller's tenant.
        /// </summary>
        [HttpPut("propietario")]
        public async Task<ActionResult> PutPropietario(CambiarPropietarioClienteDTO dto)
        {
            var user = await _userManager.GetUserAsync(this.HttpContext.User);
            if (user == null)
            {
                string rs = "Sesión inválida, favor de iniciar sesión de nuevo";
                return BadRequest(rs);
            }

            var userconinquilino = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (userconinquilino.Inquilino == null)
            {
                string rs = "Este usuario no pertenece a ninguna Empresa";
                return BadRequest(rs);
            }
            Guid inquilinoId = userconinquilino.Inquilino.InquilinoId;

            // The customer is loaded tracked so that changing PropietarioUserId below is picked up
            // by SaveChangesAsync.
            var cliente = await context.Clientes
                .FirstOrDefaultAsync(x => x.ClienteId == dto.ClienteId && x.InquilinoId == inquilinoId);

            if (cliente == null)
            {
                return NotFound("No se encontró el cliente");
            }

            // A null, empty or whitespace PropietarioUserId clears the owner instead of being
            // validated.
            if (string.IsNullOrWhiteSpace(dto.PropietarioUserId))
            {
                cliente.PropietarioUserId = null;
            }
            else
            {
                // Validar que el nuevo propietario pertenezca al mismo inquilino
                var nuevoPropietario = await context.Users
                    .AnyAsync(u => u.Id == dto.PropietarioUserId && u.Inquilino.InquilinoId == inquilinoId);

                // The proposed owner must be a user whose tenant is the caller's; an unknown id
                // and a user of another tenant both get this 400.
                if (!nuevoPropietario)
                {
                    return BadRequest("El propietario seleccionado no es válido");
                }

                cliente.PropietarioUserId = dto.PropietarioUserId;
            }

            // The single tracked change, either the cleared or the new owner, is written here; no
            // body is returned.
            await context.SaveChangesAsync();

            return NoContent();
        }
    }
}
