/*
 * Entities of the SUA / IMSS module: an employer registration (RegistroPatronal) with its yearly
 * work-risk premiums and the employees' affiliation movements; a contribution period (monthly or
 * bimonthly) with one CuotaImssEmpleado per employee, filled by CalculadoraImss; and the payroll
 * side: fixed perceptions per employee and every stamped payroll receipt.
 */
using Brimezo.Shared.Models.Nomina;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Sua;

public class RegistroPatronal
{
    [Key]
    public Guid RegistroPatronalId { get; set; }
    public Guid InquilinoId { get; set; }
    /// <summary>Número de registro patronal ante el IMSS (11 caracteres), en mayúsculas.</summary>
    public string Registro { get; set; }
    public string? Rfc { get; set; }
    public string RazonSocial { get; set; }
    public ClaseRiesgo ClaseRiesgo { get; set; }
    public string? Fraccion { get; set; }
    public ZonaSalarioMinimo Zona { get; set; }
    /// <summary>Prima de riesgo de trabajo vigente, en porcentaje (0 a 15).</summary>
    public decimal PrimaRiesgoTrabajo { get; set; }
    public string? Delegacion { get; set; }
    public string? Subdelegacion { get; set; }
    public string? RepresentanteLegal { get; set; }
    public bool Activo { get; set; } = true;
    public DateTime FechaCreacion { get; set; }
    public string? CreadoPorUserId { get; set; }

    public virtual List<Empleado> Empleados { get; set; } = new List<Empleado>();

    public virtual List<PrimaRiesgoTrabajo> PrimasRiesgoTrabajo { get; set; } = new List<PrimaRiesgoTrabajo>();
}

/// <summary>Prima de riesgo de trabajo de un registro patronal para un año.</summary>
public class PrimaRiesgoTrabajo
{
    [Key]
    public Guid PrimaRiesgoTrabajoId { get; set; }
    public Guid RegistroPatronalId { get; set; }
    public int Anio { get; set; }
    public decimal Prima { get; set; }
    public virtual RegistroPatronal RegistroPatronal { get; set; }
}

/// <summary>Alta, baja o modificación de salario de un empleado ante el IMSS.</summary>
public class MovimientoAfiliatorio
{
    [Key]
    public Guid MovimientoAfiliatorioId { get; set; }
    public Guid InquilinoId { get; set; }
    public Guid EmpleadoId { get; set; }
    public Guid RegistroPatronalId { get; set; }
    public TipoMovimientoAfiliatorio Tipo { get; set; }
    public DateTime Fecha { get; set; }
    public decimal SalarioDiarioIntegrado { get; set; }
}

/// <summary>
/// Periodo de pago de cuotas de un registro patronal. Clave es año y mes (o bimestre) en seis
/// dígitos; UMA y salario mínimo se copian al crearlo y al calcularlo.
/// </summary>
public class PeriodoSua
{
    [Key]
    public Guid PeriodoSuaId { get; set; }
    public Guid InquilinoId { get; set; }
    public Guid RegistroPatronalId { get; set; }
    public int Anio { get; set; }
    /// <summary>Mes (1 a 12) o, en periodos bimestrales, el bimestre (1 a 6).</summary>
    public int Mes { get; set; }
    public TipoPeriodoSua Tipo { get; set; }
    public string Clave { get; set; }
    public int DiasDelPeriodo { get; set; }
    public DateTime FechaLimitePago { get; set; }
    public decimal ValorUma { get; set; }
    public decimal SalarioMinimo { get; set; }
    public EstadoPeriodoSua Estado { get; set; }
    public decimal TotalPatron { get; set; }
    public decimal TotalObrero { get; set; }
    public decimal TotalRecargos { get; set; }
    public decimal TotalActualizacion { get; set; }
    public decimal Total { get; set; }
    public DateTime? FechaCalculo { get; set; }
    public DateTime? FechaPago { get; set; }
    public string? LineaCaptura { get; set; }
    public DateTime FechaCreacion { get; set; }
    public string? CreadoPorUserId { get; set; }

    public virtual RegistroPatronal RegistroPatronal { get; set; }
    public virtual List<CuotaImssEmpleado> Cuotas { get; set; } = new List<CuotaImssEmpleado>();
}

