/*
 * Computes the Mexican social-security contributions of employer and worker from the daily
 * integrated wage, a day count and the UMA value. The monthly branch and the bimonthly branch each
 * fill a fresh DesgloseCuotaImss, and the two are never mixed in one call. The employer's
 * retirement-age rate is not a constant. ResolverTasaCesantiaVejezPatron picks it from a yearly
 * table so the caller can pass it into CalcularBimestral. Every concept is rounded to cents before
 * it is stored, so the breakdown totals are sums of lines that are already rounded.
 */
namespace Brimezo.Shared.Models.Sua;

/// <summary>
/// Cálculo de las cuotas obrero-patronales del IMSS. Función pura (sin I/O) para
/// que cualquier capa de negocio o UI la reutilice.
///
/// Dos periodicidades distintas — no se mezclan nunca:
///   - CalcularMensual   → Ramo 30 (Cuota mensual).
///   - CalcularBimestral → Ramo 31 (SAR-IMSS/cesantía y vejez/INFONAVIT).
///
/// Las tasas de la LSS (cuota fija, excedente, prestaciones en dinero, gastos
/// médicos, invalidez-vida, guarderías, retiro, INFONAVIT) son porcentajes FIJOS.
/// Lo variable es la prima de riesgo de trabajo y la cesantía y
/// vejez del patrón, que viven en la cuenta <see cref="CuentaImss"/>.
/// </summary>
public static class CalculadoraImss
{
    // Tasas fijas de la LSS.
    public const decimal CuotaFijaSobreUma = 0.2040m;        // 20.40% de la UMA, por día
    /// <summary>
    /// The excess rates apply only to the part of the daily wage above UmasExentasExcedente times
    /// the UMA, never to the whole wage.
    /// </summary>
    public const decimal ExcedentePatron = 0.0110m;          // 1.10% del excedente de 3 UMA
    public const decimal ExcedenteObrero = 0.0040m;
    public const decimal PrestacionesDineroPatron = 0.0070m; // 0.70% del SDI
    public const decimal PrestacionesDineroObrero = 0.0025m;
    public const decimal GastosMedicosPatron = 0.0105m;      // 1.05% del SDI
    public const decimal GastosMedicosObrero = 0.00375m;
    public const decimal InvalidezVidaPatron = 0.0175m;      // 1.75% del SDI
    public const decimal InvalidezVidaObrero = 0.00625m;
    public const decimal Guarderias = 0.0100m;               // 1.00% del SDI
    // Ramo 31
    public const decimal RetiroPatron = 0.0200m;             // 2.00% del SDI
    public const decimal CesantiaVejezObrero = 0.01125m;     // 1.125%
    public const decimal InfonavitAportacion = 0.0500m;      // 5.00%
    public const decimal UmasExentasExcedente = 3m;          // excedente de 3 UMA
    /// <summary>
    /// This equals the sum of four worker rates on the whole wage: 0.25% + 0.375% + 0.625% + 1.125%
    /// = 2.375%. It must change together with those four constants.
    /// </summary>
    public const decimal TasaObreraSobreSdi = 0.02375m;      // 0.25 + 2.125, sobre todo el SDI

