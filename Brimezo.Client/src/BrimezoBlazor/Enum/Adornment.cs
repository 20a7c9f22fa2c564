/*
 * Adornment positions for text inputs; each Description holds the lowercase text for that value.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores de styling en controles de texto editables
    /// </summary>
    public enum Adornment
    {
        [Description("none")]
        None,

        [Description("start")]
        Start,

        [Description("end")]
        End,
    }
}
