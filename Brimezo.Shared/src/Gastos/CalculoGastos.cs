/*
 * Decides whether a recurring service is charged in a given month, and spreads amounts over months
 * or into another currency. Every month-based method calls ValidarMes first, so a bad year or
 * month throws before any date is built. Devengo and ConvertirDistribucion both round running
 * totals and return the differences, so the pieces add up exactly to the rounded whole.
 */
using System;
using System.Collections.Generic;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Shared.Gastos;

public static class CalculoGastos
{
    public static void ValidarMes(int anio, int mes)
    {
        // Years 2000 through 2100 and months 1 through 12 pass; both ends are inclusive.
        if (anio < 2000 || anio > 2100 || mes < 1 || mes > 12)
            throw new InvalidOperationException("Selecciona un mes válido entre 2000 y 2100.");
    }

    public static bool Corresponde(ServicioRecurrente s, int anio, int mes)
    {
        ValidarMes(anio, mes);
        var inicio = new DateTime(anio, mes, 1);
        var fin = inicio.AddMonths(1).AddDays(-1);
        // Charged only if active, if the validity dates (time dropped, a missing bound meaning
        // open) overlap the month's first to last day, and if the frequency fits: every month for
        // Mensual, only when MesCobro equals the month for Anual, never for any other value.
        return s.Activo &&
            (s.VigenciaDesde is null || s.VigenciaDesde.Value.Date <= fin) &&
            (s.VigenciaHasta is null || s.VigenciaHasta.Value.Date >= inicio) &&
            s.Frecuencia switch
            {
                FrecuenciaServicio.Mensual => true,
                FrecuenciaServicio.Anual => (s.MesCobro == mes),
                _ => false
            };
    }

    public static decimal Redondear(decimal valor) => Math.Round(valor, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Costo de un período que comparte un mes con otro (servicio de pago
    /// adelantado a un mes distinto al de consumo, p.ej. cobertura mar-jun del
    /// pago de febrero): reparte en días el TOTAL del rango de servicio entre
    /// los días que el rango pasa dentro de <paramref name="anio"/>/<paramref name="mes"/>.
    /// </summary>
    public static decimal Devengo(decimal total, DateTime desde, DateTime hasta, int anio, int mes)
    {
        ValidarMes(anio, mes);
        desde = desde.Date;
        hasta = hasta.Date;
        if (hasta < desde) throw new InvalidOperationException("El período de servicio no es válido.");
        var inicioMes = new DateTime(anio, mes, 1);
        var finMes = inicioMes.AddMonths(1).AddDays(-1);
        // Both ends count, so a same-day range has 1 day. Example: total 1200 over 122 days, month
        // starting 31 days after desde and ending at day 61: 1200·61/122 = 600.00 minus
        // 1200·31/122 rounded to 304.92 gives 295.08. A month outside the range clamps both counts
        // alike and gives 0.
        var dias = (decimal)(hasta - desde).Days + 1m;
        var acumuladoInicio = Math.Clamp((inicioMes - desde).Days, 0, (int)dias);
        var acumuladoFin = Math.Clamp((finMes - desde).Days + 1, 0, (int)dias);
        return Redondear(total * acumuladoFin / dias) - Redondear(total * acumuladoInicio / dias);
    }

    /// <summary>
    /// Distribución en pesos de una línea capitalizada: conserva el total
    /// convertido redondeando en acumulado.
    /// </summary>
    public static List<decimal> ConvertirDistribucion(IEnumerable<decimal> importes, decimal tipoCambio)
    {
        decimal acumulado = 0, redondeado = 0;
        var resultado = new List<decimal>();
        foreach (var importe in importes)
        {
            acumulado += importe;
            var nuevo = Redondear(acumulado * tipoCambio);
            resultado.Add(nuevo - redondeado);
            redondeado = nuevo;
        }
        return resultado;
    }
}
