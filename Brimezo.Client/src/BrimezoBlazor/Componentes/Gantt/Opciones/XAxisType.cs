/*
 * X-axis value kinds: category labels, dates and times, or numbers.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Gantt.Opciones
{
    public enum XAxisType
    {
        Category,
        Datetime,
        Numeric
    }
}
