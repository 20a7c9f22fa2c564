/*
 * Text anchor choices for chart labels: end, middle or start.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum TextAnchor
    {
        End,
        Middle,
        Start
    }
}
