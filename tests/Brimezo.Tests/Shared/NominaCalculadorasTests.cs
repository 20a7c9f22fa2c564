/*
 * Checks the payroll calculators against hand-worked figures: ISR and employment subsidy scaled to
 * a month, IMSS monthly and bimonthly dues, the cesantía rate lookup, valuing incidents into
 * perceptions and deductions, whether a receipt can be stamped, and the pay calendar. Fixtures
 * shared at class level (a three-row 2025 ISR table, a subsidy, and incident parameters at 400 a
 * day) feed several tests, so changing one shifts expected values elsewhere. The expected decimals
 * also fix the rounding the calculators apply.
 */
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Tests.Shared;

// Las reglas de nómina que usan el timbrado (ISR y subsidio), el cálculo de cuotas del SUA y la
// valuación de incidencias.
public class NominaCalculadorasTests
{
    /// <summary>
    /// Three rows covering monthly incomes up to 11128.01; the tests keep the monthly income they
    /// derive inside these rows.
    /// </summary>
    private static readonly List<TarifaIsr> Tarifa2025 = new()
    {
        new() { Anio = 2025, LimiteInferior = 0.01m, LimiteSuperior = 746.04m, CuotaFija = 0m, PorcentajeExcedente = 1.92m },
        new() { Anio = 2025, LimiteInferior = 746.05m, LimiteSuperior = 6332.05m, CuotaFija = 14.32m, PorcentajeExcedente = 6.40m },
        new() { Anio = 2025, LimiteInferior = 6332.06m, LimiteSuperior = 11128.01m, CuotaFija = 371.83m, PorcentajeExcedente = 10.88m },
    };

    /// <summary>
    /// Monthly subsidy and income ceiling; the expected values scale the subsidy by the period's
    /// share of a 30.4-day month and compare the monthly income against the ceiling.
    /// </summary>
    private static readonly SubsidioEmpleoVigente Subsidio = new() { MontoMensual = 474.65m, LimiteIngresoMensual = 10171m };

    [Fact]
    public void Isr_se_mensualiza_y_el_subsidio_mayor_se_entrega_sin_retener()
    {
        // 3000 en 15 días son 6080 al mes: segundo renglón, 355.69 mensuales, 175.51 del periodo.
        var r = CalculadoraIsr.Calcular(Tarifa2025, Subsidio, 2025, 3000m, 15);

        Assert.Equal(175.51m, r.IsrCausado);
        // The subsidy is prorated the same way: 474.65 × 15 / 30.4 = 234.20.
        Assert.Equal(234.20m, r.SubsidioCausado);
        // The subsidy is larger than the ISR, so nothing is withheld and the difference 234.20 −
        // 175.51 = 58.69 is paid out.
        Assert.Equal(0m, r.IsrRetenido);
        Assert.Equal(58.69m, r.SubsidioEntregado);
    }

    [Fact]
    public void Isr_sin_tarifa_del_anio_o_sin_dias_es_cero_y_el_subsidio_se_pierde_sobre_el_limite()
    {
        // A year with no table rows gives zero ISR rather than an error, and so does a period of
        // zero days.
        Assert.Equal(0m, CalculadoraIsr.IsrCausado(Tarifa2025, 2026, 3000m, 15));
        Assert.Equal(0m, CalculadoraIsr.IsrCausado(Tarifa2025, 2025, 3000m, 0));
        // 6000 en 15 días son 12160 al mes, arriba del límite de 10171.
        Assert.Equal(0m, CalculadoraIsr.SubsidioDelPeriodo(Subsidio, 6000m, 15));
    }

