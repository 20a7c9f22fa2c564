/*
 * Works out the state of a project, stage, task or delivery from its dates: finished ones are
 * complete (or not completed in time when they ended after their due date), open ones past their
 * due date are not completed, open ones due within three days are about to expire, and the rest are
 * in progress once their start date has come, or just started before it.
 */
namespace Brimezo.Shared.Models.Proyectos;

public static class EstadoCalculator
{
    public const int DiasPorVencer = 3;

    public static EstadoparaProyectos Calcular(DateTime? inicio, DateTime? vencimiento, DateTime? terminado)
    {
        var hoy = DateTime.Today;

        if (terminado.HasValue)
            return vencimiento.HasValue && terminado.Value.Date > vencimiento.Value.Date
                ? EstadoparaProyectos.NoseCompleto
                : EstadoparaProyectos.Completo;

        if (vencimiento.HasValue)
        {
            if (hoy > vencimiento.Value.Date) return EstadoparaProyectos.NoseCompleto;
            if ((vencimiento.Value.Date - hoy).TotalDays <= DiasPorVencer) return EstadoparaProyectos.PorVencer;
        }

        if (inicio.HasValue && hoy >= inicio.Value.Date) return EstadoparaProyectos.EnProceso;
        return EstadoparaProyectos.Iniciado;
    }
}
