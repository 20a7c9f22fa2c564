/*
 * Pending task status: Pendiente (0), EnCurso, then Hecha.
 */
namespace Brimezo.Shared.Models.Pendientes;

public enum EstadoPendiente
{
    Pendiente,
    EnCurso,
    Hecha
}
