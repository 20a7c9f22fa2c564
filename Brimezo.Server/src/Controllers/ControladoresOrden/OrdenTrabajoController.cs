/*
 * Serves the work-order API for one or more tenants: a paged list, a pipeline board, order detail
 * with its interactions, create, update, status and assignee changes, logged interactions,
 * WhatsApp sending and conversation lists, retry and download of interaction attachments, and soft
 * cancellation. Nearly every action first calls ContextoUsuarioAsync to get the signed-in user's
 * current tenant and every tenant they may act on. It then checks the target order's InquilinoId
 * against that list before it reads or writes. Folios come from IFolioService, WhatsApp delivery
 * and accounts from IWhatsAppSender, and attachment bytes from ArchivosRepositorio.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Folios;
using Brimezo.Server.Services.WhatsApp;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    /// <summary>
    /// Every action needs a bearer-authenticated user in the admin role. The primary-constructor
    /// dependencies are shared by all actions in the request, so changes made through context in
    /// one action are saved by that action's own SaveChangesAsync.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(Roles = "admin", AuthenticationSchemes = "Bearer")]
    public class OrdenTrabajoController(ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        IWhatsAppSender whatsApp,
        IFolioService folios) : Controller
    {
        [HttpGet]
        public async Task<ActionResult<List<OrdenTrabajo>>> Get([FromQuery] PaginacionDTO paginacion)
        {
            // Unlike the other actions, this list is limited to the user's current tenant only,
            // with no extra authorized companies. The user row is reloaded with its Inquilino
            // because GetUserAsync does not include that navigation.
            var user = await userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefault();
            var queryable = context.OrdenesTrabajo.AsQueryable()
                .Include(x => x.Cliente)
                .Include(x => x.Orden)
                .Where(x => x.InquilinoId == usercontodo!.Inquilino!.InquilinoId)
                .AsQueryable();
            // The headers are computed from the unpaged, filtered query, so the total count covers
            // every matching order and not just the page being returned.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            // The newest folio comes first, and Paginar then cuts the requested page from that
            // ordering.
            return await queryable.OrderByDescending(x => x.Folio).Paginar(paginacion).ToListAsync();
        }

        [HttpGet("board")]
        public async Task<ActionResult<List<OrdenTrabajoPipelineDTO>>> GetBoard()
        {
            var contexto = await ContextoUsuarioAsync();
            // A null context means either no user could be resolved from the token or the user has
            // no current tenant.
            if (contexto == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            var inquilinoIds = contexto.Value.InquilinoIds;

            // Returns at most the 300 most recently created orders across all authorized tenants.
            // Company name, assignee name and assignee email are correlated subqueries, so they
            // resolve to null when the id matches nothing. The nullable casts on the latest
            // interaction's date and channel make an order with no interactions show null instead
            // of a default date or the first enum value.
            return await context.OrdenesTrabajo.AsNoTracking()
                .Where(x => inquilinoIds.Contains(x.InquilinoId))
                .OrderByDescending(x => x.FechaCreacion)
                .Take(300)
                .Select(x => new OrdenTrabajoPipelineDTO
                {
                    OrdenTrabajoId = x.OrdenTrabajoId,
                    Folio = x.Folio,
                    InquilinoId = x.InquilinoId,
                    EmpresaNombre = context.Inquilinos.Where(i => i.InquilinoId == x.InquilinoId).Select(i => i.TituloEmpresa).FirstOrDefault(),
                    ClienteId = x.ClienteId,
                    ClienteNombre = x.Cliente != null ? x.Cliente.Nombre : null,
                    NombreContacto = x.NombreContacto,
                    TelefonoContacto = x.TelefonoContacto,
                    Asunto = x.Asunto,
                    Estado = x.Estado,
                    Cancelada = x.Cancelada,
                    AsignadoUserId = x.AsignadoUserId,
                    AsignadoNombre = context.Users.Where(u => u.Id == x.AsignadoUserId)
                        .Select(u => (u.Nombre + " " + u.ApellidoPaterno).Trim()).FirstOrDefault(),
                    AsignadoEmail = context.Users.Where(u => u.Id == x.AsignadoUserId)
                        .Select(u => u.Email).FirstOrDefault(),
                    FechaCreacion = x.FechaCreacion,
                    UltimaInteraccionFecha = x.Interacciones.OrderByDescending(i => i.Fecha).Select(i => (DateTime?)i.Fecha).FirstOrDefault(),
                    UltimoCanal = x.Interacciones.OrderByDescending(i => i.Fecha).Select(i => (CanalInteraccion?)i.Canal).FirstOrDefault()
                })
                .ToListAsync();
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<OrdenTrabajo>> Get(Guid id)
        {
            var contexto = await ContextoUsuarioAsync();
            if (contexto == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            // Interactions load newest first through the ordered Include, and that order is what
            // the client receives.
            var ot = await context.OrdenesTrabajo
                .Include(x=>x.Cliente)
                .Include(x=>x.Orden)
                .Include(x=>x.Interacciones!.OrderByDescending(i=>i.Fecha))
                .FirstOrDefaultAsync(x=>x.OrdenTrabajoId==id);
            if (ot == null) return NotFound();
            // Existence is checked before ownership, so an unknown id gives 404 while another
            // tenant's order gives 403.
            if (!contexto.Value.InquilinoIds.Contains(ot.InquilinoId)) return Forbid();
            // Cada mensaje ya vinculado a un embarque lleva su etiqueta (no se guarda en la interacción).
            var etiquetas = await (from v in context.EmbarqueVinculos
                                   join e in context.Embarques on v.EmbarqueId equals e.Id
                                   join i in context.OrdenTrabajoInteracciones on v.InteraccionId equals i.OrdenTrabajoInteraccionId
                                   where i.OrdenTrabajoId == id
                                   select new { v.InteraccionId, Embarque = new EmbarqueEtiquetaDTO { Id = e.Id, Version = e.Version, Tipo = e.Tipo, Paqueteria = e.Paqueteria, Proveedor = e.Proveedor, CodigoRastreo = e.CodigoRastreo } })
                                  .ToListAsync();
            // Labels are matched in memory by interaction id, and an interaction with no link
            // keeps a null Embarque. If one interaction is linked to two shipments, the first row
            // returned by the join wins.
            foreach (var interaccion in ot.Interacciones!)
                interaccion.Embarque = etiquetas.FirstOrDefault(x => x.InteraccionId == interaccion.OrdenTrabajoInteraccionId)?.Embarque;
            return ot;
        }

        [HttpPost]
        public async Task<ActionResult<string>> Post(OrdenTrabajo ot)
        {
            var contexto = await ContextoUsuarioAsync();
            if (contexto == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            // The tenant always comes from the session, so any InquilinoId sent by the client is
            // ignored.
            ot.InquilinoId = contexto.Value.InquilinoActual;
            ot.FechaCreacion = DateTime.Now;
            // Folios are numbered per tenant under the "OrdenTrabajo" key. The callback gives the
            // service that tenant's highest stored folio, or 0 when it has none.
            ot.Folio = await folios.SiguienteAsync(ot.InquilinoId, "OrdenTrabajo",
                async () => await context.OrdenesTrabajo.Where(x => x.InquilinoId == ot.InquilinoId).MaxAsync(x => (int?)x.Folio) ?? 0);
            // Navigation objects are reduced to their ids. Without this, Add would also try to
            // insert the posted Cliente or Orden graph as new rows.
            if (ot.Cliente != null) ot.ClienteId = ot.Cliente.ClienteId;
            ot.Cliente = null!;
            if (ot.Orden != null)
            {
                ot.OrdenId = ot.Orden.OrdenId;
                ot.Orden = null!;
            }
            // The referenced client, and on the next line the referenced order, must exist in the
            // same tenant. Otherwise the request is refused with 403, which also covers ids that
            // do not exist at all.
            if (ot.ClienteId != null && !await context.Clientes.AnyAsync(x => x.ClienteId == ot.ClienteId && x.InquilinoId == ot.InquilinoId)) return Forbid();
            if (ot.OrdenId != null && !await context.Ordenes.AnyAsync(x => x.OrdenId == ot.OrdenId && x.InquilinoId == ot.InquilinoId)) return Forbid();
            // Interactions are never created with the order. They are added only through the
            // interaction and WhatsApp endpoints.
            ot.Interacciones = null!;
            context.Add(ot);
            await context.SaveChangesAsync();
            // The new id is returned as a string, which matches the ActionResult<string>
            // signature.
            return ot.OrdenTrabajoId.ToString();
        }

        [HttpPut]
        public async Task<ActionResult> Put(OrdenTrabajo ot)
        {
            var contexto = await ContextoUsuarioAsync();
            if (contexto == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            // The stored tenant is read without tracking. Otherwise the tracked copy would
            // conflict with the detached posted entity when Update attaches it below.
            var inquilinoActual = await context.OrdenesTrabajo
                .AsNoTracking()
                .Where(x => x.OrdenTrabajoId == ot.OrdenTrabajoId)
                .Select(x => x.InquilinoId)
                .FirstOrDefaultAsync();
            // With no matching row, FirstOrDefaultAsync yields Guid.Empty, which is treated as not
            // found.
            if (inquilinoActual == default) return NotFound();
            if (!contexto.Value.InquilinoIds.Contains(inquilinoActual)) return Forbid();

            // Forcing the stored tenant means an update cannot move an order into another company,
            // even one the user is authorized for.
            ot.InquilinoId = inquilinoActual;
            if (ot.Cliente != null) ot.ClienteId = ot.Cliente.ClienteId;
            ot.Cliente = null!;
            if (ot.Orden != null)
            {
                ot.OrdenId = ot.Orden.OrdenId;
                ot.Orden = null!;
            }
            if (ot.ClienteId != null && !await context.Clientes.AnyAsync(x => x.ClienteId == ot.ClienteId && x.InquilinoId == ot.InquilinoId)) return Forbid();
            if (ot.OrdenId != null && !await context.Ordenes.AnyAsync(x => x.OrdenId == ot.OrdenId && x.InquilinoId == ot.InquilinoId)) return Forbid();
            ot.Interacciones = null!;
            // Update marks every scalar property as modified. Each column is therefore written
            // from the posted object, including Folio and FechaCreacion, so values the client
            // leaves out are stored as their defaults.
            context.Update(ot);
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPut("estado")]
        public async Task<ActionResult> PutEstado(CambiarEstadoOrdenTrabajoDTO dto)
        {
            var contexto = await ContextoUsuarioAsync();
            if (contexto == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            var ot = await context.OrdenesTrabajo.FirstOrDefaultAsync(x => x.OrdenTrabajoId == dto.OrdenTrabajoId);
            if (ot == null) return NotFound();
            if (!contexto.Value.InquilinoIds.Contains(ot.InquilinoId)) return Forbid();
            ot.Estado = dto.Estado;
            // Cancelada follows Estado both ways: setting any other state clears the flag. For
            // example, Cancelada back to an open state sets Cancelada to false.
            ot.Cancelada = dto.Estado == EstadoOrdenTrabajo.Cancelada;
            // The order is tracked, so only the changed columns are written.
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPut("asignar")]
        public async Task<ActionResult> PutAsignar(AsignarOrdenTrabajoDTO dto)
        {
            var contexto = await ContextoUsuarioAsync();
            if (contexto == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            var ot = await context.OrdenesTrabajo.FirstOrDefaultAsync(x => x.OrdenTrabajoId == dto.OrdenTrabajoId);
            if (ot == null) return NotFound();
            if (!contexto.Value.InquilinoIds.Contains(ot.InquilinoId)) return Forbid();
            // A blank or whitespace-only id unassigns the order by storing null instead of an
            // empty string.
            ot.AsignadoUserId = string.IsNullOrWhiteSpace(dto.AsignadoUserId) ? null : dto.AsignadoUserId;
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPost("interaccion")]
        public async Task<ActionResult<Guid>> PostInteraccion(NuevaInteraccionDTO dto)
        {
            var contexto = await ContextoUsuarioAsync();
            if (contexto == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            var ot = await context.OrdenesTrabajo.FirstOrDefaultAsync(x => x.OrdenTrabajoId == dto.OrdenTrabajoId);
            if (ot == null) return NotFound();
            if (!contexto.Value.InquilinoIds.Contains(ot.InquilinoId)) return Forbid();
            // Content is validated only after the ownership check, so an empty message on a
            // foreign order still returns 403.
            if (string.IsNullOrWhiteSpace(dto.Contenido)) return BadRequest("El contenido de la interacción es requerido");
            // The author always comes from the session, and Fecha uses server local time, as the
            // other local timestamps in this controller do.
            var interaccion = new OrdenTrabajoInteraccion
            {
                OrdenTrabajoInteraccionId = Guid.NewGuid(),
                OrdenTrabajoId = ot.OrdenTrabajoId,
                Fecha = DateTime.Now,
                Canal = dto.Canal,
                Direccion = dto.Direccion,
                Contenido = dto.Contenido,
                AutorUserId = contexto.Value.UserId
            };
            context.OrdenTrabajoInteracciones.Add(interaccion);
            await context.SaveChangesAsync();
            return interaccion.OrdenTrabajoInteraccionId;
        }

        [HttpPost("interaccion/{interaccionId:guid}/reintentar-adjunto")]
        public async Task<ActionResult> ReintentarAdjunto(Guid interaccionId)
        {
            var ctx = await ContextoUsuarioAsync();
            // This action answers a missing session with 403, where the sibling actions return
            // 400.
            if (ctx == null) return Forbid();
            var interaccion = await context.OrdenTrabajoInteracciones.AsNoTracking()
                .Include(x => x.OrdenTrabajo)
                .SingleOrDefaultAsync(x => x.OrdenTrabajoInteraccionId == interaccionId);
            if (interaccion == null) return NotFound();
            if (!ctx.Value.InquilinoIds.Contains(interaccion.OrdenTrabajo!.InquilinoId)) return Forbid();
            // A retry needs an external message id and an origin tenant equal to the order's
            // tenant; any other case returns 409 without touching the row.
            if (interaccion.MensajeExternoId == null || interaccion.OrigenInquilinoId != interaccion.OrdenTrabajo!.InquilinoId)
                return Conflict("Origen pendiente de conciliación.");
            // The reset is one conditional UPDATE. It applies only while the row still has no file
            // and is in the Error state, then clears the attempt counter, reservation and last
            // error and schedules the next download for now. Because the condition is evaluated
            // inside the statement, a row that a downloader has meanwhile reserved or completed is
            // left alone.
            var filas = await context.OrdenTrabajoInteracciones
                .Where(x => x.OrdenTrabajoInteraccionId == interaccionId && x.ArchivoId == null
                    && x.EstadoAdjunto == EstadoAdjuntoWhatsApp.Error)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.EstadoAdjunto, EstadoAdjuntoWhatsApp.Pendiente)
                    .SetProperty(x => x.DescargaIntentos, 0)
                    .SetProperty(x => x.DescargaSiguienteUtc, DateTime.UtcNow)
                    .SetProperty(x => x.DescargaReservaUtc, (DateTime?)null)
                    .SetProperty(x => x.DescargaReservaId, (Guid?)null)
                    .SetProperty(x => x.DescargaError, (string?)null)
                    .SetProperty(x => x.ModificadoUtc, DateTime.UtcNow));
            // Zero affected rows means the attachment was no longer in Error or already had a
            // file, which is reported as 409.
            return filas != 1 ? Conflict("La descarga ya está en curso o disponible.") : NoContent();
        }

        [HttpGet("interaccion/{interaccionId:guid}/adjunto")]
        public async Task<ActionResult<InteraccionAdjuntoDTO>> GetAdjunto(Guid interaccionId)
        {
            var ctx = await ContextoUsuarioAsync();
            if (ctx == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            var interaccion = await context.OrdenTrabajoInteracciones
                .AsNoTracking()
                .Include(x => x.OrdenTrabajo)
                .FirstOrDefaultAsync(x => x.OrdenTrabajoInteraccionId == interaccionId);
            // A missing interaction, one without a stored file, or one whose order failed to load
            // all return 404.
            if (interaccion?.ArchivoId == null || interaccion.OrdenTrabajo == null) return NotFound();
            if (!ctx.Value.InquilinoIds.Contains(interaccion.OrdenTrabajo.InquilinoId)) return Forbid();

            var archivo = ArchivosRepositorio.ObtenerArchivo(interaccion.ArchivoId.Value);
            // A missing or zero-length file is reported as not found rather than returned empty.
            if (archivo?.ArchivoEnBytes == null || archivo.ArchivoEnBytes.Length == 0) return NotFound();
            // Ownership is checked twice: once on the order and once on the stored file's own
            // tenant.
            if (archivo.InquilinoId != interaccion.OrdenTrabajo.InquilinoId) return Forbid();

            return new InteraccionAdjuntoDTO
            {
                OrdenTrabajoInteraccionId = interaccion.OrdenTrabajoInteraccionId,
                Nombre = interaccion.ArchivoNombre ?? archivo.NombreArchivo,
                Tipo = string.IsNullOrWhiteSpace(interaccion.ArchivoTipo) ? "application/octet-stream" : interaccion.ArchivoTipo!,
                ContenidoBase64 = Convert.ToBase64String(archivo.ArchivoEnBytes)
            };
        }

        [HttpGet("whatsapp/cuentas/{ordenTrabajoId:guid}")]
        public async Task<ActionResult<List<WhatsAppCuentaDTO>>> GetWhatsAppCuentas(Guid ordenTrabajoId)
        {
            var ctx = await ContextoUsuarioAsync();
            if (ctx == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            // The cast to Guid? makes a missing order come back as null instead of Guid.Empty.
            var inquilinoId = await context.OrdenesTrabajo.AsNoTracking()
                .Where(x => x.OrdenTrabajoId == ordenTrabajoId).Select(x => (Guid?)x.InquilinoId).FirstOrDefaultAsync();
            if (inquilinoId == null) return NotFound();
            if (!ctx.Value.InquilinoIds.Contains(inquilinoId.Value)) return Forbid();
            // Accounts are listed for the order's tenant, not the user's current tenant, so the
            // list matches the company that would send the message.
            return whatsApp.ObtenerCuentas(inquilinoId.Value)
                .Select(x => new WhatsAppCuentaDTO { Key = x.Key, Nombre = x.Nombre }).ToList();
        }

        [HttpGet("whatsapp/conversaciones")]
        public async Task<ActionResult<List<WhatsAppConversacionDTO>>> GetWhatsAppConversaciones()
        {
            var ctx = await ContextoUsuarioAsync();
            if (ctx == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            var inquilinoIds = ctx.Value.InquilinoIds;
            // Only orders with at least one WhatsApp interaction are included, and every "last"
            // field looks only at WhatsApp interactions. FechaActualizacion is the largest per-row
            // value of ModificadoUtc, falling back to Fecha when ModificadoUtc is null. The result
            // is sorted by last message date and cut to 300 after projection.
            return await context.OrdenesTrabajo.AsNoTracking()
                .Where(x => inquilinoIds.Contains(x.InquilinoId)
                    && x.Interacciones!.Any(i => i.Canal == CanalInteraccion.WhatsApp))
                .Select(x => new WhatsAppConversacionDTO
                {
                    OrdenTrabajoId = x.OrdenTrabajoId,
                    Folio = x.Folio,
                    InquilinoId = x.InquilinoId,
                    EmpresaNombre = context.Inquilinos.Where(i => i.InquilinoId == x.InquilinoId).Select(i => i.TituloEmpresa).FirstOrDefault(),
                    ContactoNombre = x.Cliente != null && !string.IsNullOrWhiteSpace(x.Cliente.Nombre)
                        ? x.Cliente.Nombre
                        : x.NombreContacto,
                    Telefono = x.TelefonoContacto,
                    Asunto = x.Asunto,
                    Estado = x.Estado,
                    FechaUltimoMensaje = x.Interacciones!.Where(i => i.Canal == CanalInteraccion.WhatsApp)
                        .OrderByDescending(i => i.Fecha).Select(i => (DateTime?)i.Fecha).FirstOrDefault(),
                    UltimoMensaje = x.Interacciones!.Where(i => i.Canal == CanalInteraccion.WhatsApp)
                        .OrderByDescending(i => i.Fecha).Select(i => i.Contenido).FirstOrDefault(),
                    UltimaDireccion = x.Interacciones!.Where(i => i.Canal == CanalInteraccion.WhatsApp)
                        .OrderByDescending(i => i.Fecha).Select(i => (DireccionInteraccion?)i.Direccion).FirstOrDefault(),
                    FechaActualizacion = x.Interacciones!.Where(i => i.Canal == CanalInteraccion.WhatsApp)
                        .Max(i => i.ModificadoUtc ?? (DateTime?)i.Fecha),
                    TotalMensajes = x.Interacciones!.Count(i => i.Canal == CanalInteraccion.WhatsApp)
                })
                .OrderByDescending(x => x.FechaUltimoMensaje)
                .Take(300)
                .ToListAsync();
        }

        [HttpPost("whatsapp")]
        public async Task<ActionResult> PostWhatsApp(EnviarWhatsAppOrdenTrabajoDTO dto)
        {
            var ctx = await ContextoUsuarioAsync();
            if (ctx == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            var ot = await context.OrdenesTrabajo.Include(x => x.Cliente)
                .FirstOrDefaultAsync(x => x.OrdenTrabajoId == dto.OrdenTrabajoId);
            if (ot == null) return NotFound();
            if (!ctx.Value.InquilinoIds.Contains(ot.InquilinoId)) return Forbid();
            if (string.IsNullOrWhiteSpace(dto.Mensaje)) return BadRequest("El mensaje es requerido");
            // The phone number is chosen in order: the one in the request, then the order's
            // contact phone, then the client's mobile.
            var telefono = !string.IsNullOrWhiteSpace(dto.Telefono) ? dto.Telefono
                : !string.IsNullOrWhiteSpace(ot.TelefonoContacto) ? ot.TelefonoContacto
                : ot.Cliente?.Celular;
            if (string.IsNullOrWhiteSpace(telefono)) return BadRequest("No hay un teléfono para enviar el WhatsApp");

            // The message is sent before anything is stored, and the send is cancelled if the HTTP
            // request is aborted.
            var (ok, mensaje) = await whatsApp.EnviarTextoAsync(ot.InquilinoId, dto.CuentaKey, telefono, dto.Mensaje, HttpContext.RequestAborted);
            // The sender's own error text is appended to the 400 response.
            if (!ok) return BadRequest("No se pudo enviar el WhatsApp. " + mensaje);

            // The interaction is recorded only after a successful send. If the save below fails,
            // the message has already been delivered with no stored interaction.
            context.OrdenTrabajoInteracciones.Add(new OrdenTrabajoInteraccion
            {
                OrdenTrabajoInteraccionId = Guid.NewGuid(),
                OrdenTrabajoId = ot.OrdenTrabajoId,
                Fecha = DateTime.Now,
                Canal = CanalInteraccion.WhatsApp,
                Direccion = DireccionInteraccion.Saliente,
                Contenido = dto.Mensaje,
                AutorUserId = ctx.Value.UserId,
                ContactoTelefono = telefono
            });
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var contexto = await ContextoUsuarioAsync();
            if (contexto == null) return BadRequest("Sesión inválida o el usuario no pertenece a ninguna Empresa");
            // FindAsync returns an already tracked instance if there is one, without querying.
            var ot = await context.OrdenesTrabajo.FindAsync(id);
            if (ot == null) return NotFound();
            if (!contexto.Value.InquilinoIds.Contains(ot.InquilinoId)) return Forbid();
            // Deletion is a soft cancel: the row stays and is marked the same way PutEstado marks
            // Cancelada.
            ot.Cancelada = true;
            ot.Estado = EstadoOrdenTrabajo.Cancelada;
            await context.SaveChangesAsync();
            return NoContent();
        }

        /// <summary>
        /// Returns null when no user is resolved or the user has no current tenant. Otherwise it
        /// returns the user id, the current tenant, and the authorized tenant list, with the
        /// current tenant always first.
        /// </summary>
        private async Task<(string UserId, Guid InquilinoActual, List<Guid> InquilinoIds)?> ContextoUsuarioAsync()
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null) return null;
            // This lookup runs synchronously, unlike the async calls around it.
            var actual = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault()?.Inquilino?.InquilinoId;
            if (actual == null) return null;
            var ids = await EmpresasAutorizadasAsync(user.Id, actual.Value);
            return (user.Id, actual.Value, ids);
        }

        /// <summary>
        /// Starts with the current tenant and adds distinct active UsuarioEmpresas entries,
        /// skipping the current one to avoid a duplicate. Example: current A with active rows A, B,
        /// B gives [A, B].
        /// </summary>
        private async Task<List<Guid>> EmpresasAutorizadasAsync(string userId, Guid actual)
        {
            var ids = new List<Guid> { actual };
            // If the table does not exist, the user is limited to the current tenant. The check
            // runs a catalog query on every call.
            if (TablaUsuarioEmpresasExiste())
            {
                var extra = await context.UsuarioEmpresas.AsNoTracking()
                    .Where(x => x.UserId == userId && x.Activo).Select(x => x.InquilinoId).Distinct().ToListAsync();
                ids.AddRange(extra.Where(x => x != actual));
            }
            return ids;
        }

        /// <summary>
        /// This is a SQL Server catalog query that matches the table name in any schema. The Value
        /// alias is the column name EF Core expects when reading a scalar with SqlQueryRaw.
        /// </summary>
        private bool TablaUsuarioEmpresasExiste() => context.Database
            .SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM sys.tables WHERE name = 'UsuarioEmpresas'").AsEnumerable().FirstOrDefault() > 0;
    }
}
