/*
 * Task repetition; Ninguna is 0, so an unset task has no recurrence.
 */
namespace Brimezo.Shared.Models.Pendientes;

public enum RecurrenciaPendiente
{
    Ninguna,
    Semanal,
    Mensual
}
