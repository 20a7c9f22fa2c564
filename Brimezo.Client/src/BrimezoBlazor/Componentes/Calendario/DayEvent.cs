/*
 * One day cell of the Calendario month grid: its date text, weekday name and the note shown in
 * the cell.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Calendario
{
    public class DayEvent
    {
        public string DateValue { get; set; }
        public string DayName { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// Una fila (semana) del calendario.
    /// </summary>
    public class WeekClass
    {
        public List<DayEvent> Dates { get; set; } = new List<DayEvent>();
    }
}
