/*
 * Parameters, by name, that a modal passes to the component it shows.
 */
using System.Collections.Generic;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Modal
{
    public class ModalParameters
    {
        internal readonly Dictionary<string, object> Parametros = new Dictionary<string, object>();

        public void Add(string nombre, object valor) => Parametros[nombre] = valor;
    }

    /// <summary>
    /// Opciones de presentación del modal.
    /// </summary>
    public class ModalOptions
    {
        /// <summary>
        /// Estilo en línea del cuadro de diálogo.
        /// </summary>
        public string Style { get; set; }
    }
}
