/*
 * Models the order fulfilment state machine and computes promised delivery dates. A fixed table
 * maps each EstadoCumplimientoOrden to the states it may move to. PuedeTransicionar looks up that
 * table, and ValidarTransicion turns a refusal into an exception, so code that changes
 * EstadoCumplimiento should call ValidarTransicion first. CalcularFechaPrometida does not use the
 * table; it counts forward over weekdays only.
 */
namespace Brimezo.Shared.Models.Ordenes;

public static class FlujoOrden
{
    /// <summary>
    /// States with no entry here, such as Entregada, Cancelada and NoRequiereEnvio, are terminal:
    /// TryGetValue fails, so the only move they allow is to themselves. Incidencia can return to
    /// any in-progress state but not directly to Entregada or Cancelada.
    /// </summary>
    private static readonly IReadOnlyDictionary<EstadoCumplimientoOrden, HashSet<EstadoCumplimientoOrden>> Transiciones = new Dictionary<EstadoCumplimientoOrden, HashSet<EstadoCumplimientoOrden>>
    {
        [EstadoCumplimientoOrden.NoIniciada] = [
            EstadoCumplimientoOrden.PendienteReserva, EstadoCumplimientoOrden.Reservada,
            EstadoCumplimientoOrden.Surtida, EstadoCumplimientoOrden.NoRequiereEnvio,
            EstadoCumplimientoOrden.Cancelada
        ],
        [EstadoCumplimientoOrden.PendienteReserva] = [EstadoCumplimientoOrden.Reservada, EstadoCumplimientoOrden.Cancelada],
        [EstadoCumplimientoOrden.Reservada] = [EstadoCumplimientoOrden.PendienteReserva, EstadoCumplimientoOrden.EnSurtido, EstadoCumplimientoOrden.Cancelada],
        [EstadoCumplimientoOrden.EnSurtido] = [EstadoCumplimientoOrden.Surtida, EstadoCumplimientoOrden.Incidencia],
        [EstadoCumplimientoOrden.Surtida] = [EstadoCumplimientoOrden.Empacada, EstadoCumplimientoOrden.Incidencia],
        [EstadoCumplimientoOrden.Empacada] = [EstadoCumplimientoOrden.ParcialmenteEnviada, EstadoCumplimientoOrden.Enviada, EstadoCumplimientoOrden.Incidencia],
        [EstadoCumplimientoOrden.ParcialmenteEnviada] = [EstadoCumplimientoOrden.Enviada, EstadoCumplimientoOrden.Entregada, EstadoCumplimientoOrden.Incidencia],
        [EstadoCumplimientoOrden.Enviada] = [EstadoCumplimientoOrden.Entregada, EstadoCumplimientoOrden.Incidencia],
        [EstadoCumplimientoOrden.Incidencia] = [
            EstadoCumplimientoOrden.PendienteReserva, EstadoCumplimientoOrden.Reservada,
            EstadoCumplimientoOrden.EnSurtido, EstadoCumplimientoOrden.Surtida,
            EstadoCumplimientoOrden.Empacada, EstadoCumplimientoOrden.ParcialmenteEnviada,
            EstadoCumplimientoOrden.Enviada
        ]
    };

    public static bool PuedeTransicionar(EstadoCumplimientoOrden actual, EstadoCumplimientoOrden siguiente)
    {
        // Staying in the same state is always allowed, so saving an unchanged order never throws.
        // Example: Enviada to Entregada is true; Entregada to Enviada is false.
        return actual == siguiente || (Transiciones.TryGetValue(actual, out var permitidos) && permitidos.Contains(siguiente));
    }

    public static void ValidarTransicion(EstadoCumplimientoOrden actual, EstadoCumplimientoOrden siguiente)
    {
        if (!PuedeTransicionar(actual, siguiente))
            throw new InvalidOperationException($"No se puede cambiar el estado operativo de {actual} a {siguiente}.");
    }

    public static DateTime CalcularFechaPrometida(DateTime fechaBase, int diasHabiles)
    {
        // The time of day is dropped and only Saturday and Sunday are skipped. Zero or negative
        // days return the base date itself, even when it falls on a weekend. Example: a Friday
        // base with 2 days passes Saturday and Sunday uncounted, then counts Monday (1) and
        // Tuesday (2), giving Tuesday.
        var resultado = fechaBase.Date;
        var pendientes = Math.Max(0, diasHabiles);
        while (pendientes > 0)
        {
            resultado = resultado.AddDays(1);
            if (resultado.DayOfWeek is not DayOfWeek.Saturday and not DayOfWeek.Sunday)
                pendientes--;
        }

        return resultado;
    }
}
