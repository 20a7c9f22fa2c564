/*
 * Divider layouts whose Descriptions are lowercase; FullWidth carries "fullwidth" as one word.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores de styling, relacionados a los divisores
    /// </summary>
    public enum DividerType
    {
        [Description("fullwidth")]
        FullWidth,

        [Description("inset")]
        Inset,

        [Description("middle")]
        Middle
    }
}
