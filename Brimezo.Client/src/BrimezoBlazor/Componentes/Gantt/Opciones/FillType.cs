/*
 * Chart fill kinds: solid color, gradient, pattern or image.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum FillType
    {
        Solid,
        Gradient,
        Pattern,
        Image
    }
}
