/*
 * Edge placement values for buttons; the no-edge case is False, whose Description is "false".
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores de styling, relacionados a los botones
    /// </summary>
    public enum Edge
    {
        [Description("false")]
        False,

        [Description("start")]
        Start,

        [Description("end")]
        End,
    }
}
