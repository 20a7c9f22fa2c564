/*
 * Shows a list in one of three states: the loading spinner while Listado is still null, a "no
 * records" line when it is empty, and otherwise the page's own content (HayRegistrosCompleto, or
 * HayRegistros when that one is not given).
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;

namespace Brimezo.Client.Shared
{
    /// <summary>
    /// Listado con los estados cargando, sin registros y con registros.
    /// </summary>
    public class ListadoGenerico<T> : ComponentBase
    {
        [Parameter] public List<T> Listado { get; set; }
        /// <summary>
        /// Contenido cuando hay registros.
        /// </summary>
        [Parameter] public RenderFragment HayRegistrosCompleto { get; set; }
        [Parameter] public RenderFragment HayRegistros { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Listado == null)
            {
                builder.OpenComponent<BarraProgresivaCircular>(0);
                builder.AddComponentParameter(1, "IsLoading", true);
                builder.CloseComponent();
            }
            else if (Listado.Count == 0)
            {
                builder.OpenElement(2, "p");
                builder.AddAttribute(3, "class", "text-center text-500 p-3 mb-0");
                builder.AddContent(4, "No hay registros para mostrar");
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(5, HayRegistrosCompleto ?? HayRegistros);
            }
        }
    }
}
