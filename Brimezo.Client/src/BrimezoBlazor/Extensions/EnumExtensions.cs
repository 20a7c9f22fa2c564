/*
 * Turns an enum value into the text of its Description attribute, which the components use as a
 * CSS class suffix (Color.Danger gives "danger"). A value without the attribute gives its name in
 * lower case.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Brimezo.Client.BrimezoBlazor.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Texto del atributo Description del valor.
        /// </summary>
        public static string ToDescriptionString(this System.Enum valor)
        {
            var campo = valor.GetType().GetField(valor.ToString());
            var atributo = campo?.GetCustomAttribute<DescriptionAttribute>(false);
            return atributo?.Description ?? valor.ToString().ToLowerInvariant();
        }
    }
}
