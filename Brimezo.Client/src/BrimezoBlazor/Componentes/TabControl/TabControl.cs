/*
 * Tabs: a row of tab headers over the content of the active TabPage. The TabPages inside
 * ChildContent register themselves with this control; the first one starts active and a click on
 * a header makes its page active. TabTextTemplate draws each header from its TabPage; without it
 * the header shows the page's Text.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.TabControl
{
    /// <summary>
    /// Contenedor de pestañas.
    /// </summary>
    public class TabControl : ProComponentBase
    {
        private readonly List<TabPage> paginas = new List<TabPage>();

        [Parameter] public RenderFragment ChildContent { get; set; }
        /// <summary>
        /// Contenido del encabezado de cada pestaña.
        /// </summary>
        [Parameter] public RenderFragment<TabPage> TabTextTemplate { get; set; }

        /// <summary>
        /// Pestaña que se muestra.
        /// </summary>
        public TabPage ActivePage { get; private set; }

        internal void AgregarPagina(TabPage pagina)
        {
            paginas.Add(pagina);
            if (ActivePage == null)
                ActivePage = pagina;
            StateHasChanged();
        }

        internal void QuitarPagina(TabPage pagina)
        {
            paginas.Remove(pagina);
            if (ActivePage == pagina)
                ActivePage = paginas.Count > 0 ? paginas[0] : null;
            StateHasChanged();
        }

        private void Activar(TabPage pagina) => ActivePage = pagina;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Class);
            builder.AddAttribute(3, "style", Style);
            builder.OpenElement(4, "ul");
            builder.AddAttribute(5, "class", "nav nav-tabs");
            foreach (var pagina in paginas)
            {
                builder.OpenElement(6, "li");
                builder.SetKey(pagina);
                builder.AddAttribute(7, "class", "nav-item");
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "type", "button");
                builder.AddAttribute(10, "class", new CssBuilder("nav-link btn btn-link").AddClass("active", pagina == ActivePage).Build());
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Activar(pagina)));
                if (TabTextTemplate != null)
                    builder.AddContent(12, TabTextTemplate, pagina);
                else
                    builder.AddContent(13, pagina.Text);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenComponent<CascadingValue<TabControl>>(14);
            builder.AddComponentParameter(15, "Value", this);
            builder.AddComponentParameter(16, "IsFixed", true);
            builder.AddComponentParameter(17, "ChildContent", ChildContent);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
