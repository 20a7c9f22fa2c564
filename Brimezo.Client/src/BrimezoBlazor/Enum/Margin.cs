/*
 * Spacing densities for editable controls, each with a lowercase Description.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores de padding de controles editables
    /// </summary>
    public enum Margin
    {
        [Description("none")]
        None,

        [Description("dense")]
        Dense,

        [Description("normal")]
        Normal
    }
}
