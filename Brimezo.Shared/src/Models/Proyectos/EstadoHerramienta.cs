/*
 * Tool status: available, in use, maintenance, or retired.
 */
namespace Brimezo.Shared.Models.Proyectos;

public enum EstadoHerramienta
{
    Disponible,
    EnUso,
    Mantenimiento,
    Baja
}
