/*
 * Animation easing choices: ease in, ease in-out, ease out, linear.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum Easing
    {
        Easein,
        Easeinout,
        Easeout,
        Linear
    }
}
