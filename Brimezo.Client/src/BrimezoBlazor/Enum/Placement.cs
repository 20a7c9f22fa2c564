/*
 * Four placement sides, each with its lowercase name as Description, with End at 0.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores relacionados al posicionamiento
    /// </summary>


    public enum Placement
    {
        [Description("end")]
        End,

        [Description("start")]
        Start,

        [Description("top")]
        Top,

        [Description("bottom")]
        Bottom
    }
}
