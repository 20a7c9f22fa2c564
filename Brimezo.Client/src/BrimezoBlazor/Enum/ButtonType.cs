/*
 * Button kinds whose Description texts are the HTML button type values: button, submit, reset.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores relacionados a los botones
    /// </summary>
    public enum ButtonType
    {
        [Description("button")]
        Button,

        [Description("submit")]
        Submit,

        [Description("reset")]
        Reset
    }
}
