/*
 * Container widths with short size codes as their Description, so Large carries "lg"; False
 * carries "false".
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores de contenedores divs
    /// </summary>
    public enum MaxWidth
    {
        [Description("lg")]
        Large,

        [Description("md")]
        Medium,

        [Description("sm")]
        Small,

        [Description("xl")]
        ExtraLarge,

        [Description("xs")]
        ExtraSmall,

        [Description("false")]
        False
    }
}
