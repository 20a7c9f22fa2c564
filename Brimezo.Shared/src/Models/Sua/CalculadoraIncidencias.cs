/*
 * Turns one worker's incidents for the period (overtime, sick leave, unjustified absences and
 * vacations) into payroll perception and deduction lines with taxable and exempt parts. It also
 * builds the detail nodes for overtime and sick leave. Calcular reads the wage, UMA, minimum wage
 * and remaining vacation exemption from ParametrosIncidencias, groups the incidents by type, and
 * emits one line per concept. Absences and sick leave add their days to counters from which
 * DiasCotizados is derived, and add their value to AjusteBaseGravable. As a side effect, the
 * exempt part applied to each overtime and vacation incident is written back into its
 * ExencionAplicada. Problems become warnings rather than exceptions.
 */
namespace Brimezo.Shared.Models.Sua;

/// <summary>
/// Valúa las incidencias del periodo de un trabajador en su equivalente contable. Función
/// pura (sin I/O): el importe de una hora extra o un día de ausencia depende sólo
/// del salario, de jornada conocida. Se captura una sola vez y aquí se arma.
/// </summary>
public static class CalculadoraIncidencias
{
    /// <summary>
    /// These two caps together limit how many double hours can be exempt; the weekly one is
    /// shared by the incidents of the same week.
    /// </summary>
    public const int HorasExtraLimiteSemanal = 9;
    public const int HorasExtraLimiteDiario = 3;

    public const decimal JornadaHorasDiarias = 8m;

    /// <summary>
    /// UMAs de exención semanal de las horas extra dobles (tope de 5 UMA por semana).
    /// </summary>
    public const decimal UmasExencionHorasExtra = 5m;

