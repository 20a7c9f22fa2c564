/*
 * Input kinds whose Description holds the HTML input type text. Telephone is the only member whose
 * text differs from its name: it carries "tel".
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Valores relacionados a tipos de input
    /// </summary>
    public enum InputType
    {
        [Description("text")]
        Text,

        [Description("password")]
        Password,

        [Description("email")]
        Email,

        [Description("hidden")]
        Hidden,

        [Description("number")]
        Number,

        [Description("search")]
        Search,

        [Description("tel")]
        Telephone
    }
}
