/*
 * Serves an admin-only REST API for a tenant's project planning. It covers stages (Etapa), tasks
 * (Tarea), templates that group stages (PlantillaProyecto), projects built on a template, and
 * activities under tasks, plus a project dashboard and a material report. Endpoints first resolve
 * the caller's tenant with InquilinoActualAsync and filter their queries by it. Writes set
 * InquilinoId themselves, move ids out of nested navigation objects into foreign keys, clear those
 * navigations, and check each referenced row under the same tenant before SaveChangesAsync.
 * Updates load the stored row, overlay the request with AutoMapper, then restore the fields the
 * client must not change.
 */
using AutoMapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Proyectos;
using Brimezo.Shared.Models.ClienteModel;
using System.Linq;
using static Brimezo.Shared.Models.Proyectos.EstadoTarea;
using static Brimezo.Shared.Models.Proyectos.EstadoparaProyectos;
using Microsoft.EntityFrameworkCore;

namespace Brimezo.Server.Controllers.Proyectos
{
    /// <summary>
    /// Each action answers under api/Proyecto and needs a Bearer-authenticated user in the admin
    /// role, because the attribute sits on the class rather than on single actions.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class ProyectoController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        private readonly IMapper mapper;
        /// <summary>
        /// Called with the tenant, a sequence key ("Tarea" or "Actividad") and a delegate that
        /// returns the highest number already stored for that tenant, or 0 when there is none.
        /// </summary>
        private readonly IFolioService folios;

