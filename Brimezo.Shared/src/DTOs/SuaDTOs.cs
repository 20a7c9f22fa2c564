/*
 * What the SUA screens and SuaController exchange: employer registrations, employees with their
 * registration, contribution periods with their per-employee quotas, incidents to save, the
 * worker-share query and the missing-payroll query.
 */
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Shared.DTOs;

/// <summary>
/// TotalEmpleados is carried as a plain number; this type has no employee list to derive it from.
/// </summary>
public class RegistroPatronalDTO
{
    public Guid RegistroPatronalId { get; set; }
    /// <summary>
    /// Registro and RazonSocial are non-nullable strings with no initializer, so they read null
    /// until assigned.
    /// </summary>
    public string Registro { get; set; }
    public string? Rfc { get; set; }
    public string RazonSocial { get; set; }
    public ClaseRiesgo ClaseRiesgo { get; set; }
    public string? Fraccion { get; set; }
    public ZonaSalarioMinimo Zona { get; set; }
    public decimal PrimaRiesgoTrabajo { get; set; }
    public string? Delegacion { get; set; }
    public string? Subdelegacion { get; set; }
    public string? RepresentanteLegal { get; set; }
    public bool Activo { get; set; }
    public int TotalEmpleados { get; set; }
}

/// <summary>Sin RegistroPatronalId se crea uno nuevo; con él se edita.</summary>
public class GuardarRegistroPatronalDTO
{
    public Guid? RegistroPatronalId { get; set; }
    public string Registro { get; set; }
    public string? Rfc { get; set; }
    public string RazonSocial { get; set; }
    public ClaseRiesgo ClaseRiesgo { get; set; } = ClaseRiesgo.I;
    public string? Fraccion { get; set; }
    public ZonaSalarioMinimo Zona { get; set; }
    public decimal PrimaRiesgoTrabajo { get; set; }
    public string? Delegacion { get; set; }
    public string? Subdelegacion { get; set; }
    public string? RepresentanteLegal { get; set; }
    /// <summary>
    /// True by default, so a registration saved without Activo in the JSON comes in active.
    /// </summary>
    public bool Activo { get; set; } = true;
}

public class EmpleadoSuaDTO
{
    public Guid EmpleadoId { get; set; }
    public string Nombre { get; set; }
    public string? Alias { get; set; }
    public string? NumeroTrabajador { get; set; }
    public string? Registro { get; set; }
    public string? Puesto { get; set; }
    public string? DepartamentoNombre { get; set; }
    /// <summary>
    /// Written with its full namespace, so the name binds to Brimezo.Shared.Models.Sexo regardless
    /// of the imported Sua namespace.
    /// </summary>
    public Brimezo.Shared.Models.Sexo? Sexo { get; set; }
    public string? NombresIMSS { get; set; }
    public string? PrimerApellido { get; set; }
    public string? SegundoApellido { get; set; }
    public string? Curp { get; set; }
    public string? NumeroSeguroSocial { get; set; }
    public DateTime? FechaNacimiento { get; set; }
    public DateTime? FechaAlta { get; set; }
    public DateTime? FechaBaja { get; set; }
    public string? CausaBaja { get; set; }
    public bool ConIncapacidad { get; set; }
    public bool EsTrabajadorCampo { get; set; }
    public ZonaSalarioMinimo ZonaSalarioMinimo { get; set; }
    public Guid? RegistroPatronalId { get; set; }
    public string? RegistroPatronalNombre { get; set; }
    /// <summary>
    /// Both the daily salary and the integrated daily salary travel here; this DTO does not compute
    /// one from the other.
    /// </summary>
    public decimal SalarioDiario { get; set; }
    public decimal SalarioDiarioIntegrado { get; set; }
    public bool Activo { get; set; }
}

/// <summary>Un RegistroPatronalId nulo quita el registro a los empleados.</summary>
public class AsignarRegistroPatronalDTO
{
    public Guid? RegistroPatronalId { get; set; }
    /// <summary>
    /// EmpleadoIds and EmpleadoId are both present: a list for several employees and a single Guid
    /// that reads Guid.Empty when omitted. Which one applies is left to the code that reads the
    /// request.
    /// </summary>
    public List<Guid> EmpleadoIds { get; set; } = new();
    public Guid EmpleadoId { get; set; }
    /// <summary>
    /// Nullable, so an absent salary can be told apart from a zero one.
    /// </summary>
    public decimal? SalarioDiarioIntegrado { get; set; }
}

