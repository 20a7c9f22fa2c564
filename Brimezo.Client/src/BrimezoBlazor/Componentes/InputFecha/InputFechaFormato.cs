/*
 * The text form of InputFecha's value for the browser's date input: year-month-day, or empty
 * when there is no date.
 */
using System;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Input
{
    public partial class InputFecha<TValue>
    {
        private string FormatValueAsString(TValue valor) => valor switch
        {
            DateTime fecha => fecha.ToString(DateFormat, provider),
            DateTimeOffset fecha => fecha.ToString(DateFormat, provider),
            _ => string.Empty
        };
    }
}
