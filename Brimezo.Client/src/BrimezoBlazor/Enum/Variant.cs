/*
 * Button look: plain text, filled or outlined; each Description is the CSS class suffix.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores de styling, relacionados a los botones
    /// </summary>
    public enum Variant
    {
        [Description("text")]
        Text,

        [Description("filled")]
        Filled,

        [Description("outlined")]
        Outlined
    }
}
