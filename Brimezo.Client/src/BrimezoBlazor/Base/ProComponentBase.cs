/*
 * Base of the library's components: the caller's CSS class and inline style, plus every attribute
 * the component does not declare, kept in UserAttributes so the component can spread them onto
 * its outer element.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.BrimezoBlazor.Base
{
    /// <summary>
    /// Componente base con Class, Style y los atributos adicionales del usuario.
    /// </summary>
    public abstract class ProComponentBase : ComponentBase
    {
        /// <summary>
        /// Clases CSS del usuario, se agregan después de las clases del componente.
        /// </summary>
        [Parameter] public string Class { get; set; }

        /// <summary>
        /// Estilo en línea del usuario.
        /// </summary>
        [Parameter] public string Style { get; set; }

        /// <summary>
        /// Atributos que el componente no declara (id, title, width, data-*...).
        /// </summary>
        [Parameter(CaptureUnmatchedValues = true)]
        public Dictionary<string, object> UserAttributes { get; set; } = new Dictionary<string, object>();
    }
}