    /// <summary>
    /// UMAs de prima vacacional exenta al año (15 UMA).
    /// </summary>
    public const decimal UmasExencionPrimaVacacional = 15m;

    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Suma por concepto las percepciones y deducciones de las incidencias de cada
    /// trabajador. El bucle por número de empleado, la lectura de incidencias y el
    /// acarreo de la deducción al recibo corresponden al motor CFDI.
    /// </summary>
    public static ResultadoIncidencias Calcular(IEnumerable<IncidenciaNomina> incidencias, ParametrosIncidencias p)
    {
        var resultado = new ResultadoIncidencias { DiasPeriodo = p.DiasPeriodo };
        // A null collection counts as empty. The list is materialized once because it is filtered
        // four times below.
        var ausencias = (incidencias ?? Enumerable.Empty<IncidenciaNomina>()).ToList();
        // With no incidents, the result carries only DiasPeriodo, so DiasCotizados equals the
        // whole period.
        if (ausencias.Count == 0) return resultado;

        // Sin salario no hay base para valuar.
        if (p.SalarioDiario <= 0m)
        {
            // Every incident is dropped, vacations included. The day counters stay at zero, so
            // DiasCotizados remains the full period.
            resultado.Advertencias.Add("No hay salario diario para valuar las incidencias; se omitieron.");
            return resultado;
        }

        // A workday of zero or less falls back to 8 hours, which avoids dividing by zero. For
        // example, a wage of 400 gives 50 per hour.
        decimal jornada = p.JornadaHoras > 0m ? p.JornadaHoras : JornadaHorasDiarias;
        decimal salarioHora = p.SalarioDiario / jornada;

        // Horas extra -------------------------------------------------------------------
        var extras = ausencias.Where(x => x.Tipo == TipoIncidenciaNomina.HorasExtra && x.Horas > 0).ToList();
        // Only overtime incidents with positive hours are valued. The other incident types never
        // read Horas.
        if (extras.Count > 0)
        {
            decimal gravado = 0m, exento = 0m;
            // Double hours and exempt amount already used in each week (keyed by its Monday), so
            // that several incidents of one week share the weekly 9-hour and 5-UMA caps.
            var usadoPorSemana = new Dictionary<DateTime, (int Horas, decimal Exento)>();
            foreach (var x in extras)
            {
                // The week count always comes from the calendar interval, while dias prefers the
                // captured Dias, so the two can disagree.
                int semanas = SemanasDe(x);
                int dias = x.Dias > 0 ? x.Dias : x.DiasNaturales;
                decimal factor = ClavesIncidencia.FactorHoras(x.TipoHoras);
                // Worked case: wage 400, an 8-hour day, and 10 double hours over a 7-day interval.
                // The amount paid is 10 × 50 × 2 = 1000, and the exempt part below never exceeds
                // it.
                decimal bruto = R(x.Horas * salarioHora * factor);

                decimal parteExenta = 0m;
                if (x.TipoHoras == TipoHorasExtra.Dobles)
                {
                    // The eligible hours are the smaller of 9 per week, less those earlier incidents
                    // of the same week used, and 3 per day, with at least one day. For 1 week and
                    // 7 days that is min(9, 21) = 9 hours, so doblesCap = 9 × 50 × 2 = 900.
                    var semana = x.FechaInicio.Date.AddDays(-(((int)x.FechaInicio.DayOfWeek + 6) % 7));
                    usadoPorSemana.TryGetValue(semana, out var usado);
                    int horasDobles = Math.Max(0, Math.Min(HorasExtraLimiteSemanal * semanas - usado.Horas,
                                               HorasExtraLimiteDiario * Math.Max(dias, 1)));
                    decimal doblesCap = R(Math.Min(x.Horas, horasDobles) * salarioHora * factor);

                    // The full exemption needs a positive minimum wage configured. With
                    // SalarioMinimo at zero, every worker goes to the UMA-capped branch.
                    if (p.SalarioDiario <= p.SalarioMinimo && p.SalarioMinimo > 0m)
                    {
                        // Salario mínimo: todas las horas dobles dentro del límite van exentas.
                        parteExenta = doblesCap;
                    }
                    else
                    {
                        // Above the minimum wage, half of the capped amount is exempt, up to 5 UMA
                        // per week. Continuing the example with UMA 100: min(450, 500) = 450 is
                        // exempt and 550 is taxable.
                        decimal tope = R(UmasExencionHorasExtra * p.ValorUma * semanas) - usado.Exento;
                        parteExenta = R(Math.Max(0m, Math.Min(doblesCap * 0.5m, tope)));
                    }
                    usadoPorSemana[semana] = (usado.Horas + Math.Min(x.Horas, horasDobles), usado.Exento + parteExenta);

                    // Hours beyond the cap stay in the paid amount and are fully taxable. Only a
                    // warning is added; the amount is not recomputed.
                    if (x.Horas > horasDobles)
                    {
                        resultado.Advertencias.Add(
                            $"Horas extra {x.FechaInicio:dd-MMM} a {x.FechaFin:dd-MMM}: {x.Horas - horasDobles} h " +
                            $"rebasan el límite de ley ({horasDobles} h) y van 100% gravadas; " +
                            "por la LFT esas horas deberían pagarse triples.");
                    }
                }

                // Keeps the exempt part within the paid amount. For simple or triple hours,
                // parteExenta stays zero and everything is taxable.
                if (parteExenta > bruto) parteExenta = bruto;
                exento += parteExenta;
                gravado += bruto - parteExenta;
                // This is written on the caller's incident object, so the caller can keep how much
                // exemption this incident used.
                x.ExencionAplicada = parteExenta;

                // Each incident gets its own detail node. Dias is reported as at least 1, even
                // when the interval yields zero or fewer days.
                resultado.HorasExtras.Add(new NodoHorasExtra
                {
                    Dias = Math.Max(dias, 1),
                    TipoHoras = ClavesIncidencia.ClaveTipoHoras(x.TipoHoras),
                    HorasExtra = x.Horas,
                    ImportePagado = bruto
                });
            }

            // All overtime incidents collapse into this single line. The per-incident split
            // survives only in HorasExtras.
            resultado.Percepciones.Add(new LineaPercepcionIncidencia
            {
                TipoPercepcion = "019",
                Clave = "019",
                Concepto = "Horas extra",
                ImporteGravado = R(gravado),
                ImporteExento = R(exento)
            });
        }

        // Incapacidad -------------------------------------------------------------------
        var incapacidades = ausencias.Where(x => x.Tipo == TipoIncidenciaNomina.Incapacidad).ToList();
        if (incapacidades.Count > 0)
        {
            decimal descuento = 0m, subsidio = 0m;
            foreach (var x in incapacidades)
            {
                // The captured Dias wins, otherwise the calendar days are used. When the result is
                // zero or negative (for example, an end date before the start), the incident is
                // skipped entirely, including its employer-paid amount.
                int dias = x.Dias > 0 ? x.Dias : x.DiasNaturales;
                if (dias <= 0) continue;

                // Sick days are valued at the full daily wage. For example, 3 days at 400 give
                // 1200.
                decimal importe = R(dias * p.SalarioDiario);
                resultado.DiasIncapacidad += dias;
                descuento += importe;
                // The employer-paid amount is taken as captured, independent of the days and the
                // wage.
                subsidio += x.ImportePagadoPatron;

                resultado.Incapacidades.Add(new NodoIncapacidad
                {
                    DiasIncapacidad = dias,
                    TipoIncapacidad = ClavesIncidencia.ClaveTipoIncapacidad(x.TipoIncapacidad),
                    ImporteMonetario = importe
                });
            }

            // A positive total becomes one 006 deduction, and the same amount is added to
            // AjusteBaseGravable so the caller can correct its own taxable figure. No gross amount
            // is changed here.
            if (descuento > 0m)
            {
                resultado.Deducciones.Add(new LineaDeduccionIncidencia
                {
                    TipoDeduccion = "006",
                    Clave = "006",
                    Concepto = "Descuento por incapacidad",
                    Importe = R(descuento)
                });
                // El gravado del recibo se ajusta con el valuado.
                resultado.AjusteBaseGravable += R(descuento);
            }

            if (subsidio > 0m)
            {
                // El subsidio por incapacidad (pagado por el patrón) va como concepto
                // exento (tipo 014) y no se grava.
                resultado.Percepciones.Add(new LineaPercepcionIncidencia
                {
                    TipoPercepcion = "014",
                    Clave = "014",
                    Concepto = "Subsidios por incapacidad",
                    ImporteGravado = 0m,
                    ImporteExento = R(subsidio)
                });
            }
        }

        // Falta injustificada -----------------------------------------------------------
        var faltas = ausencias.Where(x => x.Tipo == TipoIncidenciaNomina.Falta).ToList();
        if (faltas.Count > 0)
        {
            decimal descuento = 0m;
            foreach (var x in faltas)
            {
                int dias = x.Dias > 0 ? x.Dias : x.DiasNaturales;
                if (dias <= 0) continue;
                resultado.DiasFalta += dias;
                // Each absence is rounded on its own before it is added, and the total is rounded
                // again when the line is built.
                descuento += R(dias * p.SalarioDiario);
            }

            if (descuento > 0m)
            {
                resultado.Deducciones.Add(new LineaDeduccionIncidencia
                {
                    TipoDeduccion = "020",
                    Clave = "020",
                    Concepto = "Ausencia (Ausentismo)",
                    Importe = R(descuento)
                });
                // This is the same adjustment as for sick leave, so both absences and sick days
                // reduce the taxable base.
                resultado.AjusteBaseGravable += R(descuento);
            }
        }

        // Vacaciones: sólo la prima, porque el SALARIO de los días de vacaciones se paga
        // por el mecanismo ordinario de los días trabajados. La parte exenta de la prima se
        // descuenta de la exención anual de 15 UMAs; el restante, gravado.
        var vacaciones = ausencias.Where(x => x.Tipo == TipoIncidenciaNomina.Vacaciones).ToList();
        if (vacaciones.Count > 0)
        {
            decimal? exencionDisponible = p.ExencionPrimaVacacionalDisponible;
            // A null value means the full yearly exemption of 15 UMA, for example 1500 with UMA
            // 100. A negative value counts as none left.
            decimal exencionRestante = exencionDisponible ?? R(UmasExencionPrimaVacacional * p.ValorUma);
            if (exencionRestante < 0m) exencionRestante = 0m;
            decimal gravadoVac = 0m, exentoVac = 0m;
            foreach (var x in vacaciones)
            {
                int dias = x.Dias > 0 ? x.Dias : x.DiasNaturales;
                if (dias <= 0) continue;
                // Vacation days are counted, but they never reduce DiasCotizados.
                resultado.DiasVacaciones += dias;

                // A percentage of zero or less falls back to 25%. For example, 5 days at 400 give
                // a premium of 500.
                decimal porcentaje = x.PrimaVacacionalPorcentaje > 0m ? x.PrimaVacacionalPorcentaje : 25m;
                decimal prima = R(dias * p.SalarioDiario * porcentaje / 100m);
                if (prima <= 0m) continue;

                // The exemption is used up in list order, so earlier incidents are exempted first.
                // With 1500 left, a premium of 500 is fully exempt and leaves 1000.
                decimal parteExenta = Math.Min(prima, exencionRestante);
                exencionRestante -= parteExenta;
                exentoVac += parteExenta;
                gravadoVac += prima - parteExenta;
                x.ExencionAplicada = parteExenta;
            }

            if (gravadoVac + exentoVac > 0m)
            {
                resultado.Percepciones.Add(new LineaPercepcionIncidencia
                {
                    TipoPercepcion = "021",
                    Clave = "021",
                    Concepto = "Prima vacacional",
                    ImporteGravado = R(gravadoVac),
                    ImporteExento = R(exentoVac)
                });
            }

            // This also fires when the exemption was already zero on entry, or when it was used up
            // exactly.
            if (exencionRestante <= 0m)
            {
                resultado.Advertencias.Add(
                    "Se agotó la exención anual de prima vacacional (15 UMA); el resto va gravado.");
            }
        }

        // Conciliación --------------------------------------------------------------
        // Si lo que llevan las faltas e incapacidades rebasa los días del periodo, los
        // días cotizados quedarían negativos.
        if (resultado.DiasCotizados < 0)
        {
            // This is only a warning. The negative DiasCotizados is still returned.
            resultado.Advertencias.Add(
                $"Las incidencias suman {resultado.DiasFalta + resultado.DiasIncapacidad} días, " +
                $"más que los {p.DiasPeriodo} del periodo; revisa las fechas.");
        }

        return resultado;
    }