    /// <summary>
    /// Rounds to cents with halves going away from zero, so 0.125 becomes 0.13 and -0.125 becomes
    /// -0.13. Each concept is rounded on its own.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Ramo 30 — cuota obrero-patronal mensual.
    /// </summary>
    /// <param name="sdi">Salario Diario Integrado.</param>
    /// <param name="diasCotizados">Días cotizados en el periodo.</param>
    /// <param name="valorUma">Valor UMA vigente.</param>
    /// <param name="primaRiesgoTrabajoPct">Porcentaje de prima de riesgo (ej. 1.20), de la cuenta.</param>
    /// <param name="diasAusentismo">
    /// Días del periodo sin cotizar (falta o incapacidad). Sólo afectan la cuota fija,
    /// que se calcula sobre los días cotizados más los de ausentismo. Las demás cuotas
    /// se calculan sobre los días cotizados.
    /// </param>
    public static DesgloseCuotaImss CalcularMensual(decimal sdi, int diasCotizados, decimal valorUma, decimal primaRiesgoTrabajoPct, int diasAusentismo = 0)
    {
        var d = new DesgloseCuotaImss();
        // This is the base for every percentage concept except the fixed fee and the excess. For
        // example, a wage of 500 over 30 days gives 15000.
        decimal salarios = sdi * diasCotizados;

        // The fixed fee depends on the UMA rather than the wage, and it also counts absence days,
        // with negative values clamped to zero. With UMA 100, 28 contributed days and 2 absent
        // days: 0.204 × 100 × 30 = 612.00.
        d.CuotaFija = R(CuotaFijaSobreUma * valorUma * (diasCotizados + Math.Max(0, diasAusentismo)));
        // The daily excess over three UMA is floored at zero, so low wages pay no excess. With a
        // wage of 500 and UMA 100: (500 − 300) × 30 = 6000, which gives 66.00 for the employer and
        // 24.00 for the worker.
        decimal excedente = Math.Max(0m, sdi - (UmasExentasExcedente * valorUma)) * diasCotizados;
        d.ExcedentePatron = R(ExcedentePatron * excedente);
        d.ExcedenteObrero = R(ExcedenteObrero * excedente);
        d.PrestacionesDineroPatron = R(PrestacionesDineroPatron * salarios);
        d.PrestacionesDineroObrero = R(PrestacionesDineroObrero * salarios);
        d.GastosMedicosPatron = R(GastosMedicosPatron * salarios);
        d.GastosMedicosObrero = R(GastosMedicosObrero * salarios);
        d.InvalidezVidaPatron = R(InvalidezVidaPatron * salarios);
        d.InvalidezVidaObrero = R(InvalidezVidaObrero * salarios);
        // The risk premium arrives as a percentage such as 1.20, so it is divided by 100 first.
        // The constant rates above are already fractions.
        d.RiesgoTrabajo = R(primaRiesgoTrabajoPct / 100m * salarios);
        d.Guarderias = R(Guarderias * salarios);
        return d;
    }

    /// <summary>
    /// Ramo 31 — componente bimestral: SAR-IMSS, cesantía+vejez e INFONAVIT.
    /// </summary>
    /// <param name="sdi">Salario Diario Integrado.</param>
    /// <param name="diasCotizados">Días laborados en el BIMESTRE (no se resumen).</param>
    /// <param name="pctCesantiaVejezPatron">
    /// Tasa patronal de cesantía y vejez (ej. 5.50). NO es un porcentaje constante: la fija el IMSS
    /// por estrato de SBC y cambia cada año. La resuelve
    /// <see cref="ResolverTasaCesantiaVejezPatron"/> contra la tabla vigente, o se fija a mano en la
    /// cuenta. El obrero no aplica — su 1.125% sí es fijo.
    /// </param>
    /// <param name="amortizacionInfonavit">
    /// Amortización de crédito INFONAVIT (descuento al trabajador). USUARIO.
    /// </param>
    public static DesgloseCuotaImss CalcularBimestral(decimal sdi, int diasCotizados, decimal pctCesantiaVejezPatron, decimal amortizacionInfonavit = 0m, int diasAusentismo = 0)
    {
        var d = new DesgloseCuotaImss();
        decimal salarios = sdi * diasCotizados;

        d.RetiroPatron = R(RetiroPatron * salarios);
        d.CesantiaVejezObrero = R(CesantiaVejezObrero * salarios);

        // Cesantía y vejez del patrón (porcentaje variable en la tabla) + tasa rígida del
        // trabajador. Como viene en el informe es UN SOLO importe; se calcula el total y el
        // patronal por diferencia para que la suma del bimestre cierre al centavo.
        decimal cesantiaVejezTotal = R((pctCesantiaVejezPatron / 100m + CesantiaVejezObrero) * salarios);
        // The employer share is taken by difference so that employer plus worker equals the
        // rounded total exactly. Example with wage 500, 61 days and rate 5.50: the base is 30500,
        // the total is 0.06625 × 30500 = 2020.625 → 2020.63, the worker share is 343.13, and the
        // employer share is 1677.50.
        d.CesantiaVejezPatron = cesantiaVejezTotal - d.CesantiaVejezObrero;
        d.TasaCesantiaVejezPatron = pctCesantiaVejezPatron;

        // Like the monthly fixed fee, the housing contribution also counts absence days.
        // Retirement and retirement-age use only contributed days.
        d.InfonavitAportacion = R(InfonavitAportacion * sdi * (diasCotizados + Math.Max(0, diasAusentismo)));
        // The credit amortization is only rounded and stored here. It is not part of any total in
        // the breakdown.
        d.InfonavitAmortizacion = R(amortizacionInfonavit);

        return d;
    }

