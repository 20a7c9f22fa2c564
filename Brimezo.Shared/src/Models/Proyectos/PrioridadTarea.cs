/*
 * Task priority. The explicit values make Normal (0) the default and sort Baja below it.
 */
namespace Brimezo.Shared.Models.Proyectos;

public enum PrioridadTarea
{
    Baja=-1,
    Normal= 0,
    Alta = 1,
    Urgente=2
}
