/*
 * Exposes admin-only endpoints, scoped to the caller's tenant, for employer registrations,
 * employee assignment to them, contribution periods and two social-security file queries. Every
 * action first resolves the tenant through InquilinoActualAsync, then filters every read and
 * lookup by that tenant id, so records of other tenants behave as not found. A period moves from
 * creation (Capturado) through calculation to paid, and only a paid period is protected from
 * deletion. The two query endpoints build an Excel file through helper classes, return it as
 * base64, and write a ConsultaUnicaImss log row in the same save.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using System.Security.Claims;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Server.Controllers.Sua {

	[ApiController]
	[Route("api/[controller]")]
	[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
	public partial class SuaController : ControllerBase {

		private readonly ApplicationDbContext context;
		private readonly UserManager<ApplicationUser> _userManager;

		public SuaController(ApplicationDbContext context, UserManager<ApplicationUser> userManager) {
			this.context = context;
			_userManager = userManager;
		}

		/// <summary>
		/// Loads the signed-in user, then re-reads that user from the context with its Inquilino
		/// included, and returns the tenant id with the user id; the user id is stored as creator
		/// or log author by the actions that create rows.
		/// </summary>
		private async Task<(Guid inquilinoId, string userId)> InquilinoActualAsync() {
			var user = await _userManager.GetUserAsync(HttpContext.User);
			var inquilino = await context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();
			return (inquilino!.Inquilino!.InquilinoId, user.Id);
		}

		#region Registros patronales

		[HttpGet("registros-patronales")]
		public async Task<ActionResult<List<RegistroPatronalDTO>>> GetRegistros([FromQuery] bool incluirInactivos = false) {
			var (inquilinoId, _) = await InquilinoActualAsync();
			// Registrations are always restricted to the tenant; inactive ones are added only when
			// incluirInactivos is true.
			var q = context.RegistrosPatronales.Where(x => x.InquilinoId == inquilinoId);
			if (!incluirInactivos) q = q.Where(x => x.Activo);

			// TotalEmpleados is counted in the projection, so the count covers both active and
			// inactive employees linked to the registration.
			return await q.OrderBy(x => x.Registro)
				.Select(x => new RegistroPatronalDTO {
					RegistroPatronalId = x.RegistroPatronalId,
					Registro = x.Registro,
					Rfc = x.Rfc,
					RazonSocial = x.RazonSocial,
					ClaseRiesgo = x.ClaseRiesgo,
					Fraccion = x.Fraccion,
					Zona = x.Zona,
					PrimaRiesgoTrabajo = x.PrimaRiesgoTrabajo,
					Delegacion = x.Delegacion,
					Subdelegacion = x.Subdelegacion,
					RepresentanteLegal = x.RepresentanteLegal,
					Activo = x.Activo,
					TotalEmpleados = x.Empleados.Count
				})
				.ToListAsync();
		}

		[HttpPost("registros-patronales")]
		public async Task<ActionResult<Guid>> GuardarRegistro(GuardarRegistroPatronalDTO dto) {
			var (inquilinoId, userId) = await InquilinoActualAsync();

			// Validation runs before any lookup, so a request with a blank Registro or RazonSocial
			// is rejected without touching the database.
			if (string.IsNullOrWhiteSpace(dto.Registro))
				return BadRequest("El registro patronal es requerido");
			if (string.IsNullOrWhiteSpace(dto.RazonSocial))
				return BadRequest("La razón social es requerida");
			// The bound is inclusive: 0 and 15 are accepted, 15.01 is rejected.
			if (dto.PrimaRiesgoTrabajo < 0 || dto.PrimaRiesgoTrabajo > 15)
				return BadRequest("La prima de riesgo de trabajo debe estar entre 0 y 15%");

			// The registration key is trimmed and uppercased before both the duplicate check and
			// storage, so " abc1 " and "ABC1" count as the same registration.
			var registro = dto.Registro.Trim().ToUpperInvariant();
			// For a new registration the id comparison is against Guid.Empty, so any existing row
			// with the same key in the tenant counts as a duplicate; for an edit, the row being
			// edited is excluded so saving it unchanged passes.
			var existe = await context.RegistrosPatronales.AnyAsync(x =>
				x.InquilinoId == inquilinoId && x.Registro == registro && x.RegistroPatronalId != (dto.RegistroPatronalId ?? Guid.Empty));
			if (existe)
				return BadRequest($"Ya existe el registro patronal \"{registro}\"");

			RegistroPatronal rp;
			if (dto.RegistroPatronalId.HasValue) {
				// An id from another tenant yields 404, the same as an unknown id.
				rp = await context.RegistrosPatronales.FirstOrDefaultAsync(x => x.RegistroPatronalId == dto.RegistroPatronalId && x.InquilinoId == inquilinoId);
				if (rp == null) return NotFound();
			} else {
				rp = new RegistroPatronal {
					RegistroPatronalId = Guid.NewGuid(),
					InquilinoId = inquilinoId,
					FechaCreacion = DateTime.Now,
					CreadoPorUserId = userId
				};
				// The new entity is added before its fields are filled; this is fine because the
				// context only writes it on SaveChangesAsync below.
				context.RegistrosPatronales.Add(rp);
			}

			// Both branches share this assignment block, so create and update apply the same
			// normalization: RFC uppercased, optional text fields trimmed and kept null when not
			// sent.
			rp.Registro = registro;
			rp.Rfc = dto.Rfc?.Trim().ToUpperInvariant();
			rp.RazonSocial = dto.RazonSocial.Trim();
			rp.ClaseRiesgo = dto.ClaseRiesgo;
			rp.Fraccion = dto.Fraccion?.Trim();
			rp.Zona = dto.Zona;
			rp.PrimaRiesgoTrabajo = dto.PrimaRiesgoTrabajo;
			rp.Delegacion = dto.Delegacion?.Trim();
			rp.Subdelegacion = dto.Subdelegacion?.Trim();
			rp.RepresentanteLegal = dto.RepresentanteLegal?.Trim();
			rp.Activo = dto.Activo;

			await context.SaveChangesAsync();
			return rp.RegistroPatronalId;
		}

		[HttpDelete("registros-patronales/{id}")]
		public async Task<ActionResult> EliminarRegistro(Guid id) {
			var (inquilinoId, _) = await InquilinoActualAsync();
			var rp = await context.RegistrosPatronales.FirstOrDefaultAsync(x => x.RegistroPatronalId == id && x.InquilinoId == inquilinoId);
			if (rp == null) return NotFound();

			// Both checks run before removal; a registration referenced by any period or any
			// employee, active or not, is refused so those rows never point at a missing
			// registration.
			var tienePeriodos = await context.PeriodosSua.AnyAsync(x => x.RegistroPatronalId == id);
			var tieneEmpleados = await context.Empleados.AnyAsync(x => x.RegistroPatronalId == id);

			if (tienePeriodos || tieneEmpleados)
				return BadRequest("No se puede eliminar: tiene empleados o periodos asociados. Desactívalo en su lugar.");

			context.RegistrosPatronales.Remove(rp);
			await context.SaveChangesAsync();
			return NoContent();
		}

		#endregion

		#region Empleados

		[HttpGet("empleados")]
		public async Task<ActionResult<List<EmpleadoSuaDTO>>> GetEmpleados(
			[FromQuery] Guid? registroPatronalId,
			[FromQuery] bool soloActivos = true,
			[FromQuery] bool soloSinAsignar = false) {

			var (inquilinoId, _) = await InquilinoActualAsync();

			var q = context.Empleados.Where(x => x.InquilinoId == inquilinoId);
			if (soloActivos) q = q.Where(x => x.Activo);
			// soloSinAsignar takes priority: when it is true, registroPatronalId is ignored and
			// only employees with no registration are returned.
			if (soloSinAsignar) q = q.Where(x => x.RegistroPatronalId == null);
			else if (registroPatronalId.HasValue) q = q.Where(x => x.RegistroPatronalId == registroPatronalId);

			return await q.OrderBy(x => x.Nombre)
				.Select(x => new EmpleadoSuaDTO {
					EmpleadoId = x.EmpleadoId,
					Nombre = x.Nombre,
					Alias = x.Alias,
					NumeroTrabajador = x.Num_Empleado.ToString(),
					Registro = x.Registro,
					Puesto = x.Puesto,
					DepartamentoNombre = x.Departamento != null ? x.Departamento.Nombre : null,
					Sexo = x.Sexo,
					NombresIMSS = x.NombresIMSS,
					PrimerApellido = x.Ap_Paterno,
					SegundoApellido = x.Ap_Materno,
					Curp = x.DatosImss != null ? x.DatosImss.Curp : null,
					NumeroSeguroSocial = x.DatosImss != null ? x.DatosImss.Num_Seguro : null,
					SalarioDiario = x.DatosImss != null ? x.DatosImss.Salario_Diario : 0,
					FechaNacimiento = x.Fecha_Nacimiento,
					FechaAlta = x.Fecha_Alta,
					FechaBaja = x.Fecha_Baja,
					CausaBaja = x.CausaBaja,
					ConIncapacidad = x.ConIncapacidad,
					EsTrabajadorCampo = x.EsTrabajadorCampo,
					ZonaSalarioMinimo = x.ZonaSalarioMinimo,
					RegistroPatronalId = x.RegistroPatronalId,
					RegistroPatronalNombre = x.RegistroPatronal != null ? x.RegistroPatronal.Registro : null,
					SalarioDiarioIntegrado = x.DatosImss != null ? x.DatosImss.Salario_Integrado : 0,
					Activo = x.Activo
				})
				.ToListAsync();
		}

		// Copia repetida: se compila AsignarRegistroPatronal de SuaController.AsignarRegistroPatronal.cs (misma ruta).
#if false
		[HttpPost("empleados/asignar")]
		public async Task<ActionResult> AsignarRegistro(AsignarRegistroPatronalDTO dto) {
			var (inquilinoId, _) = await InquilinoActualAsync();

			// A null RegistroPatronalId is allowed and unassigns the listed employees; a non-null
			// one must belong to the tenant.
			if (dto.RegistroPatronalId != null) {
				var rp = await context.RegistrosPatronales.FirstOrDefaultAsync(x =>
					x.RegistroPatronalId == dto.RegistroPatronalId && x.InquilinoId == inquilinoId);
				if (rp == null) return BadRequest("Registro patronal no válido");
			}

			// Ids that do not exist or belong to another tenant are simply not matched, so the
			// returned count can be lower than the number of ids sent; a repeated id is matched
			// once.
			var empleados = await context.Empleados
				.Where(x => dto.EmpleadoIds.Contains(x.EmpleadoId) && x.InquilinoId == inquilinoId)
				.ToListAsync();

			foreach (var e in empleados) e.RegistroPatronalId = dto.RegistroPatronalId;
			await context.SaveChangesAsync();

			return Ok(new { actualizados = empleados.Count });
		}
#endif

		#endregion

		#region Periodos

		[HttpGet("periodos")]
		public async Task<ActionResult<List<PeriodoSuaDTO>>> GetPeriodos(
			[FromQuery] Guid? registroPatronalId,
			[FromQuery] int? anio) {

			var (inquilinoId, _) = await InquilinoActualAsync();

			var q = context.PeriodosSua.Where(x => x.InquilinoId == inquilinoId);
			// Both filters are optional; with neither, every period of the tenant is returned.
			if (registroPatronalId.HasValue) q = q.Where(x => x.RegistroPatronalId == registroPatronalId);
			if (anio.HasValue) q = q.Where(x => x.Anio == anio);

			// Ordering is newest year first, then newest month or bimester, then by Tipo, so
			// monthly and bimonthly periods with the same key sit next to each other.
			var lista = await q.OrderByDescending(x => x.Anio).ThenByDescending(x => x.Mes).ThenBy(x => x.Tipo)
				.Select(PeriodoComoDto)
				.ToListAsync();

			// The readable description is filled in after the list is loaded, from the year, month
			// and type of each row.
			foreach (var p in lista) p.Descripcion = DescripcionPeriodo(p.Anio, p.Mes, p.Tipo);
			return lista;
		}

		[HttpPost("periodos")]
		public async Task<ActionResult<Guid>> CrearPeriodo(GuardarPeriodoDTO dto) {
			var (inquilinoId, userId) = await InquilinoActualAsync();

			var rp = await context.RegistrosPatronales.FirstOrDefaultAsync(x => x.RegistroPatronalId == dto.RegistroPatronalId && x.InquilinoId == inquilinoId);
			if (rp == null) return BadRequest("Registro patronal no válido");

			// For bimonthly periods Mes holds the bimester number, so the valid range shrinks from
			// 1–12 to 1–6.
			var maxMes = dto.Tipo == TipoPeriodoSua.Bimestral ? 6 : 12;
			if (dto.Mes < 1 || dto.Mes > maxMes)
				return BadRequest(dto.Tipo == TipoPeriodoSua.Bimestral ? "El bimestre debe ser 1 a 6" : "El mes debe ser 1 a 12");
			// Years outside 2020–2100 inclusive are rejected.
			if (dto.Anio < 2020 || dto.Anio > 2100) return BadRequest("Año fuera de rango");

			// The key is year plus zero-padded month, e.g. Anio 2025, Mes 3 gives "202503";
			// bimester 3 of 2025 also gives "202503".
			var clave = $"{dto.Anio}{dto.Mes:D2}";

			// Uniqueness is per tenant, registration, key and type, so "202503" may exist once as
			// monthly and once as bimonthly.
			var existe = await context.PeriodosSua.AnyAsync(x =>
				x.InquilinoId == inquilinoId && x.RegistroPatronalId == dto.RegistroPatronalId &&
				x.Clave == clave && x.Tipo == dto.Tipo);
			if (existe) return BadRequest($"Ya existe el periodo {DescripcionPeriodo(dto.Anio, dto.Mes, dto.Tipo)}");

			var (ini, fin) = LimitesPeriodo(dto.Anio, dto.Mes, dto.Tipo);
			// UMA and minimum-wage values are taken as of the last day of the period and copied
			// into the period, so later value changes do not alter an existing period.
			var valores = await ValoresEnFecha(fin);

			// Example: limits of 1 and 31 March 2025 give DiasDelPeriodo 30 + 1 = 31, and
			// FechaLimitePago is 1 March plus one month (1 April) plus 16 days, i.e. 17 April.
			var periodo = new PeriodoSua {
				PeriodoSuaId = Guid.NewGuid(),
				InquilinoId = inquilinoId,
				RegistroPatronalId = dto.RegistroPatronalId,
				Anio = dto.Anio,
				Mes = dto.Mes,
				Tipo = dto.Tipo,
				Clave = clave,
				DiasDelPeriodo = (fin - ini).Days + 1,
				FechaLimitePago = new DateTime(fin.Year, fin.Month, 1).AddMonths(1).AddDays(16),
				ValorUma = valores.Uma,
				SalarioMinimo = rp.Zona == ZonaSalarioMinimo.Frontera ? valores.SalarioMinimoFrontera : valores.SalarioMinimoGeneral,
				Estado = EstadoPeriodoSua.Abierto,
				FechaCreacion = DateTime.Now,
				CreadoPorUserId = userId
			};

			context.PeriodosSua.Add(periodo);
			await context.SaveChangesAsync();
			return periodo.PeriodoSuaId;
		}

		// Copia repetida: se compila Calcular de SuaController.CalcularPeriodo.cs (misma ruta).
#if false
		[HttpPost("periodos/{id}/calcular")]
		public async Task<ActionResult<PeriodoSuaDetalleDTO>> CalcularPeriodo(Guid id) {
			var (inquilinoId, _) = await InquilinoActualAsync();

			var periodo = await context.PeriodosSua.FirstOrDefaultAsync(x => x.PeriodoSuaId == id && x.InquilinoId == inquilinoId);
			if (periodo == null) return NotFound();

			// When the helper returns false the action returns before SaveChangesAsync, so
			// anything it staged is not written by this request.
			var calculado = await CalcularYGuardarCuotas(periodo);
			if (!calculado) return BadRequest("No hay empleados asignados a este registro patronal");

			await context.SaveChangesAsync();
			// The period was just found for this tenant, so the detail is expected to exist here,
			// unlike in GetPeriodo, which maps a missing detail to 404.
			return (await ArmarDetalle(id, inquilinoId))!;
		}

#endif

		[HttpGet("periodos/{id}")]
		public async Task<ActionResult<PeriodoSuaDetalleDTO>> GetPeriodo(Guid id) {
			var (inquilinoId, _) = await InquilinoActualAsync();
			var detalle = await ArmarDetalle(id, inquilinoId);
			if (detalle == null) return NotFound();
			return detalle;
		}

		[HttpPut("periodos/pagar")]
		public async Task<ActionResult> MarcarPagado(MarcarPagadoPeriodoDTO dto) {
			var (inquilinoId, _) = await InquilinoActualAsync();
			var periodo = await context.PeriodosSua.FirstOrDefaultAsync(x => x.PeriodoSuaId == dto.PeriodoSuaId && x.InquilinoId == inquilinoId);
			if (periodo == null) return NotFound();
			// Only the Capturado state is refused; any other state, including an already paid one,
			// is set to paid again, overwriting the payment date and capture line.
			if (periodo.Estado == EstadoPeriodoSua.Abierto) return BadRequest("Calcula el periodo antes de marcarlo como pagado");

			periodo.Estado = EstadoPeriodoSua.Pagado;
			// Without a payment date the current date is used, with no time part.
			periodo.FechaPago = dto.FechaPago ?? DateTime.Today;
			periodo.LineaCaptura = dto.LineaCaptura?.Trim();
			await context.SaveChangesAsync();
			return NoContent();
		}

		[HttpDelete("periodos/{id}")]
		public async Task<ActionResult> EliminarPeriodo(Guid id) {
			var (inquilinoId, _) = await InquilinoActualAsync();
			var periodo = await context.PeriodosSua.FirstOrDefaultAsync(x => x.PeriodoSuaId == id && x.InquilinoId == inquilinoId);
			if (periodo == null) return NotFound();
			// Only the paid state blocks deletion; captured and calculated periods can be removed.
			if (periodo.Estado == EstadoPeriodoSua.Pagado) return BadRequest("No se puede eliminar un periodo ya pagado");

			context.PeriodosSua.Remove(periodo);
			await context.SaveChangesAsync();
			return NoContent();
		}

		#endregion

		#region Consultas IMSS

		// Copia repetida: se compila ObtenerParteTrabajador de SuaController.ConsultaParteTrabajador.cs (misma ruta).
#if false
		[HttpGet("parte-trabajador")]
		public async Task<ActionResult<ParteTrabajadorConsultaDTO>> GetParteTrabajador(
			[FromQuery] Guid registroPatronalId,
			[FromQuery] int dias = 0) {

			var (inquilinoId, userId) = await InquilinoActualAsync();

			var rp = await context.RegistrosPatronales.FirstOrDefaultAsync(x => x.RegistroPatronalId == registroPatronalId && x.InquilinoId == inquilinoId);
			// Errors are returned as the same DTO type with only Observaciones set, so the client
			// reads the message from the same field as normal notes.
			if (rp == null) return BadRequest(new ParteTrabajadorConsultaDTO { Observaciones = "Registro patronal no válido" });

			// Only active employees of this registration are considered, ordered by alias, worker
			// number and name; this order is the one passed to the file builder.
			var empleados = await context.Empleados
				.Where(x => x.InquilinoId == inquilinoId && x.RegistroPatronalId == registroPatronalId && x.Activo)
				.OrderBy(x => x.Alias)
				.ThenBy(x => x.NumeroTrabajador)
				.ThenBy(x => x.Nombre)
				.ToListAsync();

			var resultado = new ParteTrabajadorConsultaDTO {
				RegistroPatronalId = rp.Registro,
				DiasPeriodo = dias > 0 ? dias : null,
				TotalEmpleados = empleados.Count
			};

			// Employees without a hire date cannot be included in the file; they are counted
			// separately in TotalSinFechaDeAlta.
			var candidatos = empleados.Where(x => x.FechaAlta.HasValue).ToList();
			resultado.TotalSinFechaDeAlta = empleados.Count(x => !x.FechaAlta.HasValue);

			if (candidatos.Count == 0) {
				resultado.Observaciones = "Ningún empleado tiene fecha de alta. Captúrala en cada empleado (o actualízala desde el Excel de nómina) para poder generar el parte de trabajador.";
				return resultado;
			}

			// Detectar quiénes YA están dados de alta en el IMSS (empleados que ya tienen NSS)
			var nssAsignados = candidatos.Where(x => !string.IsNullOrWhiteSpace(x.NumeroSeguroSocial)).ToList();

			var bulk = LlenadoArchivoIMSS.ParteTrabajadorMasivo(
				registroPatronalId: rp.Registro,
				empleados: candidatos,
				consecutivoInicio: 1,
				diasPeriodo: dias,
				generarNuevosNSS: nssAsignados.Count == 0);

			// The notes depend on how many candidates already have a number: exactly one; all of
			// those in the generated file; some; or none while some employees lack a hire date.
			// With none and every employee dated, no note is set. Example: 10 candidates, 3 with a
			// number and 7 rows generated takes the third branch.
			if (nssAsignados.Count == 1) {
				// With exactly one such employee, the builder's first warning is preferred over
				// the fixed text.
				resultado.Observaciones = bulk.Advertencias.FirstOrDefault()
					?? $"Tienes 1 empleado ya dado de alta en el IMSS — el IMSS rechaza la modificación por registro patronal y el archivo bulk salía vacío. El resto ({candidatos.Count - 1}) sí quedaron en la tabla.";

			} else if (nssAsignados.Count == bulk.Empleados.Count) {
				resultado.Observaciones = $"Todos tus {bulk.Empleados.Count} empleados ya están dados de alta — para modificar salario no se usa la consulta única; esta es para el primer alta (NSS 00000000000). Utiliza el archivo de 'Aviso de Salario'.";

			} else if (nssAsignados.Count > 0) {
				resultado.Observaciones = DiagnosticarOmision(candidatos, bulk.Empleados.Count, nssAsignados.Count);

			} else if (empleados.Count > candidatos.Count) {
				resultado.Observaciones = $"Se generaron {bulk.Empleados.Count} de los {empleados.Count} empleados que pediste — {empleados.Count - candidatos.Count} sin fecha de alta capturada, no se incluyeron. Registra su fecha en cada empleado y vuelve a generarlo.";
			}

			// The salary shown per row is the builder's SalarioDiarioIntegradoBase, not the
			// employee record's field.
			resultado.Empleados = bulk.Empleados.Select(e => new ParteTrabajadorEmpleadoDTO {
				Secuencial = e.Secuencial,
				Alias = e.Alias,
				CURP = e.CURP,
				NumeroSeguroSocial = e.NumeroSeguroSocial,
				DatoAlta = e.DatoAlta,
				FechaAlta = e.FechaAlta,
				SalarioDiarioIntegrado = e.SalarioDiarioIntegradoBase
			}).ToList();

			// Warnings are returned to the client in addition to any text chosen for
			// Observaciones.
			resultado.ArchivoBase64 = bulk.ArchivoExcelBase64;
			resultado.Advertencias = bulk.Advertencias;
			
			// Guardar consulta única para la bitácora
			context.Add(new ConsultaUnicaImss {
				RegistroPatronalId = registroPatronalId,
				FechaConsulta = DateTime.Now,
				UserId = userId,
				ConsNos = string.Join(",", bulk.Empleados.Select(x => x.Secuencial)),
				TotalEncontrados = bulk.Empleados.Count,
				Metodo = "PT",
				RegistroPatronalClave = rp.Registro
			});
			// The log row stores the comma-joined sequence numbers of the generated rows with
			// method "PT", and is written only when a file was built; the early returns above
			// leave no log.
			await context.SaveChangesAsync();
			return resultado;
		}

#endif

		#endregion

		#region Valores (UMA y SMG según fecha)

		[HttpGet("valores")]
		public async Task<ActionResult<ValoresVigentesDTO>> GetValores([FromQuery] DateTime? fecha) {
			// The tenant lookup runs although its result is not used; the values depend only on
			// the date.
			await InquilinoActualAsync();
			// The time part is dropped, so any time on the same day returns the same values.
			return await ValoresEnFecha((fecha ?? DateTime.Today).Date);
		}

	#endregion

	#region Nómina — auditoría y faltantes

		// Copia repetida: se compila ConsultarFaltantesNomina de SuaController.NominaFaltantes.cs (misma ruta).
#if false
		[HttpGet("nomina-faltantes")]
		public async Task<ActionResult<NominaFaltantesConsultaDTO>> GetNominaFaltantes(
			[FromQuery] Guid registroPatronalId,
			[FromQuery] string periodicidad = "03",
			[FromQuery] DateTime? corte = null,
			[FromQuery] DateTime? desde = null) {

			var (inquilinoId, userId) = await InquilinoActualAsync();

			var rp = await context.RegistrosPatronales.FirstOrDefaultAsync(x => x.RegistroPatronalId == registroPatronalId && x.InquilinoId == inquilinoId);
			if (rp == null) return BadRequest(new NominaFaltantesConsultaDTO { Observaciones = "Registro patronal no válido" });

			var todos = await context.Empleados
				.Where(x => x.InquilinoId == inquilinoId && x.RegistroPatronalId == registroPatronalId && x.Activo)
				.OrderBy(x => x.Alias)
				.ThenBy(x => x.NumeroTrabajador)
				.ThenBy(x => x.Nombre)
				.ToListAsync();

			// Example: with corte 30 June 2025 and no desde, the window runs from 1 July 2024 to
			// 30 June 2025, one full year inclusive.
			var fechaFin = corte ?? DateTime.Today;
			var fechaInicio = desde ?? fechaFin.AddYears(-1).AddDays(1);  // por defecto: el último año

			// Both ends are inclusive and only the date part of the termination date is compared.
			static bool BajaEnRangoIncapacidad(Empleado e, DateTime desde, DateTime hasta) =>
				e.FechaBaja.HasValue && e.FechaBaja.Value.Date >= desde && e.FechaBaja.Value.Date <= hasta;

			var resultado = new NominaFaltantesConsultaDTO {
				RegistroPatronalId = rp.Registro,
				Corte = fechaFin,
				Desde = fechaInicio,
				YaConNss = todos.Count(x => !string.IsNullOrWhiteSpace(x.NumeroSeguroSocial)),
				ConBajaSinNssEnRango = 0
			};

			if (todos.Count == 0) {
				resultado.Observaciones = "Este registro patronal no tiene empleados activos.";
				return resultado;
			}

			// For periodicidad "04" both bounds become null, which turns the date filter off and
			// keeps every active employee.
			var (fechaInicioDesde, fechaFinHasta) = periodicidad == "04"
				? ((DateTime?)null, (DateTime?)null)
				: (fechaInicio, fechaFin);

			// An employee is dropped only when terminated before the window starts or hired after
			// it ends; a missing date never excludes anyone.
			var vigentes = todos.Where(x =>
				(!fechaInicioDesde.HasValue || !x.FechaBaja.HasValue || x.FechaBaja.Value.Date >= fechaInicioDesde.Value) &&
				(!fechaFinHasta.HasValue   || !x.FechaAlta.HasValue  || x.FechaAlta.Value.Date  <= fechaFinHasta.Value)
			).ToList();

			var unicos = NominaFaltantesIMSSService.UnicosFaltantesAConsultar(vigentes);

			// These occurrences are read across all of the tenant's registrations; the employees
			// IdsGlobalmenteBloqueados returns for them and this registration are removed from the
			// list entirely.
			var yaListados = await context.ConsultasUnicasImssOcurrencias.AsNoTracking()
				.Where(x => x.InquilinoId == inquilinoId && x.Fuente == FuenteOcurrenciaImss.NominaFaltantesIMSS && x.Incapacidades != null)
				.Select(x => x.Incapacidades!)
				.ToListAsync();

			var bloqueadosGlobal = NominaFaltantesIMSSService.IdsGlobalmenteBloqueados(yaListados, rp.RegistroPatronalId);

			var faltantes = unicos
				.Where(x => !bloqueadosGlobal.Contains(x.EmpleadoId))
				.ToList();

			// This second read is limited to this registration; its blocked ids are passed to the
			// builder, which reports them in its Bloqueados list.
			var listados = await context.ConsultasUnicasImssOcurrencias.AsNoTracking()
				.Where(x => x.InquilinoId == inquilinoId && x.RegistroPatronalId == rp.RegistroPatronalId && x.Fuente == FuenteOcurrenciaImss.NominaFaltantesIMSS && x.Incapacidades != null)
				.Select(x => x.Incapacidades!)
				.ToListAsync();

			var bloqueados = NominaFaltantesIMSSService.IdsYaListados(listados);

			// The same "04" value that disables the date filter also selects the Masivo method;
			// any other value selects DetalleAntesDe04.
			var metodo = periodicidad == "04"
				? TpMetodoMasivoFaltantesIMSS.Masivo
				: TpMetodoMasivoFaltantesIMSS.DetalleAntesDe04;

			// File numbering continues from the tenant's previous files of this source instead of
			// restarting at 1.
			var inicioArchivo = await NominaFaltantesIMSSService.SiguienteConsecutivoArchivoAsync(context, inquilinoId, FuenteOcurrenciaImss.NominaFaltantesIMSS);
			var faltan = NominaFaltantesIMSSService.ConstruirPlantilla(msc: rp.RegistroPatronalId, empleados: faltantes, jaladoHasta: DateTime.Today, metodo: metodo, consecutivoInicio: inicioArchivo, bloqueados: bloqueados);
			resultado.Masivo = faltan.Masivo;

			resultado.Faltantes = faltan.Empleados.Select(e => new NominaFaltanteEmpleadoDTO {
				Secuencial    = e.Secuencial,
				Alias         = e.Alias,
				Curp          = e.Curp,
				DatoConsulta  = e.DatoConsulta,
				FechaAlta     = e.FechaAlta,
				DiasCapturados = e.DiasCapturados
			}).ToList();
			resultado.Bloqueados = faltan.Bloqueados.Select(e => new NominaFaltanteEmpleadoDTO {
				Secuencial    = e.Secuencial,
				Alias         = e.Alias,
				Curp          = e.Curp,
				DatoConsulta  = e.DatoConsulta,
				FechaAlta     = e.FechaAlta,
				DiasCapturados = e.DiasCapturados
			}).ToList();
			// The count uses the computed window even when "04" disabled the filter, so it stays
			// comparable between both methods.
			resultado.BajasEnRangoIncapacidad = faltan.Empleados.Count(x => BajaEnRangoIncapacidad(x, fechaInicio, fechaFin));
			resultado.ArchivoBase64 = faltan.ArchivoExcelBase64;
			resultado.Advertencias  = faltan.Advertencias;
			
			// Guardar consulta única para la bitácora
			context.Add(new ConsultaUnicaImss {
				RegistroPatronalId = registroPatronalId,
				FechaConsulta = DateTime.Now,
				UserId = userId,
				ConsNos = string.Join(",", faltantes.Select(x => x.Alias)),
				TotalEncontrados = faltantes.Count,
				Metodo = "NFI",
				RegistroPatronalClave = rp.Registro
			});

			// The filtered employees are registered as occurrences with state "PENDIENTE" and no
			// upload log, which lets later queries read them when building the blocked lists.
			await NominaFaltantesIMSSService.RegistrarOcurrenciasAsync(
				context, inquilinoId, FuenteOcurrenciaImss.NominaFaltantesIMSS, "PENDIENTE", uploadLogId: null,
				filas: faltantes.Select(x => ((Guid?)x.EmpleadoId, x.Alias, x.NSS, x.CURP)), faltan.Masivo);

			// A single save at the end writes the log row, so the log and the returned file come
			// from the same request.
			await context.SaveChangesAsync();
			return resultado;
		}

#endif

	#endregion
	}
}