        public ProyectoController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IMapper mapper, IFolioService folios)
        {
            this.context = context;
            _userManager = userManager;
            this.mapper = mapper;
            this.folios = folios;
        }

        /// <summary>
        /// Gets the signed-in user from the claims principal, reloads it with Inquilino included
        /// and returns that tenant's id. It assumes both the user and its tenant exist; a null at
        /// either step throws, so the request ends in a server error rather than a 404.
        /// </summary>
        private async Task<Guid> InquilinoActualAsync()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usu = await context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();
            return usu.Inquilino.InquilinoId;
        }

        /// <summary>
        /// Returns false at the first assignment whose employee is not in the given tenant, and
        /// true for an empty sequence. As a side effect it copies a nested Empleado's id into
        /// EmpleadoId, which the callers' later loops and saves rely on. Each item costs one
        /// AnyAsync query.
        /// </summary>
        private async Task<bool> EmpleadosDelInquilinoAsync(IEnumerable<TareaEmpleadosAsignados> asignados, Guid inquilinoId)
        {
            foreach (var item in asignados)
            {
                if (item.Empleado != null)
                {
                    item.EmpleadoId = item.Empleado.EmpleadoId;
                }
                if (!await context.Empleados.AnyAsync(x => x.EmpleadoId == item.EmpleadoId && x.InquilinoId == inquilinoId))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when the template has no stage list at all, otherwise false at the first
        /// stage the tenant does not own. The id comes from the nested Etapa when present, else
        /// from EtapaId. Unlike the employee helper, it does not write that id back, so callers
        /// copy it themselves.
        /// </summary>
        private async Task<bool> EtapasDelInquilinoAsync(PlantillaProyecto plantilla, Guid inquilinoId)
        {
            if (plantilla.PlantillaEtapas == null)
            {
                return true;
            }
            foreach (var item in plantilla.PlantillaEtapas)
            {
                var etapaId = item.Etapa?.EtapaId ?? item.EtapaId;
                if (!await context.Etapas.AnyAsync(x => x.EtapaId == etapaId && x.InquilinoId == inquilinoId))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates a stage with the next ClaveEtapa and a required responsible employee, and
        /// returns the new stage id.
        /// </summary>
        [Route("Etapa")]
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Etapa etapa)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            etapa.InquilinoId = inquilinoId;

            // The key is one past the tenant's highest current key. With keys 1, 2 and 5 the new
            // stage gets 6, and a tenant's first stage gets 1.
            var ultimaEtapa = context.Etapas.Where(x => x.InquilinoId == inquilinoId).OrderBy(x => x.ClaveEtapa).LastOrDefault();
            if (ultimaEtapa != null)
            {
                etapa.ClaveEtapa = ultimaEtapa.ClaveEtapa + 1;
            }
            else
            {
                etapa.ClaveEtapa = 1;
            }

            //Asignacion de empleado
            if (etapa.Empleado != null)
            {
                // The id is moved into the foreign key and the navigation cleared because
                // context.Add marks every untracked reachable entity as Added, which would try to
                // insert the employee again.
                etapa.EmpleadoId = etapa.Empleado.EmpleadoId;
                etapa.Empleado = null;

                // Scoping the existence check by tenant rejects an employee id that exists but
                // belongs to another tenant.
                if (!await context.Empleados.AnyAsync(x => x.EmpleadoId == etapa.EmpleadoId && x.InquilinoId == inquilinoId))
                {
                    return BadRequest("El empleado asignado no es válido");
                }

            }
            else
            {
                // Without an employee the request ends here and nothing is added or saved.
                string mensaje = "Debe asignar un empleado responsable de la etapa";
                return BadRequest(mensaje);
            }
            //Fin asignación empleado

            context.Add(etapa);
            await context.SaveChangesAsync();
            // The key is read after the save, once EF has assigned it.
            return etapa.EtapaId;
        }

        /// <summary>
        /// Lists the tenant's stages with their employees, one page at a time. The pagination
        /// helper receives the whole filtered query before Paginar narrows it to the requested
        /// page.
        /// </summary>
        [Route("ListaEtapas")]
        [HttpGet]
        public async Task<ActionResult<List<Etapa>>> Get([FromQuery] PaginacionDTO paginacion)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var queryable = context.Etapas.Where(x => x.InquilinoId == inquilinoId).Include(x => x.Empleado).AsQueryable();
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        /// <summary>
        /// Loads one stage with its employee for the edit form, matching both the id and the
        /// tenant, so another tenant's stage answers 404 like a missing one.
        /// </summary>
        [Route("EditarEtapa/{id}")]
        [HttpGet]
        public async Task<ActionResult<Etapa>> Get(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var etapa = await context.Etapas.Where(x => x.EtapaId == id && x.InquilinoId == inquilinoId).Include(x => x.Empleado).FirstOrDefaultAsync();

            if (etapa == null)
            {
                return NotFound();
            }

            return etapa;
        }

        /// <summary>
        /// Updates a stage of the caller's tenant and re-checks its employee only when it changes.
        /// </summary>
        [Route("EditarEtapa")]
        [HttpPut]
        public async Task<ActionResult> Put(Etapa etapa)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var etaDb = await context.Etapas.FirstOrDefaultAsync(x => x.EtapaId == etapa.EtapaId && x.InquilinoId == inquilinoId);

            if (etaDb == null)
            {
                return NotFound();
            }

            // Read before Map, because Map copies the request's values over the tracked row and
            // the old value would be lost.
            var empleadoAnterior = etaDb.EmpleadoId;
            etaDb = mapper.Map(etapa, etaDb);
            // Set again after mapping so a tenant id in the request body cannot move the stage to
            // another tenant.
            etaDb.InquilinoId = inquilinoId;
            //Edita empleado de la etapa
            if (etapa.Empleado != null)
            {
                // A nested Empleado takes precedence over the EmpleadoId the mapper copied.
                etaDb.EmpleadoId = etapa.Empleado.EmpleadoId;
            }

            // Keeping the current employee needs no query. A rejected change returns before
            // SaveChangesAsync, so the mapped values are not written.
            if (etaDb.EmpleadoId != empleadoAnterior && !await context.Empleados.AnyAsync(x => x.EmpleadoId == etaDb.EmpleadoId && x.InquilinoId == inquilinoId))
            {
                return BadRequest("El empleado asignado no es válido");
            }


            // etaDb is tracked, so this save writes whatever Map and the lines above changed.
            await context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Deletes a stage only when it belongs to the caller's tenant.
        /// </summary>
        [Route("RemoverEtapa/{id}")]
        [HttpDelete]
        public async Task<ActionResult> Delete(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var etapa = await context.Etapas.FirstOrDefaultAsync(x => x.EtapaId == id && x.InquilinoId == inquilinoId);

            if (etapa == null)
            {
                return NotFound();
            }

            context.Remove(etapa);
            await context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Returns every active employee of the tenant, unpaged, as the choices for assignment.
        /// </summary>
        [Route("EmpleadoAsignado")]
        [HttpGet]
        public async Task<ActionResult<List<Empleado>>> GetEmpleado(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();

            return context.Empleados.Where(x => x.Activo == true).Where(x => x.InquilinoId == inquilinoId).ToList();
        }


        /// <summary>
        /// Creates a task, numbers it, sets its state from its assignments, links its employees and
        /// logs a creation history entry, using two saves.
        /// </summary>
        [Route("Tarea")]
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Tarea tarea)
        {
           

            // The user is loaded here directly rather than through InquilinoActualAsync, because
            // its Id is also needed for the creator and last-modifier fields.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            
            var usu = await context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();
            Guid inquilinoId = usu.Inquilino.InquilinoId;

            tarea.InquilinoId = inquilinoId;
            tarea.CreadoPorUserId = user.Id;
            tarea.UltimaModificacionPorUserId = user.Id;


            // A missing due date falls back to FechaFinal; if both are null it stays null.
            if(tarea.FechaVencimiento == null)
            {
                if(tarea.FechaFinal != null)
                {
                    tarea.FechaVencimiento = tarea.FechaFinal;
                }

            }

           
            // Etapa must be present in the request; a null Etapa throws here instead of producing
            // a 400.
            tarea.EtapaId = tarea.Etapa.EtapaId;
            tarea.Etapa = null;

            // The stage must belong to the caller's tenant before anything is numbered or stored.
            if (!await context.Etapas.AnyAsync(x => x.EtapaId == tarea.EtapaId && x.InquilinoId == inquilinoId))
            {
                return BadRequest("La etapa seleccionada no es válida");
            }


            // The next task number for the tenant. The delegate casts to int? so that MaxAsync
            // over a tenant with no tasks yields null, which becomes 0, instead of throwing.
            tarea.NumerodeTarea = await folios.SiguienteAsync(
               inquilinoId,
               "Tarea",
               async () => await context.Tareas.Where(x => x.InquilinoId == inquilinoId).MaxAsync(x => (int?)x.NumerodeTarea) ?? 0
           );


            // A null assignment list is treated as empty, and the helper fills EmpleadoId from any
            // nested Empleado before the loop further down uses it.
            var empleados = tarea.EmpleadosAsignados ?? new List<TareaEmpleadosAsignados>();
            if (!await EmpleadosDelInquilinoAsync(empleados, inquilinoId))
            {
                return BadRequest("Alguno de los empleados asignados no es válido");
            }
            // Any assignment makes the task Asignada with FechaAsignacion set to local server
            // time; with none it starts as Nueva.
            if (empleados.Any())

            {
                tarea.Estado = EstadoTarea.Asignada;
                tarea.FechaAsignacion = DateTime.Now;
            }
            else
            {
                tarea.Estado = EstadoTarea.Nueva;
            }

            // The assignments are detached so the first save inserts the task alone and produces
            // the TareaId the join rows need.
            tarea.EmpleadosAsignados = null;

            context.Add(tarea);

            await context.SaveChangesAsync();


            //EmpleadosAsignados

            foreach (var item in empleados)
            {
                if (item.Empleado != null)
                {
                    item.EmpleadoId = item.Empleado.EmpleadoId;
                }
                // Each join row gets the new TareaId and loses its navigations, so the next save
                // inserts only the join rows and not copies of the task or employees.
                item.TareaId = tarea.TareaId;
                item.Tarea = null;
                item.Empleado = null;

            }

            // The task added above is still tracked, so this tracking query resolves to that same
            // instance; the NotFound branch only applies if the row cannot be found.
            var asignar = await context.Tareas.FirstOrDefaultAsync(x => x.TareaId == tarea.TareaId);
            if (asignar == null)
            {
                return NotFound();
            }
            asignar = mapper.Map(tarea, asignar);
            // Attaching the prepared rows to the tracked task's collection hands them to the next
            // save.
            asignar.EmpleadosAsignados = empleados;

            //Se agrega el historial
            context.TareaHistoriales.Add(
                new TareaHistorial
                {
                    InquilinoId = tarea.InquilinoId,
                    TareaId = tarea.TareaId,

                    UsuarioId = user.Id,
                    TipoEvento = TipoEventoTarea.Creacion,

                    ValorNuevo = tarea.Estado.ToString(),

                    Comentario = "Tarea creada",
                    Fecha = DateTime.Now
                });
            // The join rows and the Creacion history entry, whose ValorNuevo is the initial
            // state's text, are written together. If this save fails, the task from the first save
            // stays stored without them.
            await context.SaveChangesAsync();

            return tarea.TareaId;
        }


        /// <summary>
        /// Pages a stage's tasks in memory: all of the tenant's tasks for the stage are loaded and
        /// counted, then skipped and taken. With 23 tasks and 10 per page, TotalPaginas is
        /// ceil(2.3) = 3 and page 3 returns the last 3. A pagina of 0 or less gives a negative
        /// Skip, which LINQ treats as 0, so the first page comes back.
        /// </summary>
        [Route("Tarea/{id}")]
        [HttpGet]
        public async Task<ActionResult<PaginadorGenerico<Tarea>>> GetTarea(Guid id, int pagina, int registros_por_pagina = 10)
        {
            Guid inquilinoId = await InquilinoActualAsync();

            var tareasAll = await context.Tareas.Where(x => x.EtapaId == id && x.InquilinoId == inquilinoId).ToListAsync();

            int _TotalRegistros = 0;
            int _TotalPaginas = 0;

            _TotalRegistros = tareasAll.Count();
            var tareas = tareasAll.Skip((pagina - 1) * registros_por_pagina).Take(registros_por_pagina).ToList();
            _TotalPaginas = (int)(Math.Ceiling((Double)(_TotalRegistros) / (Double)registros_por_pagina));

            // Distinct authorizer ids, as strings, so the user names come from a single query.
            var autorizadores = tareas
                .Where(x => x.AspNetUserId != null)
                .Select(x => x.AspNetUserId.ToString())
                .Distinct()
                .ToList();

            if (autorizadores.Any())
            {
                // Keys are lowercased because Guid.ToString() produces lowercase text. A user id
                // stored in upper case therefore still matches in the lookup below. The name is
                // Nombre plus ApellidoPaterno, trimmed.
                var nombres = await context.Users
                    .Where(u => autorizadores.Contains(u.Id))
                    .ToDictionaryAsync(
                        u => u.Id.ToLowerInvariant(),
                        u => (u.Nombre + " " + u.ApellidoPaterno).Trim());

                // Only tasks on the returned page get QuienAutorizoNombre; a task whose authorizer
                // has no user row keeps whatever value it had.
                foreach (var t in tareas.Where(x => x.AspNetUserId != null))
                {
                    if (nombres.TryGetValue(t.AspNetUserId.ToString(), out var nombre))
                    {
                        t.QuienAutorizoNombre = nombre;
                    }
                }
            }

            // PaginaActual echoes the requested page as sent, even when it lies past the last
            // page.
            PaginadorGenerico<Tarea> paginadorGenerico = new PaginadorGenerico<Tarea>();
            paginadorGenerico.RegistrosPorPagina = registros_por_pagina;
            paginadorGenerico.TotalRegistros = _TotalRegistros;
            paginadorGenerico.TotalPaginas = _TotalPaginas;
            paginadorGenerico.PaginaActual = pagina;
            paginadorGenerico.Resultado = tareas;
            return paginadorGenerico;
        }


        /// <summary>
        /// Loads one tenant task with its assignments and their employees. It returns the task
        /// together with a flat employee list for the edit form.
        /// </summary>
        [Route("EditarTarea/{id}")]
        [HttpGet]
        public async Task<ActionResult<TareaDetalleDTO>> GetTareaEditar(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var tarea = await context.Tareas.Where(x => x.TareaId == id && x.InquilinoId == inquilinoId)
                .Include(x => x.EmpleadosAsignados).ThenInclude(x => x.Empleado)
                .FirstOrDefaultAsync();

            if (tarea == null)
            {
                return NotFound();
            }

            TareaDetalleDTO tareaDetalleDTO = new TareaDetalleDTO();

            tareaDetalleDTO.Tarea = tarea;
            tareaDetalleDTO.Empleados = tarea.EmpleadosAsignados.Select(x => x.Empleado).ToList();

            return tareaDetalleDTO;
        }

        /// <summary>
        /// Builds the update-form model by reusing GetTareaEditar. A NotFoundResult there becomes a
        /// 404 here; otherwise the DTO sits in Value, because that action returned it as a plain
        /// object.
        /// </summary>
        [HttpGet("ActualizarTarea/{id}")]
        public async Task<ActionResult<TareaActualizacionDTO>> PutGet(Guid id)
        {
            var tareaActionResult = await GetTareaEditar(id);

            if (tareaActionResult.Result is NotFoundResult)
            {
                return NotFound();
            }

            var tareaVisualizarDTO = tareaActionResult.Value;
            var EmpleadoSeleccionadosIds = tareaVisualizarDTO.Empleados.Select(x => x.EmpleadoId).ToList();

            TareaActualizacionDTO tareaActualizacionDTO = new TareaActualizacionDTO();
            tareaActualizacionDTO.Empleado = tareaVisualizarDTO.Empleados;
            tareaActualizacionDTO.Tarea = tareaVisualizarDTO.Tarea;

            return tareaActualizacionDTO;
        }

        /// <summary>
        /// Updates a task while keeping tenant, creator, task number and authorizer out of the
        /// client's control, then replaces its assignments and logs any state change.
        /// </summary>
        [Route("PutTarea")]
        [HttpPut]
        public async Task<ActionResult> PutTarea(Tarea tarea)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            Guid inquilinoId = await InquilinoActualAsync();
            var tareaDB = await context.Tareas.FirstOrDefaultAsync(x => x.TareaId == tarea.TareaId && x.InquilinoId == inquilinoId);

            if (tareaDB == null)
            {
                return NotFound();
            }
            //Historial
            var estadoAnterior = tareaDB.Estado;
            // These values are read before Map because Map copies the request over the tracked
            // row. The old state and stage feed the history entry and the stage check below.
            var creadoPorUserId = tareaDB.CreadoPorUserId;
            var numeroTarea = tareaDB.NumerodeTarea;
            var autorizadaPrevia = tareaDB.Autorizada;
            var autorizadaPorPrevia = tareaDB.AspNetUserId;
            var etapaAnterior = tareaDB.EtapaId;


            tareaDB = mapper.Map(tarea, tareaDB);
            tareaDB.InquilinoId = inquilinoId;
            tareaDB.CreadoPorUserId = creadoPorUserId;
            tareaDB.NumerodeTarea = numeroTarea;
            tareaDB.UltimaModificacionPorUserId = user?.Id;
            // The authorizer is first restored from the stored row, so an AspNetUserId sent by the
            // client is discarded.
            tareaDB.AspNetUserId = autorizadaPorPrevia;


            // Only a change of Autorizada touches the authorizer. False to true stamps the current
            // user, parsed from its string id (a non-Guid id gives null); true to false clears it;
            // no change keeps the stored one.
            if (!autorizadaPrevia && tareaDB.Autorizada)
            {
                tareaDB.AspNetUserId = Guid.TryParse(user?.Id, out var g) ? g : (Guid?)null;
            }
            else if (autorizadaPrevia && !tareaDB.Autorizada)
            {
                tareaDB.AspNetUserId = null;
            }

            // The stage is re-checked against the tenant only when it changed.
            if (tareaDB.EtapaId != etapaAnterior && !await context.Etapas.AnyAsync(x => x.EtapaId == tareaDB.EtapaId && x.InquilinoId == inquilinoId))
            {
                return BadRequest("La etapa seleccionada no es válida");
            }

            // A null list is treated as empty, and the helper fills EmpleadoId from nested
            // employees before the rows are rebuilt.
            var nuevosEmpleados = tarea.EmpleadosAsignados ?? new List<TareaEmpleadosAsignados>();
            if (!await EmpleadosDelInquilinoAsync(nuevosEmpleados, inquilinoId))
            {
                return BadRequest("Alguno de los empleados asignados no es válido");
            }

            // This raw DELETE runs at once, outside change tracking, and removes all current
            // assignments of the task. Both checks above come first so a rejected request leaves
            // the assignments untouched. The interpolated value is sent as a parameter.
            await context.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM TareaEmpleadosAsignados WHERE TareaId = {tarea.TareaId};");
            // The replacement rows are pointed at this task and cut loose from their navigations,
            // as in the create path.
            foreach (var item in nuevosEmpleados)
            {
                if (item.Empleado != null)
                {
                    item.EmpleadoId = item.Empleado.EmpleadoId;
                }
                item.TareaId = tarea.TareaId;
                item.Tarea = null;
                item.Empleado = null;
            }

            // Assigning employees promotes only a Nueva task to Asignada; other states are kept,
            // and removing every employee does not move a task back to Nueva.
            if (nuevosEmpleados.Any() && tareaDB.Estado == EstadoTarea.Nueva)
            {
                tareaDB.Estado = EstadoTarea.Asignada;
                tareaDB.FechaAsignacion = DateTime.Now;
            }

            // Attaching the new rows to the tracked task hands them to the save below.
            tareaDB.EmpleadosAsignados = nuevosEmpleados;

            // The comparison uses the state stored before mapping, so both a client-sent change
            // and the automatic promotion are logged. For example, a stored Nueva task sent back
            // as Nueva with two employees is logged as Nueva to Asignada.
            if (tareaDB.Estado != estadoAnterior)
            {
                context.TareaHistoriales.Add(new TareaHistorial
                {
                    InquilinoId = inquilinoId,
                    TareaId = tareaDB.TareaId,
                    UsuarioId = user?.Id,
                    TipoEvento = TipoEventoTarea.CambioEstado,
                    ValorAnterior = estadoAnterior.ToString(),
                    ValorNuevo = tareaDB.Estado.ToString(),
                    Comentario = "Cambio de estado",
                    Fecha = DateTime.Now
                });
            }

            // One save writes the mapped task, the new assignments and any history entry; the
            // DELETE above has already been executed by then.
            await context.SaveChangesAsync();
            return NoContent();
        }


        /// <summary>
        /// Deletes one task, looked up by id within the caller's tenant.
        /// </summary>
        [Route("DeleteTarea/{id}")]
        [HttpDelete]
        public async Task<ActionResult> DeleteEtapa(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var tarea = await context.Tareas.FirstOrDefaultAsync(x => x.TareaId == id && x.InquilinoId == inquilinoId);

            if (tarea == null)
            {
                return NotFound();
            }

            context.Remove(tarea);
            await context.SaveChangesAsync();

            return NoContent();
        }
        /// <summary>
        /// Returns the tenant's employees assigned to a task, with departments and positions. It
        /// runs one employee query per assignment row, keeps the row order, and skips a row whose
        /// employee is not found in the tenant.
        /// </summary>
        [Route("EmpleadosAsignados/{id}")]
        [HttpGet]
        public async Task<ActionResult<List<Empleado>>> GetEmpleados(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();

            var tarea = context.Tareas.Where(x => x.TareaId == id && x.InquilinoId == inquilinoId).FirstOrDefault();
            if (tarea == null)
            {
                return NotFound();
            }

            // The join rows are read by task id alone; the tenant filter is applied to the
            // employee queries below.
            var empleados = context.TareaEmpleadosAsignados.Where(x => x.TareaId == tarea.TareaId).ToList();
            List<Empleado> infoEmpleado = new List<Empleado>();

            foreach (var item in empleados)
            {
                List<Empleado> info = context.Empleados.Where(x => x.EmpleadoId == item.EmpleadoId && x.InquilinoId == inquilinoId)
                                .Include(x => x.DepartamentosAsignados).ThenInclude(x => x.Departamento)
                                .Include(x => x.EmpleadoPuestos)

                                .ToList();

                foreach (var empleado in info)
                {
                    infoEmpleado.Add(empleado); //agregamos cada empleado a la lista infoEmpleado
                }

            }
            return infoEmpleado;
        }

        /// <summary>
        /// Creates a template. The stages are validated against the tenant before their ids are
        /// copied.
        /// </summary>
        [Route("CrearPlantillas")]
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(PlantillaProyecto plantilla)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            plantilla.InquilinoId = inquilinoId;

            if (!await EtapasDelInquilinoAsync(plantilla, inquilinoId))
            {
                return BadRequest("Alguna de las etapas seleccionadas no es válida");
            }

            if (plantilla.PlantillaEtapas != null)
            {
                foreach (var item in plantilla.PlantillaEtapas)
                {
                    // Clearing each nested Etapa keeps Add from inserting the stages themselves,
                    // so only the template and its join rows are written.
                    if (item.Etapa != null)
                    {
                        item.EtapaId = item.Etapa.EtapaId;
                        item.Etapa = null;
                    }
                }
            }

            context.Add(plantilla);
            await context.SaveChangesAsync();
            return plantilla.PlantillaProyectoId;
        }

        /// <summary>
        /// Lists the tenant's templates with their stages, paged the same way as the stage list.
        /// </summary>
        [Route("ListaPlantillas")]
        [HttpGet]
        public async Task<ActionResult<List<PlantillaProyecto>>> GetPlantilla([FromQuery] PaginacionDTO paginacion)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var queryable = context.PlantillasProyectos.Where(x => x.InquilinoId == inquilinoId)
                .Include(x => x.PlantillaEtapas).ThenInclude(x=> x.Etapa)
                .AsQueryable();
                                                                                        
                                                                                        
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        /// <summary>
        /// Returns one template of the tenant and, separately, the stages it contains.
        /// </summary>
        [Route("EditarPlantilla/{id}")]
        [HttpGet]
        public async Task<ActionResult<PlantillaDetalleDTO>> GetPlatinllaUnica(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var plantilla = await context.PlantillasProyectos.Where(x => x.PlantillaProyectoId == id && x.InquilinoId == inquilinoId).Include(x => x.PlantillaEtapas).ThenInclude(x => x.Etapa)
                .FirstOrDefaultAsync();

            if (plantilla == null)
            {
                return NotFound();
            }

            PlantillaDetalleDTO plantillaVisualizarDTO = new PlantillaDetalleDTO();
            plantillaVisualizarDTO.PlantillaProyecto = plantilla;

            plantillaVisualizarDTO.Etapas = plantilla.PlantillaEtapas.Select(x => x.Etapa).ToList();


            return plantillaVisualizarDTO;
        }

        /// <summary>
        /// Splits the tenant's stages for the edit form. If the tenant has stages A, B and C and
        /// the template holds A and C, the selected list is A and C and the unselected list is B.
        /// The tenant is resolved again here for the second query.
        /// </summary>
        [HttpGet("Actualizar/{id}")]
        public async Task<ActionResult<PlantillaActualizacionDTO>> PutGetPlantilla(Guid id)
        {
            var plantillaActionResult = await GetPlatinllaUnica(id);
            if (plantillaActionResult.Result is NotFoundResult)
            {
                return NotFound();
            }

            Guid inquilinoId = await InquilinoActualAsync();
            var plantillaVisualizarDTO = plantillaActionResult.Value;
            var etapasSeleccionadosIds = plantillaVisualizarDTO.Etapas.Select(x => x.EtapaId).ToList();
            List<Etapa> etapasNoSeleccionadas = await context.Etapas.Where(x => x.InquilinoId == inquilinoId && !etapasSeleccionadosIds.Contains(x.EtapaId)).ToListAsync();

            PlantillaActualizacionDTO plantillaActualizacionDTO = new PlantillaActualizacionDTO();
            plantillaActualizacionDTO.PlantillaProyecto = plantillaVisualizarDTO.PlantillaProyecto;
            plantillaActualizacionDTO.EtapaNoSeleccionadas = etapasNoSeleccionadas;
            plantillaActualizacionDTO.EtapaSeleccionadas = plantillaVisualizarDTO.Etapas;

            return plantillaActualizacionDTO;
        }

        /// <summary>
        /// Replaces a template's fields and its whole stage list.
        /// </summary>
        [Route("PutPlantilla")]
        [HttpPut]
        public async Task<ActionResult> Put(PlantillaProyecto plantilla)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var plantillaDB = await context.PlantillasProyectos.FirstOrDefaultAsync(x => x.PlantillaProyectoId == plantilla.PlantillaProyectoId && x.InquilinoId == inquilinoId);

            if (plantillaDB == null)
            {
                return NotFound();
            }

            // The mapping happens before validation. If the check fails, the method returns before
            // saving, so the tracked changes are not written.
            plantillaDB = mapper.Map(plantilla, plantillaDB);
            plantillaDB.InquilinoId = inquilinoId;



            if (!await EtapasDelInquilinoAsync(plantilla, inquilinoId))
            {
                return BadRequest("Alguna de las etapas seleccionadas no es válida");
            }

            // The old join rows are deleted by raw SQL only after validation passes. The request's
            // list is then attached and written by the save below.
            await context.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM PlantillaEtapas WHERE PlantillaProyectoId = {plantilla.PlantillaProyectoId}");

            plantillaDB.PlantillaEtapas = plantilla.PlantillaEtapas;


            await context.SaveChangesAsync();

            return NoContent();
        }


        /// <summary>
        /// Deletes a template only when it belongs to the caller's tenant.
        /// </summary>
        [Route("RemoverPlantilla/{id}")]
        [HttpDelete]
        public async Task<ActionResult> DeletePlantilla(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var plantilla = await context.PlantillasProyectos.FirstOrDefaultAsync(x => x.PlantillaProyectoId == id && x.InquilinoId == inquilinoId);

            if (plantilla == null)
            {
                return NotFound();
            }

            context.Remove(plantilla);
            await context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Creates a project. The lead employee, the client and the template must each arrive as
        /// nested objects; each id is copied into its foreign key and the navigation cleared before
        /// Add.
        /// </summary>
        [Route("CrearProyecto")]
        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Proyecto proyecto)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            proyecto.InquilinoId = inquilinoId;

            //Asignacion de empleado
            if (proyecto.Empleado != null)
            {
                proyecto.EmpleadoId = proyecto.Empleado.EmpleadoId;
                proyecto.Empleado = null;

            }
            else
            {
                string mensaje = "Debe asignar un jefe de proyecto";
                return BadRequest(mensaje);
            }

            //Asignar Cliente
            if (proyecto.Cliente != null)
            {
                proyecto.ClienteId = proyecto.Cliente.ClienteId;
                proyecto.Cliente = null;
            }
            else
            {
                string mensaje = "Debe seleccionar un cliente";
                return BadRequest(mensaje);
            }

            //Asignar PlantillaProyecto
            if (proyecto.PlantillaProyecto != null)
            {
                proyecto.PlantillaProyectoId = proyecto.PlantillaProyecto.PlantillaProyectoId;
                proyecto.PlantillaProyecto = null;
            }
            else
            {
                string mensaje = "Debe seleccionar una plantilla";
                return BadRequest(mensaje);
            }

            // The lead and the template must both belong to the caller's tenant.
            if (!await context.Empleados.AnyAsync(x => x.EmpleadoId == proyecto.EmpleadoId && x.InquilinoId == inquilinoId))
            {
                return BadRequest("El jefe de proyecto no es válido");
            }

            if (!await context.PlantillasProyectos.AnyAsync(x => x.PlantillaProyectoId == proyecto.PlantillaProyectoId && x.InquilinoId == inquilinoId))
            {
                return BadRequest("La plantilla seleccionada no es válida");
            }

            // Every new project starts active, which is the flag the dashboard filters on.
            proyecto.Activo = true;
            // When no image id arrives, a fixed Guid is stored in its place.
            if (proyecto.Img_Proyecto == Guid.Empty)
            {
                proyecto.Img_Proyecto = Guid.Parse("7625f03b-3300-434b-85d3-e9d575b90175");
            }

            context.Add(proyecto);
            await context.SaveChangesAsync();
            return proyecto.ProyectoId;
        }

        /// <summary>
        /// Lists the tenant's projects with client, template and lead, paged.
        /// </summary>
        [Route("ListaProyectos")]
        [HttpGet]
        public async Task<ActionResult<List<Proyecto>>> GetProyectos([FromQuery] PaginacionDTO paginacion)
        {
            Guid inquilinoId = await InquilinoActualAsync();

            var queryable = context.Proyectos
                .Include(x => x.Cliente)
                .Include(x => x.PlantillaProyecto)
                .Include(x => x.Empleado)
                .Where(x => x.InquilinoId == inquilinoId)
                .AsQueryable();

            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        /// <summary>
        /// Builds one summary per active project of the tenant, optionally limited to one client,
        /// and sorts them by urgency.
        /// </summary>
        [Route("Dashboard")]
        [HttpGet]
        public async Task<ActionResult<List<ProyectoDashboardDTO>>> GetDashboard(Guid? clienteId = null, bool soloPendientes = false)
        {
            Guid inquilinoId = await InquilinoActualAsync();

            var proyectos = await context.Proyectos
                .Where(x => x.InquilinoId == inquilinoId && x.Activo == true)
                .Include(x => x.Cliente)
                .Include(x => x.Empleado)
                .Include(x => x.PlantillaProyecto).ThenInclude(p => p.PlantillaEtapas)
                .Where(x => (clienteId == null || x.ClienteId == clienteId))
                .ToListAsync();

            // Pasan las tareas unas sola vez para que sea optimo en la carga
            var etapaIds = proyectos
                .Where(p => p.PlantillaProyecto?.PlantillaEtapas != null)
                .SelectMany(p => p.PlantillaProyecto.PlantillaEtapas.Select(pe => pe.EtapaId))
                .Distinct()
                .ToList();


            // Only EtapaId, Estado and Progreso are projected, which keeps the per-project
            // grouping below in memory small.
            var tareas = await context.Tareas
                .Where(x => x.InquilinoId == inquilinoId && etapaIds.Contains(x.EtapaId))
                .Select(x => new { x.EtapaId, x.Estado, x.Progreso })
                .ToListAsync();

            // DiasRestantes compares dates without time on both sides. A FechaFinal ten days ago
            // gives -10, and today gives 0.
            var hoy = DateTime.Today;

            var resultado = new List<ProyectoDashboardDTO>();
            foreach (var p in proyectos)
            {

                // A project's tasks are those under any stage of its template, so a task whose
                // stage appears in two templates counts for both projects.
                var misEtapas = p.PlantillaProyecto?.PlantillaEtapas?.Select(pe => pe.EtapaId).ToHashSet() ?? new HashSet<Guid>();

                var tareasProyecto = tareas.Where(t => misEtapas.Contains(t.EtapaId)).ToList();
                // Pending means neither Completada nor Cancelada.
                var tareasPendientes = tareasProyecto.Count(t => t.Estado != EstadoTarea.Completada && t.Estado != EstadoTarea.Cancelada);

                // Progreso is the mean task progress rounded by Math.Round's default to-even rule.
                // Tasks at 50, 75 and 100 give 75, while 40 and 45 average 42.5 and round to 42. A
                // project without tasks shows 0.
                resultado.Add(new ProyectoDashboardDTO
                {
                    ProyectoId = p.ProyectoId,
                    Nombre = p.Nombre,
                    ClienteId = p.ClienteId,
                    ClienteNombre = p.Cliente?.Nombre,
                    JefeNombre = p.Empleado == null ? null : (p.Empleado.Nombre + " " + p.Empleado.Ap_Paterno).Trim(),
                    Img_Proyecto = p.Img_Proyecto,
                    FechaInicio = p.FechaInicio,
                    FechaFinal = p.FechaFinal,
                    Estado = p.EstadoparaProyectos,
                    DiasRestantes = p.FechaFinal.HasValue ? (int?)(p.FechaFinal.Value.Date - hoy).TotalDays : null,
                    TareasTotal = tareasProyecto.Count,
                    TareasPendientes = tareasPendientes,
                    Progreso = tareasProyecto.Count == 0
                        ? 0
                        : Math.Round(tareasProyecto.Average(t => t.Progreso), 0)
                });
            }

            // Completo projects are dropped only after all summaries are built.
            if (soloPendientes)
            {
                resultado = resultado.Where(x => x.Estado != EstadoparaProyectos.Completo).ToList();
            }

            // Sorted by UrgenciaRank first, then by fewest days left, so a PorVencer project with
            // 20 days still precedes an EnProceso one with 2. A project without FechaFinal sorts
            // last within its rank because null becomes int.MaxValue.
            return resultado
                .OrderBy(x => UrgenciaRank(x.Estado))
                .ThenBy(x => x.DiasRestantes ?? int.MaxValue)
                .ToList();
        }

        /// <summary>
        /// Maps a project state to a sort rank, where a lower rank is more urgent.
        /// </summary>
        private static int UrgenciaRank(EstadoparaProyectos estado) => estado switch
        {
            EstadoparaProyectos.NoseCompleto => 0,
            EstadoparaProyectos.PorVencer => 1,
            EstadoparaProyectos.Iniciado => 2,
            EstadoparaProyectos.EnProceso => 3,
            EstadoparaProyectos.Completo => 5,   // listo, al fondo
            _ => 4                                 // otros estados al medio
        };

        /// <summary>
        /// Loads one project of the tenant with its client, lead and template.
        /// </summary>
        [Route("ObtenerProyecto/{id}")]
        [HttpGet]
        public async Task<ActionResult<Proyecto>> GetProyecto(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var proyecto = await context.Proyectos.Where(x => x.ProyectoId == id && x.InquilinoId == inquilinoId)
                .Include(x => x.Cliente)
                .Include(x => x.Empleado)
                .Include(x => x.PlantillaProyecto)
                .FirstOrDefaultAsync();

            if (proyecto == null)
            {
                return NotFound();
            }

            return proyecto;
        }

        // Material ya aplicado al inventario en las visitas del proyecto, y herramientas prestadas en ellas sin devolver.
        [HttpGet("{id}/material-instalado")]
        public async Task<ActionResult<MaterialInstaladoDTO>> GetMaterialInstalado(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            // Quantities are summed per product over the project's deliveries that have
            // MaterialAplicado set. For example, 3 and 5 units of the same product in two
            // deliveries give one line of 8. The project itself is not looked up, so an unknown id
            // yields empty lists rather than a 404.
            var material = await context.Entregas
                .Where(e => e.ProyectoId == id && e.InquilinoId == inquilinoId && e.MaterialAplicado)
                .SelectMany(e => e.Carrito!.Articulos)
                .GroupBy(a => new { a.ProductoId, a.Producto.Nombre })
                .Select(g => new MaterialInstaladoLineaDTO { ProductoId = g.Key.ProductoId, ProductoNombre = g.Key.Nombre, Cantidad = g.Sum(a => a.Cantidad) })
                .ToListAsync();
            // A null FechaRetorno marks a tool still out on loan; the oldest departures come
            // first.
            var herramientas = await context.HerramientaMovimientos
                .Where(m => m.Entrega.ProyectoId == id && m.InquilinoId == inquilinoId && m.FechaRetorno == null)
                .OrderBy(m => m.FechaSalida)
                .Select(m => new HerramientaPendienteDTO
                {
                    HerramientaId = m.HerramientaId,
                    Nombre = m.Herramienta.Nombre,
                    CodigoActivo = m.Herramienta.CodigoActivo,
                    EmpleadoNombre = m.Empleado.Nombre + " " + m.Empleado.Ap_Paterno,
                    FechaSalida = m.FechaSalida,
                })
                .ToListAsync();
            return new MaterialInstaladoDTO { Material = material, HerramientasPendientes = herramientas };
        }

        /// <summary>
        /// Updates a project of the caller's tenant; the lead and template are validated only when
        /// they change.
        /// </summary>
        [Route("PutProyecto")]
        [HttpPut]
        public async Task<ActionResult> PutProyecto(Proyecto proyecto)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var proyectoDB = await context.Proyectos.FirstOrDefaultAsync(x => x.ProyectoId == proyecto.ProyectoId && x.InquilinoId == inquilinoId);

            if (proyectoDB == null)
            {
                return NotFound();
            }

            // Both ids are read before Map overwrites them, so the checks below can tell whether
            // they changed.
            var empleadoAnterior = proyectoDB.EmpleadoId;
            var plantillaAnterior = proyectoDB.PlantillaProyectoId;
            proyectoDB = mapper.Map(proyecto, proyectoDB);
            // Set again after mapping so a tenant id in the body cannot move the project.
            proyectoDB.InquilinoId = inquilinoId;
            //Asigancion de cliente a proyecto
            if (proyecto.Cliente != null)
            {
                // Nested Cliente, Empleado and PlantillaProyecto objects each override the id the
                // mapper copied.
                proyectoDB.ClienteId = proyecto.Cliente.ClienteId;
            }

            //Edita empleado a proyecto
            if (proyecto.Empleado != null)
            {
                proyectoDB.EmpleadoId = proyecto.Empleado.EmpleadoId;
            }

            //Edita PlantillaProyecto a proyecto
            if (proyecto.PlantillaProyecto != null)
            {
                proyectoDB.PlantillaProyectoId = proyecto.PlantillaProyecto.PlantillaProyectoId;
            }

            // Keeping the current lead or template needs no query. A rejected change returns
            // before SaveChangesAsync, so nothing mapped is written.
            if (proyectoDB.EmpleadoId != empleadoAnterior && !await context.Empleados.AnyAsync(x => x.EmpleadoId == proyectoDB.EmpleadoId && x.InquilinoId == inquilinoId))
            {
                return BadRequest("El jefe de proyecto no es válido");
            }

            if (proyectoDB.PlantillaProyectoId != plantillaAnterior && !await context.PlantillasProyectos.AnyAsync(x => x.PlantillaProyectoId == proyectoDB.PlantillaProyectoId && x.InquilinoId == inquilinoId))
            {
                return BadRequest("La plantilla seleccionada no es válida");
            }

            // proyectoDB is tracked, so this save writes the mapped and overridden values.
            await context.SaveChangesAsync();

            return NoContent();
        }


        /// <summary>
        /// Deletes a project only when it belongs to the caller's tenant.
        /// </summary>
        [Route("RemoverProyecto/{id}")]
        [HttpDelete]
        public async Task<ActionResult> DeleteProyecto(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var proyecto = await context.Proyectos.FirstOrDefaultAsync(x => x.ProyectoId == id && x.InquilinoId == inquilinoId);

            if (proyecto == null)
            {
                return NotFound();
            }

            context.Remove(proyecto);
            await context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Creates an activity under a task of the tenant, with the next activity number and a
        /// required responsible employee.
        /// </summary>
        [Route("Actividad")]
        [HttpPost]
        public async Task<ActionResult<Guid>> PostActividad(Actividad actividad)
        {

            Guid inquilinoId = await InquilinoActualAsync();
            actividad.InquilinoId = inquilinoId;

            // Tarea must be present in the request; a null one throws here instead of producing a
            // 400.
            actividad.TareaId = actividad.Tarea.TareaId;
            actividad.Tarea = null;

            if (!await context.Tareas.AnyAsync(x => x.TareaId == actividad.TareaId && x.InquilinoId == inquilinoId))
            {
                return BadRequest("La tarea seleccionada no es válida");
            }

            // The number is taken per tenant and is obtained before the employee check below.
            actividad.NumerodeActividad = await folios.SiguienteAsync(
                inquilinoId,
                "Actividad",
                async () => await context.Actividades.Where(x => x.InquilinoId == inquilinoId).MaxAsync(x => (int?)x.NumerodeActividad) ?? 0
            );

            //Asignacion de empleado
            if (actividad.Empleado != null)
            {
                // The id is moved into the foreign key and the navigation cleared so Add does not
                // insert the employee again; then its tenant is checked.
                actividad.EmpleadoId = actividad.Empleado.EmpleadoId;
                actividad.Empleado = null;

                if (!await context.Empleados.AnyAsync(x => x.EmpleadoId == actividad.EmpleadoId && x.InquilinoId == inquilinoId))
                {
                    return BadRequest("El empleado asignado no es válido");
                }

            }
            else
            {
                string mensaje = "Debe asignar un empleado responsable de la actividad";
                return BadRequest(mensaje);
            }
            //Fin asignación empleado

            context.Add(actividad);
            await context.SaveChangesAsync();

            // ActividadId is nullable on this model, so the id is returned only when the save has
            // set it.
            if (actividad.ActividadId.HasValue)
            {
                return actividad.ActividadId.Value;
            }
            return null;
        }

        /// <summary>
        /// Pages a task's activities in memory, with the same arithmetic as the task list. The task
        /// is loaded with its activities, then each activity is fetched again by id, one query per
        /// activity, in the collection's order.
        /// </summary>
        [Route("ListaActividades/{id}")]
        [HttpGet]
        public async Task<ActionResult<PaginadorGenerico<Actividad>>> GetActividad(Guid id, int pagina, int registros_por_pagina = 10)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var empleado = context.Tareas.Where(x => x.TareaId == id && x.InquilinoId == inquilinoId).Include(x => x.Actividad).ThenInclude(x => x.Empleado).FirstOrDefault();
            if (empleado == null)
            {
                return NotFound();
            }

            List<Actividad> infoEmpleado = new List<Actividad>();

            foreach (var item in empleado.Actividad)
            {
                Actividad info = context.Actividades.Where(x => x.ActividadId == item.ActividadId)
                                .FirstOrDefault();

                infoEmpleado.Add(info);
            }

            int _TotalRegistros = 0;
            int _TotalPaginas = 0;

            _TotalRegistros = infoEmpleado.Count();
            infoEmpleado = infoEmpleado.Skip((pagina - 1) * registros_por_pagina).Take(registros_por_pagina).ToList();
            _TotalPaginas = (int)(Math.Ceiling((Double)(_TotalRegistros) / (Double)registros_por_pagina));

            PaginadorGenerico<Actividad> paginadorGenerico = new PaginadorGenerico<Actividad>();
            paginadorGenerico.RegistrosPorPagina = registros_por_pagina;
            paginadorGenerico.TotalRegistros = _TotalRegistros;
            paginadorGenerico.TotalPaginas = _TotalPaginas;
            paginadorGenerico.PaginaActual = pagina;
            paginadorGenerico.Resultado = infoEmpleado;
            return paginadorGenerico;
        }

        /// <summary>
        /// Loads one activity of the tenant with its employee.
        /// </summary>
        [Route("ObtenerActividad/{id}")]
        [HttpGet]
        public async Task<ActionResult<Actividad>> GetActividad(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var actividad = await context.Actividades.Where(x => x.ActividadId == id && x.InquilinoId == inquilinoId).Include(x => x.Empleado)
                .FirstOrDefaultAsync();

            if (actividad == null)
            {
                return NotFound();
            }

            return actividad;
        }

        /// <summary>
        /// Updates an activity of the caller's tenant; its task and employee are re-checked only
        /// when they change.
        /// </summary>
        [Route("PutActividad")]
        [HttpPut]
        public async Task<ActionResult> PutActividad(Actividad actividad)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var actividadDB = await context.Actividades.FirstOrDefaultAsync(x => x.ActividadId == actividad.ActividadId && x.InquilinoId == inquilinoId);

            if (actividadDB == null)
            {
                return NotFound();
            }

            // Both ids are read before Map overwrites them, so the checks below can tell whether
            // they changed.
            var tareaAnterior = actividadDB.TareaId;
            var empleadoAnterior = actividadDB.EmpleadoId;
            actividadDB = mapper.Map(actividad, actividadDB);
            actividadDB.InquilinoId = inquilinoId;
            //Edita empleado de la actividad
            if (actividad.Empleado != null)
            {
                // A nested Empleado takes precedence over the EmpleadoId the mapper copied.
                actividadDB.EmpleadoId = actividad.Empleado.EmpleadoId;
            }

            // A rejected task or employee returns before SaveChangesAsync, so the mapped values
            // are not written.
            if (actividadDB.TareaId != tareaAnterior && !await context.Tareas.AnyAsync(x => x.TareaId == actividadDB.TareaId && x.InquilinoId == inquilinoId))
            {
                return BadRequest("La tarea seleccionada no es válida");
            }

            if (actividadDB.EmpleadoId != empleadoAnterior && !await context.Empleados.AnyAsync(x => x.EmpleadoId == actividadDB.EmpleadoId && x.InquilinoId == inquilinoId))
            {
                return BadRequest("El empleado asignado no es válido");
            }


            await context.SaveChangesAsync();

            return NoContent();
        }


        /// <summary>
        /// Deletes an activity only when it belongs to the caller's tenant.
        /// </summary>
        [Route("RemoverActividad/{id}")]
        [HttpDelete]
        public async Task<ActionResult> DeleteActividad(Guid id)
        {
            Guid inquilinoId = await InquilinoActualAsync();
            var actividad = await context.Actividades.FirstOrDefaultAsync(x => x.ActividadId == id && x.InquilinoId == inquilinoId);

            if (actividad == null)
            {
                return NotFound();
            }

            context.Remove(actividad);
            await context.SaveChangesAsync();

            return NoContent();
        }

        //Lista etapas
        [Route("Etapa/{id}")]
        [HttpGet]
        public async Task<ActionResult<PaginadorGenerico<Etapa>>> GetEtapa(Guid id, int pagina, int registros_por_pagina = 10)
        {
            // The route id here is a template id: the template is resolved within the tenant and
            // its stages are then paged in memory.
            Guid inquilinoId = await InquilinoActualAsync();
            var proyecto = context.PlantillasProyectos.Where(x => x.PlantillaProyectoId == id && x.InquilinoId == inquilinoId).Include(x => x.PlantillaEtapas).ThenInclude(x => x.Etapa).FirstOrDefault();
            if (proyecto == null)
            {
                return NotFound();
            }

            List<Etapa> infoEtapa = new List<Etapa>();

            // Each stage is loaded again with its responsible employee, one query per stage, in
            // PlantillaEtapas order.
            foreach (var item in proyecto.PlantillaEtapas)
            {
                Etapa info = context.Etapas.Where(x => x.EtapaId == item.EtapaId && x.InquilinoId == inquilinoId).Include(x => x.Empleado)
                                .FirstOrDefault();

                infoEtapa.Add(info);
            }

            int _TotalRegistros = 0;
            int _TotalPaginas = 0;

            // Same paging arithmetic as the task list: 12 stages at 10 per page give 2 pages, and
            // page 2 holds 2 stages.
            _TotalRegistros = infoEtapa.Count();
            infoEtapa = infoEtapa.Skip((pagina - 1) * registros_por_pagina).Take(registros_por_pagina).ToList();
            _TotalPaginas = (int)(Math.Ceiling((Double)(_TotalRegistros) / (Double)registros_por_pagina));

            PaginadorGenerico<Etapa> paginadorGenerico = new PaginadorGenerico<Etapa>();
            paginadorGenerico.RegistrosPorPagina = registros_por_pagina;
            paginadorGenerico.TotalRegistros = _TotalRegistros;
            paginadorGenerico.TotalPaginas = _TotalPaginas;
            paginadorGenerico.PaginaActual = pagina;
            paginadorGenerico.Resultado = infoEtapa;

            return paginadorGenerico;
        }
    }
}