/// <summary>Cuotas de un empleado en un periodo, tal como las desglosa CalculadoraImss.</summary>
public class CuotaImssEmpleado
{
    [Key]
    public Guid CuotaImssEmpleadoId { get; set; }
    public Guid InquilinoId { get; set; }
    public Guid PeriodoSuaId { get; set; }
    public Guid EmpleadoId { get; set; }
    public string? NombreEmpleado { get; set; }
    public string? NumeroSeguroSocial { get; set; }
    public decimal SalarioDiarioIntegrado { get; set; }
    public int DiasCotizados { get; set; }
    public int DiasIncapacidad { get; set; }
    public int DiasAusentismo { get; set; }
    public decimal CuotaFija { get; set; }
    public decimal ExcedentePatron { get; set; }
    public decimal ExcedenteObrero { get; set; }
    public decimal PrestacionesDineroPatron { get; set; }
    public decimal PrestacionesDineroObrero { get; set; }
    public decimal GastosMedicosPatron { get; set; }
    public decimal GastosMedicosObrero { get; set; }
    public decimal InvalidezVidaPatron { get; set; }
    public decimal InvalidezVidaObrero { get; set; }
    public decimal RiesgoTrabajo { get; set; }
    public decimal Guarderias { get; set; }
    public decimal RetiroPatron { get; set; }
    public decimal CesantiaVejezPatron { get; set; }
    public decimal CesantiaVejezObrero { get; set; }
    public decimal TasaCesantiaVejezPatron { get; set; }
    public decimal InfonavitAportacion { get; set; }
    public decimal InfonavitAmortizacion { get; set; }
    public decimal TotalPatronMensual { get; set; }
    public decimal TotalObreroMensual { get; set; }
    public decimal TotalPatronBimestral { get; set; }
    public decimal TotalObreroBimestral { get; set; }

    public decimal TotalPatron => TotalPatronMensual + TotalPatronBimestral;
    public decimal TotalObrero => TotalObreroMensual + TotalObreroBimestral;
    public decimal Total => TotalPatron + TotalObrero;

    public virtual PeriodoSua PeriodoSua { get; set; }
}

/// <summary>Percepción que un empleado cobra en cada recibo, por día pagado.</summary>
public class PercepcionFijaEmpleado
{
    [Key]
    public Guid PercepcionFijaEmpleadoId { get; set; }
    public Guid InquilinoId { get; set; }
    public Guid EmpleadoId { get; set; }
    public string TipoPercepcion { get; set; }
    public string Clave { get; set; }
    public string Concepto { get; set; }
    public decimal ImportePorDia { get; set; }
    public bool EsGravado { get; set; }
    public bool Activo { get; set; } = true;
}

/// <summary>
/// Recibo de nómina timbrado: los datos con que se busca y se reporta, y el XML timbrado. El UUID
/// es único por inquilino; un empleado tiene un solo recibo real por periodo y tipo de nómina.
/// </summary>
public class ReciboNominaTimbrado
{
    [Key]
    public Guid ReciboNominaTimbradoId { get; set; }
    public Guid InquilinoId { get; set; }
    public Guid? RegistroPatronalId { get; set; }
    /// <summary>Número de registro patronal del emisor, como va en el XML.</summary>
    public string? RegistroPatronal { get; set; }
    public string? Uuid { get; set; }
    public string? Serie { get; set; }
    public string? Folio { get; set; }
    public string? RfcReceptor { get; set; }
    public string? NombreReceptor { get; set; }
    public string? NumSeguridadSocial { get; set; }
    public string? NumEmpleado { get; set; }
    public Guid? EmpleadoId { get; set; }
    public string? PeriodicidadPago { get; set; }
    /// <summary>"O" ordinaria, "E" extraordinaria.</summary>
    public string? TipoNomina { get; set; }
    public DateTime FechaInicialPago { get; set; }
    public DateTime FechaFinalPago { get; set; }
    public DateTime FechaPago { get; set; }
    public int NumDiasPagados { get; set; }
    public decimal TotalPercepciones { get; set; }
    public decimal TotalDeducciones { get; set; }
    public decimal Total { get; set; }
    public DateTime? FechaTimbrado { get; set; }
    public DateTime FechaImportacion { get; set; }
    public bool EsPrueba { get; set; }
    public byte[]? XmlTimbrado { get; set; }
}