    /// <summary>
    /// Semanas que abarca la incidencia, para el cálculo semanal de la exención
    /// de horas extra. Se deriva del intervalo.
    /// </summary>
    private static int SemanasDe(IncidenciaNomina incidencia)
    {
        // Uses only the calendar interval and ignores the captured Dias. For example, 8 days give
        // ceil(8/7) = 2 weeks, and a reversed interval gives 1.
        int dias = incidencia.DiasNaturales;
        if (dias <= 0) return 1;
        return Math.Max(1, (int)Math.Ceiling(dias / 7m));
    }
}

/// <summary>Parámetros para valuar las incidencias.</summary>
public class ParametrosIncidencias
{
    public decimal SalarioDiario { get; set; }
    public decimal ValorUma { get; set; }
    public decimal SalarioMinimo { get; set; }
    /// <summary>
    /// Defaults to 8 hours. Calcular also treats a zero or negative value as 8.
    /// </summary>
    public decimal JornadaHoras { get; set; } = CalculadoraIncidencias.JornadaHorasDiarias;

    /// <summary>Días del periodo de pago.</summary>
    public int DiasPeriodo { get; set; }

    /// <summary>
    /// Exención anual de prima vacacional que queda disponible para el empleado —
    /// 15 UMAs menos la consumida en el año. Null = la calculadora usa el tope llano.
    /// </summary>
    public decimal? ExencionPrimaVacacionalDisponible { get; set; }
}