    [Fact]
    public void Cuota_mensual_cuenta_ausentismo_solo_en_la_cuota_fija()
    {
        // Going by the expected values, the arguments are a 500 daily base, 28 days, UMA 100, a
        // 1.20% risk premium, plus 2 days of absence.
        var d = CalculadoraImss.CalcularMensual(500m, 28, 100m, 1.20m, diasAusentismo: 2);

        // The fixed quota uses 30 days, the 28 worked plus the 2 absent. The excess over 3 UMA
        // (500 − 300 = 200) and the risk premium use only the 28 days (14000 = 500 × 28).
        Assert.Equal(612.00m, d.CuotaFija);          // 0.204 × 100 × 30
        Assert.Equal(61.60m, d.ExcedentePatron);     // 0.011 × 200 × 28
        Assert.Equal(168.00m, d.RiesgoTrabajo);      // 1.2% × 14000
    }

    [Fact]
    public void Cuota_bimestral_cierra_cesantia_al_centavo_con_el_patron_por_diferencia()
    {
        // 500 × 61 = 30500 of bimonthly base. The worker's 1.125% is 343.125 and is expected as
        // 343.13, so the half cent rounds up.
        var d = CalculadoraImss.CalcularBimestral(500m, 61, 5.50m);

        Assert.Equal(343.13m, d.CesantiaVejezObrero);
        // The employer share is not rounded on its own. It is the rounded total, 30500 × 6.625% =
        // 2020.625 → 2020.63, minus 343.13, which gives 1677.50, so the two shares add up exactly.
        Assert.Equal(1677.50m, d.CesantiaVejezPatron);
        Assert.Equal(2020.63m, d.CesantiaVejezObrero + d.CesantiaVejezPatron);
    }

    [Fact]
    public void Tasa_de_cesantia_usa_la_fila_de_salario_minimo_o_el_rango_en_umas()
    {
        var tabla = new List<TarifaCesantiaVejez>
        {
            new() { Anio = 2025, LimiteInferiorUma = 0m, LimiteSuperiorUma = 1m, PorcentajePatron = 3.15m },
            new() { Anio = 2025, LimiteInferiorUma = 1.01m, LimiteSuperiorUma = 1.5m, PorcentajePatron = 3.544m },
            new() { Anio = 2025, LimiteInferiorUma = 4.01m, LimiteSuperiorUma = 99m, PorcentajePatron = 6.422m },
        };

        // A salary equal to the minimum wage takes the 3.15 row, even though 278.80 / 113.14 is
        // about 2.46 UMA, a value no row here covers.
        Assert.Equal(3.15m, CalculadoraImss.ResolverTasaCesantiaVejezPatron(tabla, 2025, 278.80m, 113.14m, 278.80m));
        // 500 / 100 = 5 UMA falls in the 4.01–99 row.
        Assert.Equal(6.422m, CalculadoraImss.ResolverTasaCesantiaVejezPatron(tabla, 2025, 500m, 100m, 278.80m));
        // A year with no rows and a zero UMA both give 0 instead of failing.
        Assert.Equal(0m, CalculadoraImss.ResolverTasaCesantiaVejezPatron(tabla, 2024, 500m, 100m, 278.80m));
        Assert.Equal(0m, CalculadoraImss.ResolverTasaCesantiaVejezPatron(tabla, 2025, 500m, 0m, 278.80m));
    }

    /// <summary>
    /// With 400 a day, the expected figures below imply an hourly rate of 400 / 8 = 50.
    /// </summary>
    private static readonly ParametrosIncidencias Parametros = new() { SalarioDiario = 400m, ValorUma = 100m, DiasPeriodo = 15 };

    [Fact]
    public void Horas_dobles_exentan_la_mitad_del_tope_y_avisan_lo_que_rebasa_el_limite()
    {
        var extra = new IncidenciaNomina
        {
            Tipo = TipoIncidenciaNomina.HorasExtra, Horas = 10, TipoHoras = TipoHorasExtra.Dobles,
            FechaInicio = new DateTime(2025, 6, 2), FechaFin = new DateTime(2025, 6, 8)
        };

        // Ten double hours pay 10 × 50 × 2 = 1000. Only the first 9 hours count toward the
        // exemption, half of 900 = 450, which is under the 5 UMA cap of 500. The remaining 550 is
        // taxable, and the tenth hour, beyond the limit, raises the single warning.
        var r = CalculadoraIncidencias.Calcular(new[] { extra }, Parametros);

        var linea = Assert.Single(r.Percepciones);
        Assert.Equal("019", linea.TipoPercepcion);
        Assert.Equal(450m, linea.ImporteExento);    // la mitad de 9 h × 50 × 2
        Assert.Equal(550m, linea.ImporteGravado);
        // The calculator writes the exemption it used back onto the incident object passed in.
        Assert.Equal(450m, extra.ExencionAplicada);
        Assert.Single(r.Advertencias);
    }

