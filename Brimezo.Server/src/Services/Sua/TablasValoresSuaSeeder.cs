/*
 * Fills the payroll reference tables with fixed constants whenever Sembrar is called. Sembrar runs
 * one private method per table against a shared context. Each method first asks the database
 * whether its table, or for the rate tables a given year, already has rows. If rows exist it
 * returns early; otherwise it adds new entities to the context's change tracker. Nothing is
 * written until the single SaveChanges at the end, so one call commits every pending row together,
 * and a repeat call adds nothing to tables that already hold data.
 */
using Microsoft.Extensions.Logging;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Server.Services.Sua;

/// <summary>
/// Precarga idempotente (solo si la tabla esta vacia) de las constantes
/// normativas de cedulas SUA C1/C2 y de las cuotas IMSS de patron:
/// 
///   - UMA 2025-02-01 .. 2026-01-31 = 113.14
///   - UMA 2026-02-01 .. abierto     = 117.31
///   - Salarios Minimos 2026: general 315.04 / frontera 440.87
///   - Valor INFONAVIT 2024/2025/2026 = 100.81
///   - Cesantia y Vejez 2026: tarifa unica para todos los patrones
///   - Subsidio al Empleo: transitorio ene-2026 = 536.21; feb-2026 en adelante = 535.65.
/// </summary>
public static class TablasValoresSuaSeeder
{
    /// <summary>
    /// End date used for the current period in each dated table. Rows ending here have no real end,
    /// so a date-range lookup treats them as in force until a newer row is added and this end is
    /// replaced.
    /// </summary>
    private static readonly DateTime Abierto = new(2999, 12, 31);

    /// <summary>
    /// No seeding step reads rows added by another step, so the order of these calls does not
    /// affect the result. All of them share one context, so their additions are committed together.
    /// </summary>
    public static void Sembrar(ApplicationDbContext context, ILogger logger)
    {
        SembrarUma(context, logger);
        SembrarSalariosMinimos(context, logger);
        SembrarValorInfonavit(context, logger);
        SembrarCesantiaVejez(context, logger);
        SembrarTarifasIsr(context, logger);
        SembrarSubsidioEmpleo(context, logger);
        // This is the only commit point. If any earlier step throws, SaveChanges never runs and
        // none of the added rows are written, so the next run finds empty tables and seeds them
        // all again.
        context.SaveChanges();
    }

    /// <summary>
    /// Sembrado idempotente de la tarifa ISR Articulo 96 LISR por anio (mensual).
    /// </summary>
    private static void SembrarTarifasIsr(ApplicationDbContext context, ILogger logger)
    {
        // 2025 mensual
        var tarifas2025 = new[]
        {
            (2025, 0.01m,   746.04m,    0.00m,    1.92m),
            (2025, 746.05m, 6332.05m,   14.32m,    6.40m),
            (2025, 6332.06m,11128.01m,  371.83m,  10.88m),
            (2025, 11128.02m,12935.82m, 893.63m,  16.00m),
            (2025, 12935.83m,15487.71m,1182.88m,  17.92m),
            (2025, 15487.72m,31236.49m,1640.18m,  21.36m),
            (2025, 31236.50m,49233.00m,5004.12m,  23.52m),
            (2025, 49233.01m,93993.90m,9236.89m,  30.00m),
            (2025, 93993.91m,125325.20m,22665.17m,32.00m),
            (2025, 125325.21m,375975.61m,32691.18m,34.00m),
            (2025, 375975.62m,99999999m,117912.32m,35.00m)
        };

        // 2026 mensual
        var tarifas2026 = new[]
        {
            (2026, 0.01m,   844.59m,    0.00m,    1.92m),
            (2026, 844.60m,  7168.51m,  16.22m,    6.40m),
            (2026, 7168.52m, 12598.02m, 420.95m,  10.88m),
            (2026, 12598.03m,14644.64m, 1011.68m, 16.00m),
            (2026, 14644.65m,17533.64m, 1339.14m, 17.92m),
            (2026, 17533.65m,35362.83m, 1856.84m, 21.36m),
            (2026, 35362.84m,55736.68m, 5665.16m, 23.52m),
            (2026, 55736.69m,106410.50m,10457.09m,30.00m),
            (2026, 106410.51m,141880.66m,25659.23m,32.00m),
            (2026, 141880.67m,425641.99m,37009.69m,34.00m),
            (2026, 425642.00m,99999999m,133488.54m,35.00m)
        };

        foreach (var anio in new[] { 2025, 2026 })
        {
            // The check runs per year rather than per table, so a database that already holds one
            // year's brackets still receives the other year's. The query goes to the database, so
            // it only sees rows that were already saved.
            if (context.TarifasIsr.Any(t => t.Anio == anio))
            {
                continue;
            }

            // There are only two arrays, so any year other than 2026 gets the 2025 rows. Adding a
            // year means adding an array, a branch here and the year in the loop above.
            var tarifas = (anio == 2026) ? tarifas2026 : tarifas2025;
            // Each tuple holds the year, lower limit, upper limit, fixed quota and percentage on
            // the excess. Every lower limit is one cent above the previous upper limit, for
            // example 844.59 then 844.60, so the brackets do not overlap.
            foreach (var (a, li, ls, cf, pe) in tarifas.Where(x => x.Item1 == anio))
            {
                context.TarifasIsr.Add(new TarifaIsr
                {
                    TarifaIsrId = Guid.NewGuid(),
                    Anio = a,
                    LimiteInferior = li,
                    LimiteSuperior = ls,
                    CuotaFija = cf,
                    PorcentajeExcedente = pe
                });
            }

            // This is logged once for each year that was actually seeded. Skipped years log
            // nothing.
            logger.LogInformation("TablasValoresSuaSeeder: tarifa ISR {Anio} sembrada", anio);
        }
    }