/// <summary>
/// The day counters include only incidents with positive days, and they are filled only when a
/// daily wage exists.
/// </summary>
public class ResultadoIncidencias
{
    public int DiasPeriodo { get; set; }
    public int DiasFalta { get; set; }
    public int DiasIncapacidad { get; set; }
    public int DiasVacaciones { get; set; }

    /// <summary>
    /// Días cotizados: el periodo menos faltas e incapacidades.
    /// </summary>
    public int DiasCotizados => DiasPeriodo - DiasFalta - DiasIncapacidad;

    /// <summary>
    /// Lo que las deducciones de falta e incapacidad representan en valuado, para que el
    /// llamador corrija su gravado.
    /// </summary>
    public decimal AjusteBaseGravable { get; set; }

    public List<LineaPercepcionIncidencia> Percepciones { get; } = new();
    public List<LineaDeduccionIncidencia> Deducciones { get; } = new();
    public List<NodoHorasExtra> HorasExtras { get; } = new();
    public List<NodoIncapacidad> Incapacidades { get; } = new();

    /// <summary>Avisos para el usuario (horas extra con exceso, exención agotada...).</summary>
    public List<string> Advertencias { get; } = new();

    /// <summary>
    /// Counters and warnings alone do not make this true. For example, a vacation whose premium
    /// comes out to zero still adds days but produces no line.
    /// </summary>
    public bool HayIncidencias => Percepciones.Count > 0 || Deducciones.Count > 0 || HorasExtras.Count > 0 || Incapacidades.Count > 0;
}

public class LineaPercepcionIncidencia
{
    public string TipoPercepcion { get; set; }
    public string Clave { get; set; }
    public string Concepto { get; set; }
    public decimal ImporteGravado { get; set; }
    public decimal ImporteExento { get; set; }
}

public class LineaDeduccionIncidencia
{
    public string TipoDeduccion { get; set; }
    public string Clave { get; set; }
    public string Concepto { get; set; }
    public decimal Importe { get; set; }
}

public class NodoHorasExtra
{
    public int Dias { get; set; }
    /// <summary>Clave del tipo de horas (01 dobles, 02 triples, 03 simples).</summary>
    public string TipoHoras { get; set; }
    public int HorasExtra { get; set; }
    public decimal ImportePagado { get; set; }
}

public class NodoIncapacidad
{
    public int DiasIncapacidad { get; set; }
    /// <summary>Clave del tipo de incapacidad (01 riesgo de trabajo, 02 enfermedad general, 03 otra).</summary>
    public string TipoIncapacidad { get; set; }
    public decimal ImporteMonetario { get; set; }
}
