/*
 * Component sizes; each Description is the lowercase name used in the size CSS classes.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Tamaño de los componentes
    /// </summary>
    public enum Size
    {
        [Description("small")]
        Small,

        [Description("medium")]
        Medium,

        [Description("large")]
        Large
    }
}