    /// <summary>
    /// Sembrado idempotente del Subsidio al Empleo vigente.
    /// 2025 = 13.8% UMA mensual; transitorio enero 2026 = 15.59% UMA mensual;
    /// a partir de febrero 2026 = 15.02% UMA mensual.
    /// </summary>
    private static void SembrarSubsidioEmpleo(ApplicationDbContext context, ILogger logger)
    {
        // Unlike the ISR and retirement tables, this check covers the whole table. If even one
        // subsidy row exists, none of these periods are added, including periods that are missing.
        if (context.SubsidiosEmpleo.Any())
        {
            return;
        }

        // Each tuple holds the start, end, monthly amount, percentage of the UMA, monthly income
        // limit and description. Amount and percentage are stored as given and are not derived
        // from each other here. Each period starts the day after the previous one ends, and the
        // last runs to Abierto.
        var filas = new[]
        {
            (new DateTime(2025, 1, 1), new DateTime(2025, 12, 31), 474.65m, 13.80m, 10171.00m, "13.8% de la UMA mensual 2025"),
            (new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), 536.21m, 15.59m, 11492.66m, "Transitorio enero 2026: 15.59% de la UMA mensual 2025"),
            (new DateTime(2026, 2, 1), Abierto, 535.65m, 15.02m, 11492.66m, "15.02% de la UMA mensual 2026")
        };

        foreach (var (inicio, fin, monto, porcentaje, limite, descripcion) in filas)
        {
            context.SubsidiosEmpleo.Add(new SubsidioEmpleoVigente
            {
                SubsidioEmpleoVigenteId = Guid.NewGuid(),
                FechaInicio = inicio,
                FechaFin = fin,
                MontoMensual = monto,
                PorcentajeUma = porcentaje,
                LimiteIngresoMensual = limite,
                Descripcion = descripcion
            });
        }

