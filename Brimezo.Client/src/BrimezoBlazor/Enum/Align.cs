/*
 * Alignment values for separators; each Description holds the matching lowercase keyword, such as
 * "justify" for Justify.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores de styling, relacionados a separadores
    /// </summary>
    public enum Align
    {
        [Description("inherit")]
        Inherit,

        [Description("left")]
        Left,

        [Description("center")]
        Center,

        [Description("right")]
        Right,

        [Description("justify")]
        Justify,
    }
}