    [Fact]
    public void Horas_dobles_de_dias_distintos_de_una_semana_comparten_el_tope_de_5_uma()
    {
        var p = new ParametrosIncidencias { SalarioDiario = 2000m, ValorUma = 100m, DiasPeriodo = 7 };
        // June 3 and June 5, 2025 fall in the same calendar week.
        var extras = new[] { 3, 5 }.Select(dia => new IncidenciaNomina
        {
            Tipo = TipoIncidenciaNomina.HorasExtra, Horas = 3, TipoHoras = TipoHorasExtra.Dobles,
            FechaInicio = new DateTime(2025, 6, dia), FechaFin = new DateTime(2025, 6, dia)
        }).ToArray();

        // Both days merge into a single perception line of 3000, and the weekly cap applies once,
        // so 500 is exempt instead of 1000.
        var r = CalculadoraIncidencias.Calcular(extras, p);

        // Cada día paga 3 h × 250 × 2 = 1500; la semana exenta la mitad hasta 5 UMA = 500, una sola vez.
        var linea = Assert.Single(r.Percepciones);
        Assert.Equal(500m, linea.ImporteExento);
        Assert.Equal(2500m, linea.ImporteGravado);
    }

    [Fact]
    public void Faltas_se_descuentan_y_restan_dias_cotizados()
    {
        // Dias is not set, so the two days come from the inclusive range of June 3 to 4.
        var falta = new IncidenciaNomina { Tipo = TipoIncidenciaNomina.Falta, FechaInicio = new DateTime(2025, 6, 3), FechaFin = new DateTime(2025, 6, 4) };

        var r = CalculadoraIncidencias.Calcular(new[] { falta }, Parametros);

        // 2 × 400 = 800 is deducted and lowers the taxable base by the same amount, leaving 15 − 2
        // = 13 contributed days.
        Assert.Equal(800m, Assert.Single(r.Deducciones).Importe);
        Assert.Equal(800m, r.AjusteBaseGravable);
        Assert.Equal(13, r.DiasCotizados);
    }

    [Fact]
    public void Prima_vacacional_agota_la_exencion_anual_entre_incidencias()
    {
        // Only 150 of the year's vacation-premium exemption remains available.
        var p = new ParametrosIncidencias { SalarioDiario = 400m, ValorUma = 100m, DiasPeriodo = 15, ExencionPrimaVacacionalDisponible = 150m };
        var vacaciones = new[]
        {
            new IncidenciaNomina { Tipo = TipoIncidenciaNomina.Vacaciones, Dias = 1, FechaInicio = new DateTime(2025, 6, 2), FechaFin = new DateTime(2025, 6, 2) },
            new IncidenciaNomina { Tipo = TipoIncidenciaNomina.Vacaciones, Dias = 1, FechaInicio = new DateTime(2025, 6, 9), FechaFin = new DateTime(2025, 6, 9) },
        };

        var r = CalculadoraIncidencias.Calcular(vacaciones, p);

        // Cada día da 100 de prima (25% de 400); solo quedan 150 exentos.
        var linea = Assert.Single(r.Percepciones);
        Assert.Equal(150m, linea.ImporteExento);
        Assert.Equal(50m, linea.ImporteGravado);
        // The first incident uses 100 and leaves 50 for the second, which records it. The
        // shortfall raises a warning about the annual exemption.
        Assert.Equal(50m, vacaciones[1].ExencionAplicada);
        Assert.Contains(r.Advertencias, a => a.Contains("exención anual"));
    }

