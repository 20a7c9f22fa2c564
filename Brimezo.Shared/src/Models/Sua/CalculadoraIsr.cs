/*
 * Computes the payroll income tax and the employment subsidy for a period. The period's taxable
 * income is scaled to a 30.4-day month, the monthly table or subsidy is applied, and the result is
 * scaled back by the period's days. Calcular runs both and nets them, so a worker either has tax
 * withheld or receives subsidy, never both.
 */
namespace Brimezo.Shared.Models.Sua;

/// <summary>
/// Cálculo del ISR de sueldos y salarios y del subsidio al empleo. Función pura (sin
/// I/O): la usa el motor de nómina y cualquier capa que quiera anticipar la retención.
///
/// El ingreso gravable del periodo se <b>mensualiza</b> (se multiplica por los días del
/// mes y se divide entre los días del periodo), se aplica la tarifa mensual y el resultado
/// se regresa al periodo multiplicándolo por los días del periodo y dividiéndolo entre los
/// días del mes.
/// </summary>
public static class CalculadoraIsr
{
    public const decimal DiasMes = 30.4m;

    /// <summary>ISR causado por el periodo.</summary>
    public static decimal IsrCausado(IEnumerable<TarifaIsr> tarifa, int anio, decimal gravadoPeriodo, int dias)
    {
        // Zero days, zero or negative income, or no rows for the year all give zero tax.
        if (dias <= 0 || gravadoPeriodo <= 0m) return 0m;
        var renglones = tarifa.Where(t => t.Anio == anio).OrderBy(t => t.LimiteInferior).ToList();
        if (renglones.Count == 0) return 0m;

        // For example, 3000 over 15 days becomes 3000 × 30.4 / 15 = 6080 per month.
        decimal mensualizado = gravadoPeriodo * DiasMes / dias;
        // Picks the highest bracket whose lower limit the monthly income reaches. Income below
        // every row uses the first row, and a negative result is clamped to zero below.
        var renglon = renglones.LastOrDefault(t => mensualizado >= t.LimiteInferior) ?? renglones[0];

        decimal isrMensual = (mensualizado - renglon.LimiteInferior) * (renglon.PorcentajeExcedente / 100m) + renglon.CuotaFija;
        if (isrMensual < 0m) isrMensual = 0m;

        // Scales back to the period; with 15 days, the monthly tax is multiplied by 15 / 30.4.
        return R(isrMensual * dias / DiasMes);
    }

    /// <summary>Subsidio al empleo del periodo, limitado al monto mensual; cero si el ingreso mensualizado rebasa el límite.</summary>
    public static decimal SubsidioDelPeriodo(SubsidioEmpleoVigente subsidio, decimal gravadoPeriodo, int dias)
    {
        if (subsidio == null || dias <= 0) return 0m;
        decimal mensualizado = gravadoPeriodo * DiasMes / dias;
        // A limit of zero or less means there is no ceiling. Unlike the tax, zero taxable income
        // still receives the subsidy.
        if (subsidio.LimiteIngresoMensual > 0m && mensualizado > subsidio.LimiteIngresoMensual) return 0m;

        // The prorated amount is capped at the monthly amount, which matters only for periods
        // longer than 30.4 days.
        return R(Math.Min(subsidio.MontoMensual / DiasMes * dias, subsidio.MontoMensual));
    }

    public static ResultadoIsrNomina Calcular(
        IEnumerable<TarifaIsr> tarifa, SubsidioEmpleoVigente subsidio, int anio, decimal gravadoPeriodo, int dias)
    {
        decimal isrCausado = IsrCausado(tarifa, anio, gravadoPeriodo, dias);
        decimal subsidioCausado = SubsidioDelPeriodo(subsidio, gravadoPeriodo, dias);
        // For example, a tax of 120 against a subsidy of 200 gives a net of −80. That means 80 is
        // delivered to the worker and nothing is withheld.
        decimal neto = isrCausado - subsidioCausado;

        return new ResultadoIsrNomina
        {
            IsrCausado = isrCausado,
            SubsidioCausado = subsidioCausado,
            IsrRetenido = neto > 0m ? R(neto) : 0m,
            SubsidioEntregado = neto < 0m ? R(-neto) : 0m
        };
    }

    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}

public class ResultadoIsrNomina
{
    public decimal IsrCausado { get; set; }
    public decimal SubsidioCausado { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal SubsidioEntregado { get; set; }
}