public class PeriodoSuaDTO
{
    public Guid PeriodoSuaId { get; set; }
    public Guid RegistroPatronalId { get; set; }
    public string? RegistroPatronalNombre { get; set; }
    public int Anio { get; set; }
    public int Mes { get; set; }
    public TipoPeriodoSua Tipo { get; set; }
    public string Clave { get; set; }
    public string? Descripcion { get; set; }
    public int DiasDelPeriodo { get; set; }
    public DateTime FechaLimitePago { get; set; }
    public EstadoPeriodoSua Estado { get; set; }
    public DateTime? FechaPago { get; set; }
    public decimal TotalPatron { get; set; }
    public decimal TotalObrero { get; set; }
    /// <summary>
    /// Total is stored beside TotalPatron and TotalObrero instead of being computed, so 300 and 100
    /// give a Total of 400 only if the producer sets it that way.
    /// </summary>
    public decimal Total { get; set; }
    public int TotalEmpleados { get; set; }
}

public class PeriodoSuaDetalleDTO
{
    /// <summary>
    /// Periodo has no initializer and is null until set. Cuotas lists the CuotaImssEmpleado model
    /// rows directly rather than a DTO.
    /// </summary>
    public PeriodoSuaDTO Periodo { get; set; }
    public List<CuotaImssEmpleado> Cuotas { get; set; } = new();
}

/// <summary>
/// Carries no period id: a period is given by registration, year, month and Tipo.
/// </summary>
public class GuardarPeriodoDTO
{
    public Guid RegistroPatronalId { get; set; }
    public int Anio { get; set; }
    public int Mes { get; set; }
    public TipoPeriodoSua Tipo { get; set; }
}

public class MarcarPagadoPeriodoDTO
{
    public Guid PeriodoSuaId { get; set; }
    public DateTime? FechaPago { get; set; }
    public string? LineaCaptura { get; set; }
}

