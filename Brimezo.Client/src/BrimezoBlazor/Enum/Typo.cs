/*
 * Text styles for Texto. Each member names the HTML element it renders (h1 to h6, p for the body
 * styles, strong, small) and its Description is the CSS class suffix.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    /// <summary>
    /// Tipografía de los textos
    /// </summary>
    public enum Typo
    {
        [Description("h1")]
        h1,
        [Description("h2")]
        h2,
        [Description("h3")]
        h3,
        [Description("h4")]
        h4,
        [Description("h5")]
        h5,
        [Description("h6")]
        h6,
        [Description("subtitle1")]
        subtitle1,
        [Description("subtitle2")]
        subtitle2,
        [Description("body1")]
        body1,
        [Description("body2")]
        body2,
        [Description("normal")]
        normal,
        [Description("strong")]
        strong,
        [Description("small")]
        small,
        [Description("overline")]
        overline
    }
}
