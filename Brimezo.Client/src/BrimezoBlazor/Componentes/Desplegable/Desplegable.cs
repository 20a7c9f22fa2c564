/*
 * A drop-down menu: a toggle button showing InitialTip, and under it the menu (ChildContent) that
 * opens and closes on each click of the button and closes when an entry is clicked. The menu
 * passes itself down, so a DesplegableItem inside it can report its Item through OnSelected.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Desplegable
{
    /// <summary>
    /// Menú desplegable.
    /// </summary>
    public class Desplegable<TItem> : ProComponentBase
    {
        private bool abierto;

        /// <summary>
        /// Clases del contenedor del menú.
        /// </summary>
        [Parameter] public string ClassDropdown { get; set; }
        /// <summary>
        /// Clases de la lista de opciones.
        /// </summary>
        [Parameter] public string ClassDropdownMenu { get; set; }
        /// <summary>
        /// Contenido del botón que abre el menú.
        /// </summary>
        [Parameter] public RenderFragment InitialTip { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        /// <summary>
        /// Se invoca con el elemento de la opción elegida.
        /// </summary>
        [Parameter] public EventCallback<TItem> OnSelected { get; set; }

        internal async Task Seleccionar(TItem item)
        {
            abierto = false;
            await OnSelected.InvokeAsync(item);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", new CssBuilder(ClassDropdown).AddClass("show", abierto).Build());
            builder.OpenElement(2, "button");
            builder.AddMultipleAttributes(3, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", Class);
            builder.AddAttribute(6, "style", Style);
            builder.AddAttribute(7, "aria-haspopup", "true");
            builder.AddAttribute(8, "aria-expanded", abierto ? "true" : "false");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => abierto = !abierto));
            builder.AddContent(10, InitialTip);
            builder.CloseElement();
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", new CssBuilder(ClassDropdownMenu).AddClass("show", abierto).Build());
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => abierto = false));
            builder.OpenComponent<CascadingValue<Desplegable<TItem>>>(14);
            builder.AddComponentParameter(15, "Value", this);
            builder.AddComponentParameter(16, "IsFixed", true);
            builder.AddComponentParameter(17, "ChildContent", ChildContent);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
