/*
 * Serves an admin-only, Bearer-authenticated API for a tenant's task board of "pendientes":
 * reading the board, creating, editing, changing state and deleting items. Every action first
 * resolves the caller's tenant through InquilinoActualAsync, then filters lookups by that
 * InquilinoId or stamps it on new rows, so ids from another tenant come back as NotFound. Reading
 * the board also writes: it first creates "Pagar" items for recurring services due this month that
 * are not paid and not already tracked. Marking a recurring item done spawns its next occurrence,
 * and deleting an item linked to an order marks it done instead.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Server.Controllers.Pendientes
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class PendienteController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<Brimezo.Server.Contexts.ApplicationUser> _userManager;
        public PendienteController(ApplicationDbContext context, UserManager<Brimezo.Server.Contexts.ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        /// <summary>
        /// Gets the signed-in user from UserManager, then reloads that user from the context with
        /// its Inquilino navigation to read the tenant id; returns the tenant id together with the
        /// user id.
        /// </summary>
        private async Task<(Guid InquilinoId, string UserId)> InquilinoActualAsync()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var u = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
            return (u.Inquilino.InquilinoId, user.Id);
        }

        [HttpGet("board")]
        public async Task<ActionResult<List<PendienteDTO>>> GetBoard()
        {
            var (inquilinoId, userId) = await InquilinoActualAsync();
            // Generation runs before the query so items created for this month's services already
            // appear in this same response.
            await GenerarPendientesDeServiciosAsync(inquilinoId, userId);

            // Los terminados solo se muestran si se completaron en los últimos 14 días.
            var hoy = DateTime.Now.Date;
            // Example: on the 20th the cutoff is midnight of the 6th, so items done on or after
            // the 6th still show and older ones are hidden; items in any other state show however
            // old they are.
            var corteHechas = hoy.AddDays(-14);
            // Items without a due date sort as DateTime.MaxValue, so they come after all dated
            // items; ties are ordered by creation time. The employee name is Nombre plus
            // Ap_Paterno, trimmed.
            var lista = await context.Pendientes
                .Where(x => x.InquilinoId == inquilinoId
                    && (x.Estado != EstadoPendiente.Hecha || x.FechaCompletado >= corteHechas))
                .Select(x => new PendienteDTO
                {
                    PendienteId = x.PendienteId,
                    Titulo = x.Titulo,
                    Descripcion = x.Descripcion,
                    Estado = x.Estado,
                    Recurrencia = x.Recurrencia,
                    FechaVencimiento = x.FechaVencimiento,
                    FechaCreacion = x.FechaCreacion,
                    FechaCompletado = x.FechaCompletado,
                    EmpleadoId = x.EmpleadoId,
                    EmpleadoNombre = x.Empleado != null ? (x.Empleado.Nombre + " " + x.Empleado.Ap_Paterno).Trim() : null,
                    ServicioRecurrenteId = x.ServicioRecurrenteId,
                    ServicioNombre = x.ServicioRecurrente != null ? x.ServicioRecurrente.Nombre : null,
                    OrdenId = x.OrdenId
                })
                .OrderBy(x => x.FechaVencimiento ?? DateTime.MaxValue).ThenBy(x => x.FechaCreacion)
                .ToListAsync();

            return lista;
        }

        // Crea un pendiente por cada servicio recurrente que corresponda al periodo actual
        // y aún no tenga pendiente en ese periodo.
        private async Task GenerarPendientesDeServiciosAsync(Guid inquilinoId, string userId)
        {
            // The period is the calendar month of the server's local date, and each generated item
            // is tagged with that year and month.
            var hoy = DateTime.Today;
            var anio = hoy.Year;
            var mes = hoy.Month;

            var servicios = await context.ServiciosRecurrentes
                .Where(s => s.InquilinoId == inquilinoId).ToListAsync();

            // Half-open month window: for March it takes invoices due from 1 March inclusive up to
            // 1 April exclusive; cancelled expenses are excluded.
            var inicio = new DateTime(anio, mes, 1);
            var fin = inicio.AddMonths(1);
            var gastosPeriodo = await context.GastosFacturas
                .Include(g => g.Factura).ThenInclude(f => f.CuentaPorPagar)
                .Where(g => g.InquilinoId == inquilinoId && !g.Anulada
                    && g.Factura.FechaVencimiento >= inicio && g.Factura.FechaVencimiento < fin)
                .ToListAsync();

            // Servicios YA PAGADOS este periodo (registrados en ServicioPago).
            var pagadosPeriodo = await context.ServicioPagos
                .Where(p => p.InquilinoId == inquilinoId && p.Anio == anio && p.Mes == mes)
                .Select(p => p.ServicioRecurrenteId)
                .ToListAsync();
            // Service ids that already have an item for this period in any state, so a service
            // gets at most one generated item per month from this loop.
            var existentes = await context.Pendientes.Where(p => p.InquilinoId == inquilinoId
                && p.PeriodoAnio == anio && p.PeriodoMes == mes).Select(p => p.ServicioRecurrenteId).ToListAsync();

            foreach (var s in servicios.Where(x => !existentes.Contains(x.ServicioRecurrenteId)))
            {
                // Counts as paid only when the service has at least one invoice expense this month
                // and every linked payable has a zero supplier balance; a service with no invoices
                // this month is not skipped here.
                var regs = gastosPeriodo.Where(f => f.ServicioRecurrenteId == s.ServicioRecurrenteId).ToList();
                if (regs.Count > 0 && regs.All(f => f.Factura.CuentaPorPagar.Saldo_Proveedor == 0)) continue; // pagado
                if (!Brimezo.Shared.Gastos.CalculoGastos.Corresponde(s, anio, mes)) continue; // no aplica este mes

                // Si ya está pagado este periodo se omite
                // (queda registrado en ServicioPago aunque el pendiente se haya borrado).
                if (pagadosPeriodo.Contains(s.ServicioRecurrenteId)) continue;

                // Joins Proveedor and Referencia with " — ", dropping blank parts: only Proveedor
                // "X" gives "X", and two blanks give an empty string, which is stored as a null
                // description.
                var ref_ = string.Join(" — ", new[] { s.Proveedor, s.Referencia }.Where(x => !string.IsNullOrWhiteSpace(x)));
                // The due day clamps DiaLimitePago to the month length, so a limit of 31 becomes
                // the 28th in a 28-day February. Recurrence is Ninguna, so completing it never
                // clones it; the period fields are what the existentes query matches on later.
                var pendiente = new Pendiente
                {
                    PendienteId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    Titulo = "Pagar " + s.Nombre,
                    Descripcion = string.IsNullOrWhiteSpace(ref_) ? null : ref_,
                    Estado = EstadoPendiente.Pendiente,
                    Recurrencia = RecurrenciaPendiente.Ninguna,
                    FechaVencimiento = new DateTime(anio, mes, Math.Min(s.DiaLimitePago, DateTime.DaysInMonth(anio, mes))),
                    FechaCreacion = DateTime.Now,
                    CreadoPorUserId = userId,
                    EmpleadoId = s.EmpleadoId,
                    ServicioRecurrenteId = s.ServicioRecurrenteId,
                    PeriodoAnio = anio,
                    PeriodoMes = mes
                };
                context.Pendientes.Add(pendiente);
                // Each item is saved on its own; if that save throws DbUpdateException the entity
                // is detached so later saves in the loop don't retry it, and the loop goes on with
                // the next service.
                try { await context.SaveChangesAsync(); }
                catch (DbUpdateException) { context.Entry(pendiente).State = EntityState.Detached; }
            }
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Pendiente pendiente)
        {
            var (inquilinoId, userId) = await InquilinoActualAsync();
            if (string.IsNullOrWhiteSpace(pendiente.Titulo))
                return BadRequest("El título es requerido");

            // A client-supplied id is kept unless it is Guid.Empty. The tenant, creation time,
            // completion time and creator below are always set by the server, replacing anything
            // the client sent.
            pendiente.PendienteId = pendiente.PendienteId == Guid.Empty ? Guid.NewGuid() : pendiente.PendienteId;
            pendiente.InquilinoId = inquilinoId;
            pendiente.FechaCreacion = DateTime.Now;
            pendiente.FechaCompletado = null;
            pendiente.CreadoPorUserId = userId;

            // Solo persistir la FK del empleado; evitar que EF intente insertar/actualizar el empleado completo
            if (pendiente.Empleado != null)
            {
                // The nested Empleado's id wins over any EmpleadoId sent directly; with no nested
                // Empleado the sent EmpleadoId is kept.
                pendiente.EmpleadoId = pendiente.Empleado.EmpleadoId;
            }
            // Clearing both navigations means Add inserts only the Pendiente row and the relations
            // are carried by their foreign keys.
            pendiente.Empleado = null;
            pendiente.ServicioRecurrente = null;

            context.Pendientes.Add(pendiente);
            await context.SaveChangesAsync();
            return pendiente.PendienteId;
        }

        [HttpPut]
        public async Task<ActionResult> Put(Pendiente pendiente)
        {
            var (inquilinoId, _) = await InquilinoActualAsync();
            // The tenant filter makes an id belonging to another tenant return NotFound, and that
            // check runs before title validation.
            var actual = await context.Pendientes
                .FirstOrDefaultAsync(x => x.PendienteId == pendiente.PendienteId && x.InquilinoId == inquilinoId);
            if (actual == null)
                return NotFound();

            if (string.IsNullOrWhiteSpace(pendiente.Titulo))
                return BadRequest("El título es requerido");

            // Only these fields are copied; Estado, creation and completion times, service link
            // and order link stay as stored, and state changes go through CambiarEstado.
            actual.Titulo = pendiente.Titulo;
            actual.Descripcion = pendiente.Descripcion;
            actual.Recurrencia = pendiente.Recurrencia;
            actual.FechaVencimiento = pendiente.FechaVencimiento;
            actual.EmpleadoId = pendiente.Empleado != null ? pendiente.Empleado.EmpleadoId : pendiente.EmpleadoId;

            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpPut("estado")]
        public async Task<ActionResult> CambiarEstado(CambiarEstadoPendienteDTO dto)
        {
            var (inquilinoId, _) = await InquilinoActualAsync();
            var pendiente = await context.Pendientes
                .FirstOrDefaultAsync(x => x.PendienteId == dto.PendienteId && x.InquilinoId == inquilinoId);
            if (pendiente == null)
                return NotFound();

            var estadoPrevio = pendiente.Estado;
            pendiente.Estado = dto.Estado;

            // Only a transition into Hecha stamps the time and clones, so sending Hecha again for
            // an item already done keeps the first timestamp and creates no second successor.
            if (dto.Estado == EstadoPendiente.Hecha && estadoPrevio != EstadoPendiente.Hecha)
            {
                // Registra cuándo se completó: es lo que gobierna su vigencia en la lista.
                pendiente.FechaCompletado = DateTime.Now;

                // Recurrencia: al completar, clona el siguiente pendiente en estado Pendiente
                if (pendiente.Recurrencia != RecurrenciaPendiente.Ninguna)
                {
                    // Falls back to today when there is no due date. Semanal adds 7 days and any
                    // other non-Ninguna recurrence adds one month; AddMonths clamps, so a monthly
                    // item due on the 31st of January moves to the last day of February.
                    var baseFecha = pendiente.FechaVencimiento ?? DateTime.Now.Date;
                    DateTime siguienteFecha = pendiente.Recurrencia == RecurrenciaPendiente.Semanal
                        ? baseFecha.AddDays(7)
                        : baseFecha.AddMonths(1);

                    // The successor copies the service link but not PeriodoAnio/PeriodoMes or
                    // OrdenId.
                    var siguiente = new Pendiente
                    {
                        PendienteId = Guid.NewGuid(),
                        InquilinoId = inquilinoId,
                        Titulo = pendiente.Titulo,
                        Descripcion = pendiente.Descripcion,
                        Estado = EstadoPendiente.Pendiente,
                        Recurrencia = pendiente.Recurrencia,
                        FechaVencimiento = siguienteFecha,
                        FechaCreacion = DateTime.Now,
                        CreadoPorUserId = pendiente.CreadoPorUserId,
                        EmpleadoId = pendiente.EmpleadoId,
                        ServicioRecurrenteId = pendiente.ServicioRecurrenteId
                    };
                    // Skips the clone when a matching item (same title, recurrence, next due date
                    // and service, other than this one) already exists, so toggling done, undone
                    // and done again does not add a second successor.
                    var yaExiste = await context.Pendientes.AnyAsync(x => x.InquilinoId == inquilinoId
                        && x.PendienteId != pendiente.PendienteId
                        && x.Titulo == pendiente.Titulo
                        && x.Recurrencia == pendiente.Recurrencia
                        && x.FechaVencimiento == siguienteFecha
                        && x.ServicioRecurrenteId == pendiente.ServicioRecurrenteId);
                    if (!yaExiste)
                        context.Pendientes.Add(siguiente);
                }
            }
            else if (dto.Estado != EstadoPendiente.Hecha)
            {
                // Leaving Hecha clears the completion time, so the item shows on the board again
                // whatever its age.
                pendiente.FechaCompletado = null;
            }

            // One save persists the state change and any successor together.
            await context.SaveChangesAsync();
            return NoContent();
        }

        [HttpDelete("{id:guid}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var (inquilinoId, _) = await InquilinoActualAsync();
            var pendiente = await context.Pendientes
                .FirstOrDefaultAsync(x => x.PendienteId == id && x.InquilinoId == inquilinoId);
            if (pendiente == null)
                return NotFound();

            // Check-off: si viene de una orden, solo se marca completado (NO se borra).
            if (pendiente.OrdenId != null)
            {
                // Order-linked items are only marked done with a timestamp, so they stay stored
                // and leave the board once older than the 14-day window.
                pendiente.Estado = EstadoPendiente.Hecha;
                pendiente.FechaCompletado = DateTime.Now;
            }
            else
            {
                // Removing a service-generated item frees its month, so the next board load can
                // create it again unless ServicioPago records the payment or its invoices are
                // settled.
                context.Pendientes.Remove(pendiente);
            }

            await context.SaveChangesAsync();
            return NoContent();
        }
    }
}
