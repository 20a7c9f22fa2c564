/*
 * Circle or square shape choice for chart options.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum ShapeEnum
    {
        Circle,
        Square
    }
}
