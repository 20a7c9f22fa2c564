/*
 * Recurrence period, weekly to yearly; Semanal is 0 and Anual is 8.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public enum Recurrencia
    {
        Semanal,
        Catorcenal,
        Quincenal,
        Mensual,
        Bimestral,
        Trimestral,
        Cuatrimestral,
        Semestral,
        Anual

    }
}
