/*
 * Color names for components. Each Description is the lowercase form of its member's name, so
 * Danger carries "danger". Values follow declaration order, from Default at 0 to Surface at 11.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores de styling para los componentes
    /// </summary>
    public enum Color
    {
        [Description("default")]
        Default,

        [Description("primary")]
        Primary,

        [Description("secondary")]
        Secondary,

        [Description("tertiary")]
        Tertiary,

        [Description("info")]
        Info,

        [Description("success")]
        Success,

        [Description("warning")]
        Warning,

        [Description("danger")]
        Danger,

        [Description("dark")]
        Dark,

        [Description("transparent")]
        Transparent,

        [Description("inherit")]
        Inherit,

        [Description("surface")]
        Surface
    }
}