/// <summary>Alta o edición de una incidencia; sin IncidenciaNominaId se crea.</summary>
public class GuardarIncidenciaNominaDTO
{
    public Guid? IncidenciaNominaId { get; set; }
    public Guid EmpleadoId { get; set; }
    /// <summary>
    /// Tipo decides which fields below matter. IncidenciaNominaDTO.Descripcion shows Horas and
    /// TipoHoras for HorasExtra and a day count for every other type.
    /// </summary>
    public TipoIncidenciaNomina Tipo { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// In that description Dias is used when above zero and DiasNaturales otherwise, so Dias 0 with
    /// DiasNaturales 3 reads "3 día(s)".
    /// </summary>
    public int Dias { get; set; }
    public int Horas { get; set; }
    public TipoHorasExtra TipoHoras { get; set; } = TipoHorasExtra.Dobles;
    public TipoIncapacidadSat TipoIncapacidad { get; set; } = TipoIncapacidadSat.EnfermedadGeneral;
    public string? FolioIncapacidad { get; set; }
    public decimal ImportePagadoPatron { get; set; }
    public decimal PrimaVacacionalPorcentaje { get; set; } = 25m;
    public string? Notas { get; set; }
}

/// <summary>Cuota obrera del IMSS de un trabajador en el periodo consultado.</summary>
public class ParteTrabajadorDTO
{
    public Guid EmpleadoId { get; set; }
    public string Nombre { get; set; }
    public string? NumeroSeguroSocial { get; set; }
    public decimal SalarioDiarioIntegrado { get; set; }
    public int DiasPeriodo { get; set; }
    public decimal CuotaObreraDiaria { get; set; }
    public decimal CuotaObreraImss { get; set; }
}

/// <summary>Renglón del archivo de la consulta única del IMSS (parte del trabajador).</summary>
public class ParteTrabajadorEmpleadoDTO
{
    public int Secuencial { get; set; }
    public string? Alias { get; set; }
    public string? CURP { get; set; }
    public string? NumeroSeguroSocial { get; set; }
    public string? DatoAlta { get; set; }
    public DateTime? FechaAlta { get; set; }
    public decimal SalarioDiarioIntegrado { get; set; }
}

public class ParteTrabajadorConsultaDTO
{
    /// <summary>
    /// Held as text, unlike the Guid RegistroPatronalId in the other DTOs here.
    /// </summary>
    public string? RegistroPatronalId { get; set; }
    public int? DiasPeriodo { get; set; }
    public string? Periodicidad { get; set; }
    public decimal TotalObrero { get; set; }
    public int TotalEmpleados { get; set; }
    /// <summary>
    /// A separate count. ParteTrabajadorDTO has no hire date, so this count cannot be recounted
    /// from Empleados.
    /// </summary>
    public int TotalSinFechaDeAlta { get; set; }
    public string? Observaciones { get; set; }
    public string? ArchivoBase64 { get; set; }
    /// <summary>
    /// Advertencias and Empleados start as empty lists, so they serialize as [] rather than null
    /// when untouched.
    /// </summary>
    public List<string> Advertencias { get; set; } = new();
    public List<ParteTrabajadorDTO> Empleados { get; set; } = new();
}

/// <summary>Un periodo de pago de un empleado y el recibo timbrado que lo cubre, si lo hay.</summary>
public class PeriodoNominaDTO
{
    public DateTime Inicio { get; set; }
    public DateTime Fin { get; set; }
    public int DiasPeriodo { get; set; }
    public int DiasCubiertos { get; set; }
    /// <summary>
    /// Parcial, DiasPeriodo and DiasCubiertos are set independently. Nothing here derives Parcial
    /// from DiasCubiertos being below DiasPeriodo.
    /// </summary>
    public bool Parcial { get; set; }
    /// <summary>"Timbrado" o "Faltante".</summary>
    public string Estatus { get; set; }
    /// <summary>
    /// Uuid, Folio, FechaPago and Neto are nullable, so a period with no receipt can leave them
    /// empty.
    /// </summary>
    public string? Uuid { get; set; }
    public string? Folio { get; set; }
    public DateTime? FechaPago { get; set; }
    public decimal? Neto { get; set; }
}

public class EmpleadoNominaFaltantesDTO
{
    public Guid EmpleadoId { get; set; }
    public string Nombre { get; set; }
    public string? NumeroSeguroSocial { get; set; }
    public bool Activo { get; set; }
    public DateTime? FechaAlta { get; set; }
    public DateTime? FechaBaja { get; set; }
    /// <summary>
    /// TotalFaltantes and TotalTimbrados are stored counts; this type does not tally them from
    /// Periodos.
    /// </summary>
    public int TotalFaltantes { get; set; }
    public int TotalTimbrados { get; set; }
    public List<PeriodoNominaDTO> Periodos { get; set; } = new();
}

/// <summary>Renglón del archivo de nómina faltante para el IMSS.</summary>
public class NominaFaltanteEmpleadoDTO
{
    public int Secuencial { get; set; }
    public string? Alias { get; set; }
    public string? Curp { get; set; }
    public string? DatoConsulta { get; set; }
    public DateTime? FechaAlta { get; set; }
    public int DiasCapturados { get; set; }
}

public class NominaFaltantesConsultaDTO
{
    public string? RegistroPatronalId { get; set; }
    public string? RegistroPatronalNombre { get; set; }
    public string? Periodicidad { get; set; }
    /// <summary>
    /// Non-nullable, so it reads DateTime.MinValue if never set, unlike the nullable Corte further
    /// down.
    /// </summary>
    public DateTime FechaCorte { get; set; }
    public DateTime? AnclaInicio { get; set; }
    public bool SinRecibos { get; set; }
    public int TotalFaltantes { get; set; }
    public int EmpleadosConFaltantes { get; set; }
    public List<EmpleadoNominaFaltantesDTO> Empleados { get; set; } = new();

    /// <summary>
    /// From here on comes a second group of fields: Corte and Desde, the counts, and the file rows
    /// in Faltantes and Bloqueados. They sit beside the per-employee Empleados list above.
    /// </summary>
    public DateTime? Corte { get; set; }
    public DateTime? Desde { get; set; }
    public int YaConNss { get; set; }
    public int ConBajaSinNssEnRango { get; set; }
    public int BajasEnRangoIncapacidad { get; set; }
    public bool Masivo { get; set; }
    public List<NominaFaltanteEmpleadoDTO> Faltantes { get; set; } = new();
    /// <summary>
    /// Uses the same row type as Faltantes, so a row can move between the two lists without
    /// conversion.
    /// </summary>
    public List<NominaFaltanteEmpleadoDTO> Bloqueados { get; set; } = new();
    public string? Observaciones { get; set; }
    public string? ArchivoBase64 { get; set; }
    public List<string> Advertencias { get; set; } = new();
}
