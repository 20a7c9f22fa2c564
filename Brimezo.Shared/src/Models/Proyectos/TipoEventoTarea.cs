/*
 * Kind of task history event: creation, assignment, status change, progress, or comment.
 */
namespace Brimezo.Shared.Models.Proyectos;

public enum TipoEventoTarea
{
    Creacion,
    Asignacion,
    Reasignacion,
    CambioEstado,
    Progreso,
    Comentario
}
