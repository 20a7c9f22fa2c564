/*
 * Serves the task endpoints for the signed-in user's company: paged task lists, the detail of one
 * task, and changes to its status, progress, comments and assigned employees. Each action first
 * loads the current user with their tenant (Inquilino) and answers 401 when either is missing.
 * Tasks are then looked up only inside that tenant. Non-admins are mapped to an active employee
 * record and may only act on tasks assigned to that employee. Every change adds a TareaHistorial
 * entry to the same DbContext, so one SaveChangesAsync call persists the task change and its
 * history together.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Server.Controllers;

/// <summary>
/// Every action needs a bearer-authenticated caller; the admin role widens what the list and
/// permission checks allow and is required for reassignment.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer")]
public class WorkItemsController : ControllerBase
{
    /// <summary>
    /// Scoped per request, so entities loaded by the helpers stay tracked until the action's
    /// SaveChangesAsync.
    /// </summary>
    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> userManager;

    public WorkItemsController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
    {
        this.context = context;
        this.userManager = userManager;
    }

    [HttpGet]
    public async Task<ActionResult<PaginadorGenerico<WorkItemListadoDTO>>> Get(
        [FromQuery] PaginacionDTO paginacion,
        [FromQuery] EstadoTarea? estado,
        [FromQuery] PrioridadTarea? prioridad,
        [FromQuery] Guid? empleadoId,
        [FromQuery] string? busqueda)
    {
        var usuario = await ObtenerUsuarioActual();
        if (usuario?.Inquilino == null)
        {
            return Unauthorized();
        }

        // For non-admins, any empleadoId sent in the query is overwritten with their own employee
        // id, so they only ever list their own tasks; admins may filter by any employee or by
        // none.
        if (!User.IsInRole("admin"))
        {
            var empleadoActual = await ObtenerEmpleadoActual(usuario);
            if (empleadoActual == null)
            {
                // A user without a matching active employee gets an empty page rather than an
                // error.
                return CrearPaginaVacia(paginacion);
            }

            empleadoId = empleadoActual.EmpleadoId;
        }

        return await Consultar(usuario.Inquilino.InquilinoId, paginacion, estado, prioridad, empleadoId, busqueda);
    }

    [HttpGet("mis-tareas")]
    public async Task<ActionResult<PaginadorGenerico<WorkItemListadoDTO>>> GetMisTareas(
        [FromQuery] PaginacionDTO paginacion,
        [FromQuery] EstadoTarea? estado,
        [FromQuery] PrioridadTarea? prioridad,
        [FromQuery] string? busqueda)
    {
        var usuario = await ObtenerUsuarioActual();
        if (usuario?.Inquilino == null)
        {
            return Unauthorized();
        }

        var empleado = await ObtenerEmpleadoActual(usuario);

        if (empleado == null)
        {
            return CrearPaginaVacia(paginacion);
        }

        return await Consultar(usuario.Inquilino.InquilinoId, paginacion, estado, prioridad, empleado.EmpleadoId, busqueda);
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<WorkItemDetalleDTO>> Get(Guid id)
    {
        var usuario = await ObtenerUsuarioActual();
        if (usuario?.Inquilino == null)
        {
            return Unauthorized();
        }

        var tarea = await ObtenerTarea(id, usuario.Inquilino.InquilinoId);
        if (tarea == null)
        {
            return NotFound();
        }

        // The tenant filter in ObtenerTarea comes first, so a task of another company answers 404;
        // a task of the same company that isn't assigned to a non-admin answers 403.
        var puedeUsar = await PuedeUsarTarea(tarea, usuario);
        if (!puedeUsar)
        {
            return Forbid();
        }

        return new WorkItemDetalleDTO
        {
            Tarea = tarea,
            Asignados = tarea.EmpleadosAsignados
                .Where(x => x.Empleado != null)
                .Select(x => new EmpleadoAsignadoDTO
                {
                    EmpleadoId = x.EmpleadoId,
                    Nombre = NombreEmpleado(x.Empleado!)
                })
                .ToList(),
            Historial = tarea.Historial
                .OrderByDescending(x => x.Fecha)
                .ToList()
        };
    }

    [HttpPut("{id}/estado")]
    public async Task<ActionResult> CambiarEstado(Guid id, WorkItemEstadoDTO dto)
    {
        var usuario = await ObtenerUsuarioActual();
        if (usuario?.Inquilino == null)
        {
            return Unauthorized();
        }

        var tarea = await ObtenerTarea(id, usuario.Inquilino.InquilinoId);
        if (tarea == null)
        {
            return NotFound();
        }

        var puedeUsar = await PuedeUsarTarea(tarea, usuario);
        if (!puedeUsar)
        {
            return Forbid();
        }

        // The old value is captured before the change so the history entry can record both sides,
        // as enum names.
        var estadoAnterior = tarea.Estado;
        tarea.Estado = dto.Estado;
        tarea.UltimaModificacionPorUserId = usuario.Id;

        if (dto.Estado == EstadoTarea.Aceptada)
        {
            // This flag is only ever set here, never cleared, so it stays true after the task
            // moves on to other states.
            tarea.AceptarTarea = true;
        }

        // The start date is kept from the first time the task entered EnProceso; later returns to
        // that state don't move it.
        if (dto.Estado == EstadoTarea.EnProceso && !tarea.FechaInicio.HasValue)
        {
            tarea.FechaInicio = DateTime.Now;
        }

        if (dto.Estado == EstadoTarea.Bloqueada)
        {
            // The comment becomes the block reason, and may be null; completing the task below
            // clears it.
            tarea.MotivoBloqueo = dto.Comentario;
        }

        if (dto.Estado == EstadoTarea.Completada)
        {
            tarea.Progreso = 100;
            tarea.FechaCompletada = DateTime.Now;
            tarea.FechaFinal = DateTime.Now;
            tarea.MotivoBloqueo = null;
        }

        AgregarHistorial(tarea, usuario.Id, TipoEventoTarea.CambioEstado, estadoAnterior.ToString(), dto.Estado.ToString(), dto.Comentario);
        await context.SaveChangesAsync();

        return NoContent();
    }

    [HttpPut("{id}/progreso")]
    public async Task<ActionResult> CambiarProgreso(Guid id, WorkItemProgresoDTO dto)
    {
        var usuario = await ObtenerUsuarioActual();
        if (usuario?.Inquilino == null)
        {
            return Unauthorized();
        }

        var tarea = await ObtenerTarea(id, usuario.Inquilino.InquilinoId);
        if (tarea == null)
        {
            return NotFound();
        }

        var puedeUsar = await PuedeUsarTarea(tarea, usuario);
        if (!puedeUsar)
        {
            return Forbid();
        }

        // The range check comes after the permission check, so a caller without access gets 403
        // even for an out-of-range value.
        if (dto.Progreso < 0 || dto.Progreso > 100)
        {
            return BadRequest("El progreso debe estar entre 0 y 100.");
        }

        var progresoAnterior = tarea.Progreso;
        tarea.Progreso = dto.Progreso;
        tarea.UltimaModificacionPorUserId = usuario.Id;

        // Reaching 100 always completes the task. A lower value moves a not-started task
        // (NoAsignada, Asignada, Aceptada) to EnProceso; any other state is left as is, e.g. a
        // Bloqueada task set to 40 stays Bloqueada.
        if (dto.Progreso == 100)
        {
            tarea.Estado = EstadoTarea.Completada;
            tarea.FechaCompletada = DateTime.Now;
            tarea.FechaFinal = DateTime.Now;
        }
        else if (tarea.Estado == EstadoTarea.Nueva || tarea.Estado == EstadoTarea.Asignada || tarea.Estado == EstadoTarea.Aceptada)
        {
            tarea.Estado = EstadoTarea.EnProceso;
        }

        AgregarHistorial(tarea, usuario.Id, TipoEventoTarea.Progreso, progresoAnterior.ToString(), dto.Progreso.ToString(), dto.Comentario);
        await context.SaveChangesAsync();

        return NoContent();
    }

    [HttpPost("{id}/comentarios")]
    public async Task<ActionResult> Comentar(Guid id, WorkItemComentarioDTO dto)
    {
        var usuario = await ObtenerUsuarioActual();
        if (usuario?.Inquilino == null)
        {
            return Unauthorized();
        }

        var tarea = await ObtenerTarea(id, usuario.Inquilino.InquilinoId);
        if (tarea == null)
        {
            return NotFound();
        }

        var puedeUsar = await PuedeUsarTarea(tarea, usuario);
        if (!puedeUsar)
        {
            return Forbid();
        }

        if (string.IsNullOrWhiteSpace(dto.Comentario))
        {
            return BadRequest("El comentario es requerido.");
        }

        // Only a history entry is added; the task itself, including its last-modified user, is not
        // touched.
        AgregarHistorial(tarea, usuario.Id, TipoEventoTarea.Comentario, null, null, dto.Comentario.Trim());
        await context.SaveChangesAsync();

        return NoContent();
    }

    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    [HttpPut("{id}/asignados")]
    public async Task<ActionResult> CambiarAsignados(Guid id, WorkItemAsignacionDTO dto)
    {
        var usuario = await ObtenerUsuarioActual();
        if (usuario?.Inquilino == null)
        {
            return Unauthorized();
        }

        var tarea = await ObtenerTarea(id, usuario.Inquilino.InquilinoId);
        if (tarea == null)
        {
            return NotFound();
        }

        // Duplicates are removed first so the count comparison below works: ids [A, A, B] become
        // [A, B]; if B belongs to another company only [A] comes back, 1 != 2, and the request is
        // rejected. An empty list passes (0 == 0) and clears all assignments.
        var empleadosIds = dto.EmpleadoIds.Distinct().ToList();
        var empleadosValidos = await context.Empleados
            .Where(x => x.InquilinoId == usuario.Inquilino.InquilinoId && empleadosIds.Contains(x.EmpleadoId))
            .Select(x => x.EmpleadoId)
            .ToListAsync();

        if (empleadosValidos.Count != empleadosIds.Count)
        {
            return BadRequest("Uno o más empleados no existen en la empresa actual.");
        }

        // This runs against the database at once, outside the change tracker, with the
        // interpolated id sent as a parameter; the new rows below are only written by
        // SaveChangesAsync.
        await context.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM TareaEmpleadosAsignados WHERE TareaId = {id};");
        // The rows loaded with the task are gone from the database; stop tracking them so the new ones can be added.
        tarea.EmpleadosAsignados.ToList().ForEach(x => context.Entry(x).State = EntityState.Detached);
        tarea.EmpleadosAsignados.Clear();

        foreach (var empleadoId in empleadosValidos)
        {
            context.TareaEmpleadosAsignados.Add(new TareaEmpleadosAsignados
            {
                TareaId = id,
                EmpleadoId = empleadoId
            });
        }

        tarea.FechaAsignacion = empleadosValidos.Any() ? DateTime.Now : null;
        // Completed and cancelled tasks keep their state; otherwise the state follows whether
        // anyone is still assigned.
        if (tarea.Estado != EstadoTarea.Completada && tarea.Estado != EstadoTarea.Cancelada)
        {
            tarea.Estado = empleadosValidos.Any() ? EstadoTarea.Asignada : EstadoTarea.Nueva;
        }

        tarea.UltimaModificacionPorUserId = usuario.Id;
        // The new assignment is stored as a comma-joined list of employee ids; no previous value
        // is recorded.
        AgregarHistorial(tarea, usuario.Id, TipoEventoTarea.Asignacion, null, string.Join(",", empleadosValidos), dto.Comentario);
        await context.SaveChangesAsync();

        return NoContent();
    }

    private async Task<ActionResult<PaginadorGenerico<WorkItemListadoDTO>>> Consultar(Guid inquilinoId, PaginacionDTO paginacion, EstadoTarea? estado, PrioridadTarea? prioridad, Guid? empleadoId, string? busqueda)
    {
        // Mutates the caller's DTO, so the page values echoed back are the corrected ones.
        NormalizarPaginacion(paginacion);

        var queryable = context.Tareas
            .Where(x => x.InquilinoId == inquilinoId)
            .Include(x => x.Etapa)
            .Include(x => x.EmpleadosAsignados)
            .ThenInclude(x => x.Empleado)
            .AsQueryable();

        if (estado.HasValue)
        {
            queryable = queryable.Where(x => x.Estado == estado.Value);
        }

        if (prioridad.HasValue)
        {
            queryable = queryable.Where(x => x.Prioridad == prioridad.Value);
        }

        if (empleadoId.HasValue)
        {
            // Matches tasks where the employee is any one of possibly several assignees.
            queryable = queryable.Where(x => x.EmpleadosAsignados.Any(y => y.EmpleadoId == empleadoId.Value));
        }

        if (!string.IsNullOrWhiteSpace(busqueda))
        {
            var texto = busqueda.Trim();
            queryable = queryable.Where(x =>
                x.Nombre.Contains(texto) ||
                x.Descripcion.Contains(texto) ||
                x.Etapa.Nombre.Contains(texto));
        }

        var totalRegistros = await queryable.CountAsync();
        // Ordering puts open tasks before completed ones (false sorts before true), dated tasks
        // before undated ones, earlier due dates first, higher priority values first, then task
        // number. Page 3 with 20 per page skips 40 rows.
        var tareas = await queryable.OrderBy(x => x.Estado == EstadoTarea.Completada)
            .ThenBy(x => x.FechaVencimiento == null)
            .ThenBy(x => x.FechaVencimiento)
            .ThenByDescending(x => x.Prioridad)
            .ThenBy(x => x.NumerodeTarea)
            .Skip((paginacion.Pagina - 1) * paginacion.CantidadRegistros)
            .Take(paginacion.CantidadRegistros)
            .ToListAsync();

        return new PaginadorGenerico<WorkItemListadoDTO>
        {
            PaginaActual = paginacion.Pagina,
            RegistrosPorPagina = paginacion.CantidadRegistros,
            TotalRegistros = totalRegistros,
            TotalPaginas = (int)Math.Ceiling((double)totalRegistros / paginacion.CantidadRegistros),
            Resultado = tareas.Select(Mapear).ToList()
        };
    }

    /// <summary>
    /// Out-of-range sizes fall back to the default, not to the nearest limit: 500 becomes 20, not
    /// 100. A page of 0 or less becomes 1.
    /// </summary>
    private static void NormalizarPaginacion(PaginacionDTO paginacion)
    {
        if (paginacion.Pagina < 1)
        {
            paginacion.Pagina = 1;
        }

        if (paginacion.CantidadRegistros < 1 || paginacion.CantidadRegistros > 100)
        {
            paginacion.CantidadRegistros = 20;
        }
    }

    /// <summary>
    /// Normalizes first so an empty page reports the same page values a real query would.
    /// </summary>
    private static PaginadorGenerico<WorkItemListadoDTO> CrearPaginaVacia(PaginacionDTO paginacion)
    {
        NormalizarPaginacion(paginacion);
        return new PaginadorGenerico<WorkItemListadoDTO>
        {
            PaginaActual = paginacion.Pagina,
            RegistrosPorPagina = paginacion.CantidadRegistros,
            TotalRegistros = 0,
            TotalPaginas = 0,
            Resultado = new List<WorkItemListadoDTO>()
        };
    }

    private static WorkItemListadoDTO Mapear(Tarea tarea)
    {
        return new WorkItemListadoDTO
        {
            TareaId = tarea.TareaId,
            EtapaId = tarea.EtapaId,
            NumerodeTarea = tarea.NumerodeTarea,
            Nombre = tarea.Nombre,
            Descripcion = tarea.Descripcion,
            Etapa = tarea.Etapa?.Nombre,
            Estado = tarea.Estado,
            Prioridad = tarea.Prioridad,
            HorasAsignadas = tarea.HorasAsignadas,
            Progreso = tarea.Progreso,
            FechaInicio = tarea.FechaInicio,
            FechaFinal = tarea.FechaFinal,
            FechaAsignacion = tarea.FechaAsignacion,
            FechaVencimiento = tarea.FechaVencimiento ?? tarea.FechaFinal,
            FechaCompletada = tarea.FechaCompletada,
            Asignados = tarea.EmpleadosAsignados
                .Where(x => x.Empleado != null)
                .Select(x => NombreEmpleado(x.Empleado!))
                .ToList()
        };
    }

    /// <summary>
    /// GetUserAsync resolves the user from the token's claims; the user is then reloaded through
    /// the DbContext to include the tenant, which the identity lookup alone does not load.
    /// </summary>
    private async Task<ApplicationUser?> ObtenerUsuarioActual()
    {
        var user = await userManager.GetUserAsync(HttpContext.User);
        if (user == null)
        {
            return null;
        }

        return await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
    }

    /// <summary>
    /// Looks for an active employee of the user's tenant linked by user id first; only when none is
    /// linked and the user has an email does it fall back to matching by email. Inactive employees
    /// never match, so their users see empty lists and get 403 on tasks.
    /// </summary>
    private async Task<Empleado?> ObtenerEmpleadoActual(ApplicationUser? usuario)
    {
        if (usuario == null || usuario.Inquilino == null)
        {
            return null;
        }

        var empleado = await context.Empleados.FirstOrDefaultAsync(x =>
            x.Activo &&
            x.InquilinoId == usuario.Inquilino.InquilinoId &&
            x.ApplicationUserId == usuario.Id);

        if (empleado != null || string.IsNullOrWhiteSpace(usuario.Email))
        {
            return empleado;
        }

        return await context.Empleados.FirstOrDefaultAsync(x =>
            x.Activo &&
            x.InquilinoId == usuario.Inquilino.InquilinoId &&
            x.Email == usuario.Email);
    }

    /// <summary>
    /// Loads assignees with their employees and the full history, which the detail view and the
    /// permission check both read.
    /// </summary>
    private async Task<Tarea?> ObtenerTarea(Guid id, Guid inquilinoId)
    {
        return await context.Tareas
            .Where(x => x.TareaId == id && x.InquilinoId == inquilinoId)
            .Include(x => x.Etapa)
            .Include(x => x.EmpleadosAsignados)
            .ThenInclude(x => x.Empleado)
            .Include(x => x.Historial)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Admins may use any task of their tenant; anyone else only tasks assigned to their own
    /// employee record.
    /// </summary>
    private async Task<bool> PuedeUsarTarea(Tarea tarea, ApplicationUser usuario)
    {
        if (User.IsInRole("admin"))
        {
            return true;
        }

        var empleadoActual = await ObtenerEmpleadoActual(usuario);
        return empleadoActual != null && tarea.EmpleadosAsignados.Any(x => x.EmpleadoId == empleadoActual.EmpleadoId);
    }

    /// <summary>
    /// Only queues the entry; the calling action's SaveChangesAsync writes it. The tenant id is
    /// copied from the task so history stays in the task's company.
    /// </summary>
    private void AgregarHistorial(Tarea tarea, string usuarioId, TipoEventoTarea tipoEvento, string? valorAnterior, string? valorNuevo, string? comentario)
    {
        context.TareaHistoriales.Add(new TareaHistorial
        {
            InquilinoId = tarea.InquilinoId,
            TareaId = tarea.TareaId,
            UsuarioId = usuarioId,
            TipoEvento = tipoEvento,
            ValorAnterior = valorAnterior,
            ValorNuevo = valorNuevo,
            Comentario = comentario,
            Fecha = DateTime.Now
        });
    }

    private static string NombreEmpleado(Empleado empleado)
    {
        // Trim drops the joining space when a part is empty: "Ana" with an empty Ap_Paterno gives
        // "Ana", not "Ana ".
        return $"{empleado.Nombre} {empleado.Ap_Paterno}".Trim();
    }
}