    /// <summary>
    /// Cuota obrera (excedente, prestaciones en dinero, gastos médicos, invalidez-vida y
    /// cesantía y vejez) por un número de días. Sólo depende del SDI, la UMA y los días.
    /// </summary>
    public static decimal CuotaObreraPorDias(decimal sdi, decimal valorUma, int dias)
    {
        decimal excedente = Math.Max(0m, sdi - (UmasExentasExcedente * valorUma));
        // Example with wage 500 and UMA 100: 0.004 × 200 + 0.02375 × 500 = 12.675 per day. Over 7
        // days that is 88.725, which rounds to 88.73. Rounding happens only once, at the end,
        // instead of per concept.
        decimal importeDiario = ExcedenteObrero * excedente + TasaObreraSobreSdi * sdi;
        return R(importeDiario * dias);
    }

    /// <summary>
    /// Tasa PATRONAL de cesantía y vejez vigente, por SBC en UMAs, de la <b>tabla del IMSS</b> que
    /// el usuario actualiza (<see cref="TarifaCesantiaVejez"/>). Para salarios de salario mínimo o
    /// menos manda la fila cuyo límite inferior es cero. Devuelve 0 si no hay <c>valorUma</c> o no
    /// hay tabla del año.
    /// </summary>
    public static decimal ResolverTasaCesantiaVejezPatron(
        IEnumerable<TarifaCesantiaVejez> tarifas, int anio, decimal sdi, decimal valorUma, decimal salarioMinimo)
    {
        // Without a UMA the wage cannot be expressed in UMAs, so the method returns zero instead
        // of dividing by zero.
        if (valorUma <= 0m) return 0m;

        var tabla = tarifas.Where(t => t.Anio == anio).OrderBy(t => t.LimiteSuperiorUma).ToList();
        if (tabla.Count == 0) return 0m;

        // Salario mínimo: fila de límite inferior en cero.
        if (sdi <= salarioMinimo)
        {
            // A wage at or below the minimum takes the row whose lower limit is zero or less. If
            // no such row exists, the wage goes through the UMA search like any other. When
            // salarioMinimo is zero, only a wage of zero or less reaches this branch.
            var fila = tabla.FirstOrDefault(t => t.LimiteInferiorUma <= 0m);
            if (fila != null) return fila.PorcentajePatron;
        }

        decimal sbcEnUmas = sdi / valorUma;
        // Rows with a zero lower limit are left out of this search, so they apply only through the
        // minimum-wage branch. The rows are ordered by upper limit, so a wage of 500 with UMA 100
        // (5 UMAs) takes the first row whose limit is at least 5. A wage above every limit falls
        // back to the last, highest row.
        var enRango = tabla.Where(t => t.LimiteInferiorUma > 0m).FirstOrDefault(t => sbcEnUmas <= t.LimiteSuperiorUma) ?? tabla.Last();
        return enRango.PorcentajePatron;
    }
}

/// <summary>
/// CalcularMensual fills only the monthly fields and CalcularBimestral only the bimonthly ones.
/// Every other field stays at zero, so the totals of one instance cover just the branch that
/// produced it.
/// </summary>
public class DesgloseCuotaImss
{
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
    // Bimestral
    public decimal RetiroPatron { get; set; }
    public decimal CesantiaVejezPatron { get; set; }
    public decimal CesantiaVejezObrero { get; set; }
    /// <summary>Tasa patronal aplicada en el cálculo de cesantía y vejez (informativa).</summary>
    public decimal TasaCesantiaVejezPatron { get; set; }
    public decimal InfonavitAportacion { get; set; }
    public decimal InfonavitAmortizacion { get; set; }

    public decimal TotalPatronMensual =>
        CuotaFija + ExcedentePatron + PrestacionesDineroPatron + GastosMedicosPatron
        + InvalidezVidaPatron + RiesgoTrabajo + Guarderias;
    public decimal TotalObreroMensual =>
        ExcedenteObrero + PrestacionesDineroObrero + GastosMedicosObrero + InvalidezVidaObrero;
    /// <summary>
    /// InfonavitAmortizacion is excluded because it is a deduction for the worker, not an employer
    /// cost.
    /// </summary>
    public decimal TotalPatronBimestral =>
        RetiroPatron + CesantiaVejezPatron + InfonavitAportacion;
    public decimal TotalObreroBimestral => CesantiaVejezObrero;
    /// <summary>
    /// These combined totals mix both branches only if a caller copies the monthly and bimonthly
    /// fields into the same instance.
    /// </summary>
    public decimal TotalPatron => TotalPatronMensual + TotalPatronBimestral;
    public decimal TotalObrero => TotalObreroMensual + TotalObreroBimestral;
}
