/*
 * Exposes admin-only HTTP endpoints to list, create, read, update and deactivate employee records,
 * limited to the tenant (InquilinoId) of the signed-in user. Each action resolves that tenant by
 * loading the Identity user together with its Inquilino, then filters or stamps employees with it.
 * Writes share one pattern: lookup entities sent by the client are attached unchanged or reduced
 * to foreign keys, IMSS data and addresses are inserted or updated by their ids, and department
 * and position links are rebuilt. Before any write, ErrorApplicationUser checks that a linked
 * login belongs to the tenant and to no other employee.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Server.Controllers.ControladoresNomina
{
    /// <summary>
    /// Only bearer-token callers in the admin role reach these actions; tenant isolation itself is
    /// done inside each action, not by these attributes.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class PersonaController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly IMapper mapper;
        private readonly UserManager<ApplicationUser> _userManager;  

        public PersonaController(ApplicationDbContext context,IMapper mapper, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            this.mapper = mapper;
            _userManager = userManager; 
        }

        [HttpGet]
        public async Task<ActionResult<List<Empleado>>> GetEmp([FromQuery] PaginacionDTO paginacion) 
        {

            var user = await _userManager.GetUserAsync(HttpContext.User);
            // The user is queried again because GetUserAsync does not load the Inquilino
            // navigation, and the tenant id is read from it below.
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();


            var queryable = context.Empleados
                                                .Include(x=>x.DatosImss)
                                                .Include(x => x.DepartamentosAsignados).ThenInclude(x => x.Departamento)
                                                .Include(x =>x.FormadePago)
                                                .Include(x => x.FrecuenciaPago)
                                                .Include(x => x.RegimenFiscal)
                                                .Include(x=>x.Vacaciones)
                                                .Include(x=>x.Direccion)
                                                .Include(x=>x.Bancos)
                                                .Include(x=>x.CuentasBancarias)
                                                .Include(x=>x.Turnos)
                                                .Where(x=>x.Activo == true)
                                                .Where(x=>x.InquilinoId == usercontodo.Inquilino.InquilinoId)
                                                .AsQueryable();

            // The helper gets the unpaged, filtered query and the page size, so it can work on the
            // full count before Paginar narrows the query to one page.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Empleado empleado)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

            // The tenant always comes from the caller's account, overwriting whatever InquilinoId
            // the request body carried.
            empleado.InquilinoId = usercontodo.Inquilino.InquilinoId;

            // Guid.Empty is passed because the new employee has no id yet, so any other employee
            // already holding the same login counts as a conflict.
            var errorUsuario = await ErrorApplicationUser(empleado, Guid.Empty);

            if (errorUsuario != null)
            {
                return BadRequest(errorUsuario);
            }

            // The tenant's NumeracionEmpleado concept works as a counter: its Valor is the next
            // employee number. For example, Valor "41" gives this employee 41 and stores "42".
            // int.Parse throws if Valor is not an integer string.
            var num_empleado = context.Conceptos.Where(x => x.InquilinoId == empleado.InquilinoId && x.Tipo == TipoDeConcepto.NumeracionEmpleado).FirstOrDefault();
            empleado.Num_Empleado = int.Parse(num_empleado.Valor);

            num_empleado.Valor = (empleado.Num_Empleado + 1).ToString();

            // The counter update is only tracked here; it is written by the first SaveChangesAsync
            // together with the new employee.
            context.Update(num_empleado);

            empleado.PersonaId = Guid.NewGuid();
            // PersonaId and EmpleadoId get the same new Guid, which is why the read endpoints can
            // look employees up by PersonaId with the id this action returns.
            empleado.EmpleadoId = empleado.PersonaId;
            empleado.Activo = true;
            if(empleado.Foto == Guid.Empty)
            {
                // A fixed default photo id is used when the client sent none.
                empleado.Foto = Guid.Parse("f2485852-9539-4af8-84e5-cb14f432c41e");
            }

            // Each lookup object from the client is reduced to its foreign key and its navigation
            // is cleared, so that context.Add does not try to insert the lookup row again as a new
            // entity.
            if (empleado.FormadePago != null)
            {
                empleado.FormadePagoId = empleado.FormadePago.FormadePagoId;
                empleado.FormadePago = null;
            }

            if (empleado.RegimenFiscal != null)
            {
                empleado.RegimenFiscalId = empleado.RegimenFiscal.RegimenFiscalId;
                empleado.RegimenFiscal = null;
            }

            if (empleado.FrecuenciaPago != null)
            {
                empleado.FrecuenciaPagoId = empleado.FrecuenciaPago.FrecuenciaPagoId;
                empleado.FrecuenciaPago = null;
            }

            if (empleado.Bancos != null)
            {
                empleado.BancosId = empleado.Bancos.BancosId;
                empleado.Bancos = null;
            }

            if (empleado.CuentasBancarias != null)
            {
                empleado.CuentasBancariasId = empleado.CuentasBancarias.CuentasBancariasId;
                empleado.CuentasBancarias = null;
            }

            if (empleado.Vacaciones != null)
            {
                empleado.VacacionesId = empleado.Vacaciones.VacacionesId;
                empleado.Vacaciones = null;
            }

            if (empleado.Turnos != null)
            {
                empleado.TurnosId = empleado.Turnos.TurnosId;
                empleado.Turnos = null;
            }

            // IMSS data is new for a new employee, so it gets its own id, is added explicitly and
            // is then linked only by ImssId.
            if (empleado.DatosImss != null)
            {
                
                empleado.DatosImss.ImssId = Guid.NewGuid();

                context.Imss.Add(empleado.DatosImss);
                empleado.ImssId = empleado.DatosImss.ImssId; 
                empleado.DatosImss = null;
            }
            else
            {
                empleado.DatosImss = null;
            }

            // Department and position links are held aside and left off the first insert; they are
            // attached after the employee row exists.
            var departamentos = empleado.DepartamentosAsignados;
            empleado.DepartamentosAsignados = null;


            var puestos = empleado.EmpleadoPuestos;
            empleado.EmpleadoPuestos = null;

            context.Add(empleado);


            await context.SaveChangesAsync();
            // Each department link is pointed at the saved employee by id and its navigations are
            // cleared, so saving the link does not re-insert the department or the employee.
            foreach (var item in departamentos)
            {
                item.EmpleadoId = empleado.EmpleadoId;
                item.DepartamentoId = item.Departamento.DepartamentoId;
                item.Departamento = null;
                item.Empleado = null;
            }
            // The employee added above is already tracked, so this query by key hands back that
            // tracked instance; the mapping and collection assignment below then go through change
            // tracking.
            var entidad = await context.Empleados.FirstOrDefaultAsync(x => x.EmpleadoId == empleado.EmpleadoId);

            if (entidad is null)
            {
                return NotFound();
            }

            entidad = mapper.Map(empleado, entidad);

            entidad.DepartamentosAsignados = departamentos;
            entidad.EmpleadoPuestos = puestos;

            // This second save inserts the department and position link rows set just above.
            await context.SaveChangesAsync();

            return empleado.EmpleadoId;
        }

        //Obtiene del empleado
        [HttpGet("{id}")]
        public async Task<ActionResult<EmpleadoDetallesDTO>> GetEmpleado(Guid id)
        {
            // The lookup is by PersonaId and tenant, so an id from another tenant yields 404
            // rather than the record.
            var inquilinoId = await ObtenerInquilinoIdActual();

            var entidad = await context.Empleados
                                       .Include(x=>x.DatosImss)
                                       .Include(x => x.DepartamentosAsignados).ThenInclude(x => x.Departamento)
                                       .Include(x =>x.EmpleadoPuestos)
                                       .Include(x =>x.FormadePago)
                                       .Include(x =>x.FrecuenciaPago)
                                       .Include(x =>x.RegimenFiscal)
                                       .Include(x =>x.Vacaciones)
                                       .Include(x => x.Direccion)
                                       .Include(x =>x.Bancos)
                                       .Include(x =>x.CuentasBancarias)
                                       .Include(x =>x.Turnos)
                                       .Where(x => x.PersonaId == id && x.InquilinoId == inquilinoId).FirstOrDefaultAsync();

            if (entidad is null)
            {
                return NotFound();
            }

            var model = new EmpleadoDetallesDTO();

            model.Empleado = entidad;
            // Departments and position values are flattened out of the join rows so the client
            // gets them directly.
            model.Departamento = entidad.DepartamentosAsignados.Select(x => x.Departamento).ToList();
            model.TipoDePuesto = entidad.EmpleadoPuestos.Select(x=>x.TipoDePuesto).ToList();

            return model;
        }


        [HttpGet("Actualizar/{id}")]
        public async Task<ActionResult<EmpleadoActualizacionDTO>> PutGet(Guid id)
        {   
            // The detail action is reused; a 404 from it is passed through, otherwise its DTO
            // arrives through Value by the implicit ActionResult conversion.
            var empleadoActionResult = await GetEmpleado(id);

            if (empleadoActionResult.Result is NotFoundResult)
            {
                return NotFound();
            }

            var empleado = empleadoActionResult.Value;


            var puestosSeleccionadosIds = empleado.TipoDePuesto;
            var todosPuestos = Enum.GetValues(typeof(TipoDePuesto)).Cast<TipoDePuesto>().ToList();


            // The complement of the selected positions over every TipoDePuesto value; for example,
            // with values A, B, C and B selected, A and C are returned as not selected.
            var puestosNoSeleccionados = todosPuestos.Where(x=>!puestosSeleccionadosIds.Contains(x)).ToList();


            var departamentosSeleccionadosIds = empleado.Departamento.Select(x => x.DepartamentoId).ToList();


            var model = new EmpleadoActualizacionDTO()
            {
                Empleado = empleado.Empleado,
                PuestoSeleccionados = empleado.TipoDePuesto,
                PuestoNoSeleccionados = puestosNoSeleccionados,
                Departamento = empleado.Departamento
            };

            return model;
        }

        [HttpPut]
        public async Task<ActionResult> PutEmpleado(Empleado empleado)
        {
            var inquilinoId = await ObtenerInquilinoIdActual();

            // The employee must exist in the caller's tenant; the stored tenant is then copied
            // over so the body cannot move the record to another tenant.
            var empleadoDB = await context.Empleados.FirstOrDefaultAsync(x => x.EmpleadoId == empleado.EmpleadoId && x.InquilinoId == inquilinoId);

            if (empleadoDB is null)
            {
                return NotFound();
            }

            empleado.InquilinoId = empleadoDB.InquilinoId;

            // The employee's own id is excluded, so keeping the login already linked to this
            // employee is not a conflict.
            var errorUsuario = await ErrorApplicationUser(empleado, empleado.EmpleadoId);

            if (errorUsuario != null)
            {
                return BadRequest(errorUsuario);
            }

            if (empleado.DatosImss != null)
            {
                // An empty ImssId means new IMSS data to insert; a non-empty one must equal the id
                // stored for this employee before it may be updated.
                if (empleado.DatosImss.ImssId == Guid.Empty)
                {
                    context.Entry(empleado.DatosImss).State = EntityState.Added;
                }
                else
                {
                    if (empleado.DatosImss.ImssId != empleadoDB.ImssId)
                    {
                        return BadRequest("Los datos del IMSS no pertenecen al empleado");
                    }
                    context.Entry(empleado.DatosImss).State = EntityState.Modified;
                }
            }

            if (empleado.CuentasBancarias != null)
            {
                // Lookup entities are attached as Unchanged so saving links to them by key without
                // inserting or overwriting the lookup rows.
                context.Entry(empleado.CuentasBancarias).State = EntityState.Unchanged;
            }

            if (empleado.Bancos != null)
            {
                context.Entry(empleado.Bancos).State = EntityState.Unchanged;
            }

            if (empleado.FrecuenciaPago != null)
            {
                context.Entry(empleado.FrecuenciaPago).State = EntityState.Unchanged;
            }

            if (empleado.FormadePago != null)
            {
                context.Entry(empleado.FormadePago).State = EntityState.Unchanged;
            }  

            if (empleado.RegimenFiscal != null)
            {
                context.Entry(empleado.RegimenFiscal).State = EntityState.Unchanged;
            }

            if (empleado.Vacaciones != null)
            {
                context.Entry(empleado.Vacaciones).State = EntityState.Unchanged;
            }

            if (empleado.Turnos != null)
            {
                context.Entry(empleado.Turnos).State = EntityState.Unchanged;
            }

            // Addresses whose ids belong to another employee are refused before any address state
            // is set.
            if (!await DireccionesPertenecenAEmpleado(empleado))
            {
                return BadRequest("Las direcciones no pertenecen al empleado");
            }

            foreach (var direccion in empleado.Direccion)
            {
                // An address with an id is updated, one without an id is inserted.
                if (direccion.DireccionId != null)
                {
                    context.Entry(direccion).State = EntityState.Modified;
                }
                else
                {
                    context.Entry(direccion).State = EntityState.Added;
                }
            }

            //Una vez que se guarden las direcciones se eliminan las que se quitaron. 

            var listadoDireccionesIds = empleado.Direccion.Select(x => x.DireccionId).ToList();

            // Stored addresses of this employee, in this tenant, whose ids were not sent back are
            // deleted when the changes are saved.
            var direccionesQuitadas = await context.Direcciones.Where(x => !listadoDireccionesIds.Contains(x.DireccionId)&& x.Empleado.PersonaId == empleado.PersonaId && x.Empleado.InquilinoId == empleado.InquilinoId).ToListAsync();

            context.RemoveRange(direccionesQuitadas);

            // AutoMapper copies the request's values onto the tracked database row, so only
            // changed columns are written on save.
            empleadoDB = mapper.Map(empleado, empleadoDB);

            // These raw deletes run at once, before and apart from SaveChangesAsync, clearing the
            // employee's position and department links so the collections assigned next are
            // inserted as the full new set.
            await context.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM EmpleadoPuestos WHERE EmpleadoId = {empleado.EmpleadoId};");
            await context.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM DepartamentoEmpleado WHERE EmpleadoId = {empleado.EmpleadoId};");

            empleadoDB.DepartamentosAsignados = empleado.DepartamentosAsignados;
            empleadoDB.EmpleadoPuestos = empleado.EmpleadoPuestos;

            await context.SaveChangesAsync();

            return NoContent();
        }

        [Route("DarDeBaja")]
        [HttpPut]
        public async Task<ActionResult> PutBaja(Empleado empleado)
        {
            var inquilinoId = await ObtenerInquilinoIdActual();

            // Existence is checked with AnyAsync, which tracks no Empleado, so attaching the
            // request object as Modified below does not clash with an already tracked instance of
            // the same key.
            var existeEnInquilino = await context.Empleados.AnyAsync(x => x.EmpleadoId == empleado.EmpleadoId && x.InquilinoId == inquilinoId);

            if (!existeEnInquilino)
            {
                return NotFound();
            }

            // The tenant is forced to the caller's own before the login check and before the whole
            // object is marked Modified.
            empleado.InquilinoId = inquilinoId;

            var errorUsuario = await ErrorApplicationUser(empleado, empleado.EmpleadoId);

            if (errorUsuario != null)
            {
                return BadRequest(errorUsuario);
            }

            // The current ImssId is read by projection, again without tracking an Empleado, for
            // the IMSS ownership check below.
            var imssIdActual = await context.Empleados.Where(x => x.EmpleadoId == empleado.EmpleadoId).Select(x => x.ImssId).FirstOrDefaultAsync();

            empleado.Activo = false;
            empleado.Fecha_Baja = DateTime.Now;
            // Marking the request object Modified writes all of its scalar columns from the
            // request body, not only Activo and Fecha_Baja, which uses local server time.
            context.Entry(empleado).State = EntityState.Modified;

            if (empleado.DatosImss != null)
            {
                if (empleado.DatosImss.ImssId == Guid.Empty)
                {
                    context.Entry(empleado.DatosImss).State = EntityState.Added;
                }
                else
                {
                    if (empleado.DatosImss.ImssId != imssIdActual)
                    {
                        return BadRequest("Los datos del IMSS no pertenecen al empleado");
                    }
                    context.Entry(empleado.DatosImss).State = EntityState.Modified;
                }
            }

            if (empleado.CuentasBancarias != null)
            {
                context.Entry(empleado.CuentasBancarias).State = EntityState.Unchanged;
            }

            if (empleado.Bancos != null)
            {
                context.Entry(empleado.Bancos).State = EntityState.Unchanged;
            }

            if (empleado.FrecuenciaPago != null)
            {
                context.Entry(empleado.FrecuenciaPago).State = EntityState.Unchanged;
            }

            if (empleado.FormadePago != null)
            {
                context.Entry(empleado.FormadePago).State = EntityState.Unchanged;
            }

            if (empleado.RegimenFiscal != null)
            {
                context.Entry(empleado.RegimenFiscal).State = EntityState.Unchanged;
            }

            if (empleado.Vacaciones != null)
            {
                context.Entry(empleado.Vacaciones).State = EntityState.Unchanged;
            }

            if (empleado.Turnos != null)
            {
                context.Entry(empleado.Turnos).State = EntityState.Unchanged;
            }

            // Addresses follow the same rules as in PutEmpleado: ownership check, update by id or
            // insert, then removal of the ones not sent; department and position links are not
            // touched here.
            if (!await DireccionesPertenecenAEmpleado(empleado))
            {
                return BadRequest("Las direcciones no pertenecen al empleado");
            }

            foreach (var direccion in empleado.Direccion)
            {
                if (direccion.DireccionId != null)
                {
                    context.Entry(direccion).State = EntityState.Modified;
                }
                else
                {
                    context.Entry(direccion).State = EntityState.Added;
                }
            }

            //Una vez que se guarden las direcciones se eliminan las que se quitaron. 

            var listadoDireccionesIds = empleado.Direccion.Select(x => x.DireccionId).ToList();

            var direccionesQuitadas = await context.Direcciones.Where(x => !listadoDireccionesIds.Contains(x.DireccionId) && x.Empleado.PersonaId == empleado.PersonaId && x.Empleado.InquilinoId == inquilinoId).ToListAsync();

            context.RemoveRange(direccionesQuitadas);

            await context.SaveChangesAsync();

            return NoContent();
        }

        [Route("ListaEmpleadosSencilla")]
        [HttpGet]
        public async Task<ActionResult<List<Empleado>>> GetEmpSen()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();

            // Returns only active employees of the tenant, without related data or paging.
            return await context.Empleados.Where(x=>x.Activo == true).Where(x=>x.InquilinoId== usercontodo.Inquilino.InquilinoId).ToListAsync();
        }

        [HttpGet("Details/{id}")]
        public async Task<ActionResult<EmpleadoDetallesDTO>> Detalles(Guid id)
        {
            // A lighter detail query that loads only department and position links, and matches on
            // PersonaId within the tenant.
            var inquilinoId = await ObtenerInquilinoIdActual();

            var entidad = await context.Empleados
                                       .Include(x => x.DepartamentosAsignados).ThenInclude(x => x.Departamento)
                                       .Include(x => x.EmpleadoPuestos)
                                       .Where(x => x.PersonaId == id && x.InquilinoId == inquilinoId).FirstOrDefaultAsync();

            if (entidad is null)
            {
                return NotFound();
            }

            var model = new EmpleadoDetallesDTO();

            model.Empleado = entidad;
            model.Departamento = entidad.DepartamentosAsignados.Select(x => x.Departamento).ToList();
            model.TipoDePuesto = entidad.EmpleadoPuestos.Select(x => x.TipoDePuesto).ToList();

            return model;
        }

        /// <summary>
        /// Shared by most actions: loads the Identity user, reloads it with Inquilino, and returns
        /// that tenant id.
        /// </summary>
        private async Task<Guid> ObtenerInquilinoIdActual()
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            return usercontodo.Inquilino.InquilinoId;
        }

        private async Task<bool> DireccionesPertenecenAEmpleado(Empleado empleado)
        {
            // Returns false when any submitted address id is already stored for a different
            // employee; an empty address list returns true.
            var direccionesIds = empleado.Direccion.Select(x => x.DireccionId).ToList();

            return !await context.Direcciones.AnyAsync(x => direccionesIds.Contains(x.DireccionId) && x.Empleado.EmpleadoId != empleado.EmpleadoId);
        }

        /// <summary>
        /// Normalizes the employee's linked user id and returns why that user can't be linked to the
        /// employee (another company's user, or one already linked to another employee), or null.
        /// </summary>
        private async Task<string> ErrorApplicationUser(Empleado empleado, Guid empleadoId)
        {
            // Blank ids are turned into null first, so both checks below treat an empty or
            // whitespace login as no login at all.
            NormalizarApplicationUserId(empleado);

            if (!await ApplicationUserPerteneceAInquilino(empleado.ApplicationUserId, empleado.InquilinoId))
            {
                return "El usuario seleccionado no pertenece a la empresa actual";
            }

            if (await ApplicationUserAsignadoAOtroEmpleado(empleado.ApplicationUserId, empleado.InquilinoId, empleadoId))
            {
                return "El usuario seleccionado ya está vinculado a otro empleado";
            }

            return null;
        }

        private static void NormalizarApplicationUserId(Empleado empleado)
        {
            // An empty or whitespace ApplicationUserId is stored as null instead of as a blank
            // string.
            if (string.IsNullOrWhiteSpace(empleado.ApplicationUserId))
            {
                empleado.ApplicationUserId = null;
            }
        }

        private async Task<bool> ApplicationUserPerteneceAInquilino(string? applicationUserId, Guid inquilinoId)
        {
            // No linked login means nothing to check, so it passes.
            if (string.IsNullOrWhiteSpace(applicationUserId))
            {
                return true;
            }

            // A login passes directly when its own Inquilino is the employee's tenant.
            var perteneceDirecto = await context.Users.AnyAsync(
                x => x.Id == applicationUserId && x.Inquilino.InquilinoId == inquilinoId);

            if (perteneceDirecto)
            {
                return true;
            }

            // When the UsuarioEmpresas table is absent, a login from another tenant is refused
            // without querying it.
            if (!TablaUsuarioEmpresasExiste())
            {
                return false;
            }

            // Otherwise the login passes only through an active UsuarioEmpresas membership in this
            // tenant.
            return await context.UsuarioEmpresas.AnyAsync(
                x => x.Activo && x.UserId == applicationUserId && x.InquilinoId == inquilinoId);
        }

        private async Task<bool> ApplicationUserAsignadoAOtroEmpleado(string? applicationUserId, Guid inquilinoId, Guid empleadoId)
        {
            if (string.IsNullOrWhiteSpace(applicationUserId))
            {
                return false;
            }

            // True when another employee of the same tenant already holds this login; on create,
            // Guid.Empty excludes no real employee.
            return await context.Empleados.AnyAsync(
                x => x.InquilinoId == inquilinoId
                     && x.ApplicationUserId == applicationUserId
                     && x.EmpleadoId != empleadoId);
        }

        private bool TablaUsuarioEmpresasExiste()
        {
            // Reads the SQL Server catalog on every call. The column is aliased Value because
            // SqlQueryRaw for a scalar type reads the column named Value.
            var resultado = context.Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS Value FROM sys.tables WHERE name = 'UsuarioEmpresas'").AsEnumerable().FirstOrDefault();

            return resultado > 0;
        }

        //Obtiene lista de empleados a través de un departamento
        [Route("FiltroEmpleados/{id}")]
        [HttpGet]
        public async Task<ActionResult<List<Empleado>>> Filtro(Guid id)
        {
            List<Empleado> empleados = new List<Empleado>();

            var inquilinoId = await ObtenerInquilinoIdActual();

            // Department links are filtered by the department id and by the linked employee's
            // tenant, so another tenant's department yields an empty list.
            var empleadosListaIntermedia = context.DepartamentoEmpleado.Where(x => x.DepartamentoId == id && x.Empleado.InquilinoId == inquilinoId).ToList();
            foreach (var item in empleadosListaIntermedia)
            {
                // Each employee is fetched with its own query in link order, and inactive
                // employees are included.
                var emp = context.Empleados.Where(x => x.EmpleadoId == item.EmpleadoId).FirstOrDefault();
                empleados.Add(emp);
            }

            return empleados;
        }

    }
}
