/*
 * Five severity levels, from Normal at 0 to Error at 4, each with a lowercase Description.
 */
using System.ComponentModel;

namespace Brimezo.Client.BrimezoBlazor.Enum
{
    public enum Severity
    {
        [Description("normal")]
        Normal,

        [Description("info")]
        Info,

        [Description("success")]
        Success,

        [Description("warning")]
        Warning,

        [Description("error")]
        Error
    }
}