    [Fact]
    public void Sin_salario_diario_no_se_valua_ninguna_incidencia()
    {
        var falta = new IncidenciaNomina { Tipo = TipoIncidenciaNomina.Falta, Dias = 2, FechaInicio = DateTime.Today, FechaFin = DateTime.Today };

        // With no daily salary the absence is not valued at all: there are no lines, contributed
        // days stay at the full 15, and one warning is raised.
        var r = CalculadoraIncidencias.Calcular(new[] { falta }, new ParametrosIncidencias { DiasPeriodo = 15 });

        Assert.False(r.HayIncidencias);
        Assert.Equal(15, r.DiasCotizados);
        Assert.Single(r.Advertencias);
    }

    [Fact]
    public void Recibo_solo_se_timbra_sin_faltantes_y_con_neto_no_negativo()
    {
        var p = new PreparacionTimbradoNominaDTO();
        p.Percepciones.Add(new PercepcionNominaDTO { ImporteGravado = 1000m, ImporteExento = 200m });
        p.OtrosPagos.Add(new OtroPagoNominaDTO { Importe = 50m });
        p.Deducciones.Add(new DeduccionNominaDTO { Importe = 300m });
        // 1000 + 200 + 50 − 300. Perceptions count both their taxable and exempt amounts, other
        // payments add, and deductions subtract.
        Assert.Equal(950m, p.Neto);
        Assert.True(p.PuedeTimbrar);

        // One more deduction of 1000 makes the net −50, which blocks stamping.
        p.Deducciones.Add(new DeduccionNominaDTO { Importe = 1000m });
        Assert.False(p.PuedeTimbrar);

        // The net is positive again, but one missing item is enough to block stamping.
        p.Deducciones.Clear();
        p.Faltantes.Add("RFC del receptor");
        Assert.False(p.PuedeTimbrar);
    }

    /// <summary>
    /// Tracing the first figure: 149.22 × 0.004 = 0.597 plus 5.226 gives 5.823 a day, or 40.76 over
    /// 7 days. The second figure is compared unrounded: 10.69 × 7 = 74.83.
    /// </summary>
    [Fact]
    public void Recibo_semanal_cobra_el_imss_por_dia_y_da_subsidio_al_salario_minimo()
    {
        // (418.08 − 268.86) × 0.004 + 418.08 × 0.0125, por 7 días.
        Assert.Equal(40.76m, decimal.Round(new RecibodeNomina { SalarioDiario = 400m }.ImssTrabajador, 2));
        // 1113.51 a la semana son 159.07 diarios: 10.69 de subsidio por 7 días.
        Assert.Equal(74.83m, new RecibodeNomina { SalarioDiario = 141.70m }.SubsidioEmpleo);
    }

    [Fact]
    public void Calendario_alinea_los_periodos_con_el_ancla_hacia_atras_y_solo_maneja_semanal_y_catorcenal()
    {
        // Key 02 gives 7 days here. The 2 June anchor steps back in 7-day periods to 19 May, the
        // start of the period that contains 20 May.
        var periodos = CalendarioNomina.GenerarPeriodos(new DateTime(2025, 6, 2), CalendarioNomina.DiasDeClaveSat("02"),
            new DateTime(2025, 5, 20), new DateTime(2025, 6, 10));

        // May 19–25, May 26–June 1, June 2–8 and June 9–15. The last period runs past 10 June
        // because it starts inside the range.
        Assert.Equal(4, periodos.Count);
        Assert.Equal((new DateTime(2025, 5, 19), new DateTime(2025, 5, 25)), periodos[0]);
        Assert.Equal(new DateTime(2025, 6, 9), periodos[3].Inicio);
        // Key 03 maps to 14 days; key 04 is not handled and gives 0.
        Assert.Equal(14, CalendarioNomina.DiasDeClaveSat("03"));
        Assert.Equal(0, CalendarioNomina.DiasDeClaveSat("04"));
    }
}
