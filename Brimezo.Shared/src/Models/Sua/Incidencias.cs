/*
 * Defines an employee's stored payroll data and the incident records that CalculadoraIncidencias
 * values. It also maps the incident enums to catalog keys and overtime pay factors. The calculator
 * writes the exemption it used into an incident. Applying the incident to a receipt is tracked
 * with Aplicada, ReciboUuid and FechaAplicacion. When Dias is not captured, an incident's day
 * count falls back to DiasNaturales, the inclusive span of its dates.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Sua;

/// <summary>
/// Los datos fiscales y salariales del empleado que van en el recibo. Viven aparte de
/// <c>CfdiPersona</c>. Se identifica por <c>EmpleadoId</c>; el vínculo a la persona es por
/// <c>NumEmpleado</c>, único dentro del inquilino.
/// </summary>
public class ConfiguracionNominaEmpleado
{
    /// <summary>
    /// This is the row key; the employee itself is identified by the separate EmpleadoId.
    /// </summary>
    [Key]
    public Guid ConfiguracionNominaEmpleadoId { get; set; }
    public Guid InquilinoId { get; set; }

    /// <summary>Llave del empleado dentro de Brimezo.</summary>
    public Guid EmpleadoId { get; set; }

    /// <summary>El número de empleado de la nómina.</summary>
    public string NumEmpleado { get; set; }

    public string Nombre { get; set; }
    public string Rfc { get; set; }
    public string Curp { get; set; }
    public string NumSeguridadSocial { get; set; }

    /// <summary>CP fiscal del domicilio del empleado.</summary>
    public string DomicilioFiscalCp { get; set; }

    /// <summary>Entidad federativa SAT del domicilio.</summary>
    public string ClaveEntFed { get; set; }

    /// <summary>Uso del CFDI del receptor; 'CN01' en todo recibo de nómina.</summary>
    public string UsoCfdi { get; set; } = "CN01";

    /// <summary>Régimen fiscal del receptor del recibo; '605' por omisión.</summary>
    public string RegimenFiscalReceptor { get; set; } = "605";

    public string Puesto { get; set; }

    /// <summary>
    /// Catalog keys are stored as text, and a record saved without choosing them keeps these
    /// defaults.
    /// </summary>
    public string TipoRegimen { get; set; } = "02";
    public string TipoContrato { get; set; } = "01";
    public string PeriodicidadPago { get; set; } = "03";
    public DateTime? FechaInicioRelLaboral { get; set; }

    /// <summary>Riesgo del puesto (clasificación del IMSS), de 1 a 5.</summary>
    public string RiesgoPuesto { get; set; } = "2";

    // Datos bancarios del abono electrónico. "Banco": nombre tal como viene en el catálogo de nómina.
    public string Banco { get; set; }
    public string CuentaBancaria { get; set; }

    /// <summary>
    /// The calculators receive wages as parameters and do not read this class.
    /// </summary>
    public decimal SalarioBaseCotApor { get; set; }

    /// <summary>
    /// Salario Diario Integrado del empleado.
    /// </summary>
    public decimal SalarioDiarioIntegrado { get; set; }

    public DateTime FechaActualizacion { get; set; }
    public string ActualizadoPorUserId { get; set; }
}

/// <summary>Ausentismo u hora extra de un trabajador en un periodo.</summary>
public class IncidenciaNomina
{
    [Key]
    public Guid IncidenciaNominaId { get; set; }
    public Guid InquilinoId { get; set; }
    public Guid EmpleadoId { get; set; }
    public TipoIncidenciaNomina Tipo { get; set; }

    // Un intervalo y no "Dias" suelto: si Dias no se captura, se usan los días naturales
    // del intervalo.
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// When this is zero or less, the calculators use DiasNaturales instead.
    /// </summary>
    public int Dias { get; set; }

    /// <summary>Horas extra trabajadas. El <c>Dias</c> del nodo se deriva del intervalo.</summary>
    public int Horas { get; set; }

    /// <remarks>El criterio de exención es semanal (9 horas a la semana / 3 al día), así que la exención se resuelve en
    /// <see cref="CalculadoraIncidencias"/> y no en este modelo.</remarks>
    public TipoHorasExtra TipoHoras { get; set; } = TipoHorasExtra.Dobles;

    /// <summary>
    /// Defaults to general illness, which ClaveTipoIncapacidad maps to "02".
    /// </summary>
    public TipoIncapacidadSat TipoIncapacidad { get; set; } = TipoIncapacidadSat.EnfermedadGeneral;

    /// <summary>Folio de la incapacidad IMSS. USUARIO.</summary>
    public string FolioIncapacidad { get; set; }

    /// <summary>Monto que paga el patrón por la incapacidad. USUARIO.</summary>
    public decimal ImportePagadoPatron { get; set; }

    /// <summary>Porcentaje de prima vacacional a pagar sobre el salario de los días de vacaciones. Por omisión 25%.</summary>
    public decimal PrimaVacacionalPorcentaje { get; set; } = 25m;

    public string Notas { get; set; }

    /// <summary>
    /// Ya se ingresó una vez al recibo. Es el candado que impide meter doble una incidencia:
    /// el recibo de nómina la consume y la marca.
    /// </summary>
    public bool Aplicada { get; set; }
    /// <summary>
    /// The receipt that consumed the incident, recorded together with Aplicada and FechaAplicacion.
    /// </summary>
    public string ReciboUuid { get; set; }
    public DateTime? FechaAplicacion { get; set; }

    /// <summary>Parte exenta que se aplicó al valuar esta incidencia.</summary>
    public decimal? ExencionAplicada { get; set; }
    public DateTime FechaCreacion { get; set; }
    public string CreadoPorUserId { get; set; }

    /// <summary>
    /// Counts calendar days inclusively using only the date part. The same start and end give 1,
    /// the 1st to the 7th give 7, and an end before the start gives zero or less.
    /// </summary>
    public int DiasNaturales => (FechaFin.Date - FechaInicio.Date).Days + 1;
}

/// <summary>Claves del catálogo del SAT que usan las incidencias.</summary>
public static class ClavesIncidencia
{
    /// <summary>
    /// Any value other than double or triple, simple hours included, maps to "03".
    /// </summary>
    public static string ClaveTipoHoras(TipoHorasExtra tipo) => tipo switch
    {
        TipoHorasExtra.Dobles => "01",
        TipoHorasExtra.Triples => "02",
        _ => "03"
    };

    public static string ClaveTipoIncapacidad(TipoIncapacidadSat tipo) => tipo switch
    {
        TipoIncapacidadSat.RiesgoDeTrabajo => "01",
        TipoIncapacidadSat.EnfermedadGeneral => "02",
        _ => "03"
    };

    /// <summary>Factor sobre el salario de la hora para el importe pagado de cada tipo.</summary>
    public static decimal FactorHoras(TipoHorasExtra tipo) => tipo switch
    {
        TipoHorasExtra.Dobles => 2m,
        TipoHorasExtra.Triples => 3m,
        _ => 1m
    };
}
