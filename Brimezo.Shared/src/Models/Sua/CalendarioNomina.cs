/*
 * Pay-period calendar for the missing-payroll audit: the length of a period from its SAT
 * periodicity key (weekly 02 and biweekly 03 only) and the consecutive periods of that length that
 * an anchor date fixes, forward and backward, which touch a date window.
 */
namespace Brimezo.Shared.Models.Sua;

public static class CalendarioNomina
{
    /// <summary>Días del periodo para la clave c_PeriodicidadPago; 0 si no se maneja.</summary>
    public static int DiasDeClaveSat(string clave) => clave?.Trim() switch
    {
        "02" => (int)PeriodicidadNomina.Semanal,
        "03" => (int)PeriodicidadNomina.Catorcenal,
        _ => 0
    };

    /// <summary>
    /// Periodos de <paramref name="dias"/> días alineados con <paramref name="ancla"/> (un periodo
    /// empieza en el ancla) que tocan la ventana, del más antiguo al más reciente. Cada periodo va
    /// completo, sin recortar a la ventana.
    /// </summary>
    public static List<(DateTime Inicio, DateTime Fin)> GenerarPeriodos(DateTime ancla, int dias, DateTime ventanaInicio, DateTime ventanaFin)
    {
        var periodos = new List<(DateTime Inicio, DateTime Fin)>();
        if (dias <= 0 || ventanaFin.Date < ventanaInicio.Date) return periodos;

        ancla = ancla.Date;
        // Número del periodo (negativo antes del ancla) que contiene el inicio de la ventana.
        int k = (int)Math.Floor((ventanaInicio.Date - ancla).Days / (double)dias);

        for (var inicio = ancla.AddDays((long)k * dias); inicio <= ventanaFin.Date; inicio = inicio.AddDays(dias))
            periodos.Add((inicio, inicio.AddDays(dias - 1)));

        return periodos;
    }
}
