/*
 * Builds a CSS class string step by step: it starts from a base class, and each AddClass appends
 * one more class, either always or only when its condition holds. Null or empty classes add
 * nothing, so a caller's Class parameter can be appended unchecked. Build returns the joined
 * classes with single spaces.
 */
using System;

namespace Brimezo.Client.BrimezoBlazor.Utilities
{
    /// <summary>
    /// Arma la cadena de clases CSS de un componente.
    /// </summary>
    public struct CssBuilder
    {
        private string clases;

        /// <summary>
        /// Inicia el constructor con la clase base del componente.
        /// </summary>
        public CssBuilder(string valor) => clases = valor;

        /// <summary>
        /// Agrega la clase; una clase nula o vacía no agrega nada.
        /// </summary>
        public CssBuilder AddClass(string valor)
        {
            if (!string.IsNullOrWhiteSpace(valor))
                clases = string.IsNullOrWhiteSpace(clases) ? valor.Trim() : clases + " " + valor.Trim();
            return this;
        }

        /// <summary>
        /// Agrega la clase solo cuando la condición es verdadera.
        /// </summary>
        public CssBuilder AddClass(string valor, bool cuando) => cuando ? AddClass(valor) : this;

        /// <summary>
        /// Agrega la clase solo cuando la función devuelve verdadero; se evalúa al agregar.
        /// </summary>
        public CssBuilder AddClass(string valor, Func<bool> cuando) => AddClass(valor, cuando != null && cuando());

        /// <summary>
        /// Devuelve la cadena de clases.
        /// </summary>
        public string Build() => clases?.Trim() ?? string.Empty;

        public override string ToString() => Build();
    }
}