        logger.LogInformation("TablasValoresSuaSeeder: subsidio al empleo sembrado ({N} vigencias)", filas.Length);
    }

    private static void SembrarUma(ApplicationDbContext context, ILogger logger)
    {
        // This is a whole-table check, so a single existing UMA row blocks all four periods from
        // being added.
        if (context.ValoresUma.Any())
        {
            return;
        }

        // Each period starts the day after the previous one ends, so a lookup for any date from
        // the first start onward matches exactly one row. The last row stays open through Abierto.
        var filas = new (DateTime Inicio, DateTime Fin, decimal Valor)[]
        {
            (new DateTime(2023, 2, 1),  new DateTime(2024, 1, 31), 103.74m),
            (new DateTime(2024, 2, 1),  new DateTime(2025, 1, 31), 108.57m),
            (new DateTime(2025, 2, 1),  new DateTime(2026, 1, 31), 113.14m),
            (new DateTime(2026, 2, 1),  Abierto,                    117.31m)
        };

        foreach (var (inicio, fin, valor) in filas)
        {
            context.ValoresUma.Add(new ValorUma
            {
                ValorUmaId = Guid.NewGuid(),
                FechaInicio = inicio,
                FechaFin = fin,
                Valor = valor
            });
        }

        logger.LogInformation("TablasValoresSuaSeeder: UMA sembrada ({N} filas)", filas.Length);
    }

    private static void SembrarSalariosMinimos(ApplicationDbContext context, ILogger logger)
    {
        if (context.SalariosMinimos.Any())
        {
            return;
        }

        // Each period carries two amounts, one for the general zone and one for the border zone.
        // The periods follow calendar years, and the last is open-ended.
        var filas = new (DateTime Inicio, DateTime Fin, decimal General, decimal Frontera)[]
        {
            (new DateTime(2024, 1, 1),  new DateTime(2024, 12, 31), 248.93m, 374.89m),
            (new DateTime(2025, 1, 1),  new DateTime(2025, 12, 31), 278.80m, 419.88m),
            (new DateTime(2026, 1, 1),  Abierto,                     315.04m, 440.87m)
        };

        foreach (var (inicio, fin, general, frontera) in filas)
        {
            context.SalariosMinimos.Add(new SalarioMinimoVigente
            {
                SalarioMinimoVigenteId = Guid.NewGuid(),
                FechaInicio = inicio,
                FechaFin = fin,
                ZonaGeneral = general,
                ZonaFrontera = frontera
            });
        }

        logger.LogInformation("TablasValoresSuaSeeder: salarios minimos sembrados ({N} filas)", filas.Length);
    }

    private static void SembrarValorInfonavit(ApplicationDbContext context, ILogger logger)
    {
        if (context.ValoresInfonavit.Any())
        {
            return;
        }

        // Every period holds the same value, but each is a separate row so that a lookup by date
        // finds a matching period in each year.
        var filas = new (DateTime Inicio, DateTime Fin, decimal Valor)[]
        {
            (new DateTime(2024, 1, 1), new DateTime(2024, 12, 31), 100.81m),
            (new DateTime(2025, 1, 1), new DateTime(2025, 12, 31), 100.81m),
            (new DateTime(2026, 1, 1), Abierto,                    100.81m)
        };

        foreach (var (inicio, fin, valor) in filas)
        {
            context.ValoresInfonavit.Add(new ValorInfonavit
            {
                ValorInfonavitId = Guid.NewGuid(),
                FechaInicio = inicio,
                FechaFin = fin,
                Valor = valor
            });
        }

        logger.LogInformation("TablasValoresSuaSeeder: Valor INFONAVIT sembrado ({N} filas)", filas.Length);
    }

    /// <summary>
    /// Sembrado idempotente de la tarifa unica de Cesantia en Edad Avanzada
    /// y Vejez para 2026.
    /// Aplicable a todos los patrones independientemente de su siniestralidad.
    /// </summary>
    private static void SembrarCesantiaVejez(ApplicationDbContext context, ILogger logger)
    {
        // Only rows for 2026 are checked, so rows for other years neither block this seeding nor
        // are touched by it.
        if (context.TarifasCesantiaVejez.Any(t => t.Anio == 2026))
        {
            return;
        }

        // Tarifa patronal Cesantia y Vejez 2026: 8 rangos expresados en veces la UMA.
        // La tarifa es UNICA para todos los patrones, independientemente de su siniestralidad.
        var filas = new (decimal Inf, decimal Sup, decimal Pct)[]
        {
            (0.00m, 1.00m, 3.150m),
            (1.01m, 1.50m, 3.676m),
            (1.51m, 2.00m, 4.851m),
            (2.01m, 2.50m, 5.556m),
            (2.51m, 3.00m, 6.026m),
            (3.01m, 3.50m, 6.361m),
            (3.51m, 4.00m, 6.613m),
            (4.01m, 99999.00m, 7.513m)
        };

        foreach (var (inf, sup, pct) in filas)
        {
            // Every row gets the same year that the check above looks for, so a rerun after a
            // successful save finds these rows and skips.
            context.TarifasCesantiaVejez.Add(new TarifaCesantiaVejez
            {
                TarifaCesantiaVejezId = Guid.NewGuid(),
                Anio = 2026,
                LimiteInferiorUma = inf,
                LimiteSuperiorUma = sup,
                PorcentajePatron = pct
            });
        }

        logger.LogInformation("TablasValoresSuaSeeder: tabla Cesantia y Vejez 2026 sembrada ({N} rangos)", filas.Length);
    }
}
