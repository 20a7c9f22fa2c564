/*
 * One page of a TabControl: it registers itself with the control around it and shows its
 * ChildContent only while it is the active page. Text names the page in the tab header.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.BrimezoBlazor.Componentes.TabControl
{
    /// <summary>
    /// Pestaña de un <see cref="TabControl"/>.
    /// </summary>
    public class TabPage : ComponentBase, IDisposable
    {
        [CascadingParameter] private TabControl Parent { get; set; }

        /// <summary>
        /// Título de la pestaña.
        /// </summary>
        [Parameter] public string Text { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void OnInitialized()
        {
            Parent?.AgregarPagina(this);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Parent?.ActivePage != this)
                return;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tab-pane active");
            builder.AddContent(2, ChildContent);
            builder.CloseElement();
        }

        public void Dispose() => Parent?.QuitarPagina(this);
    }
}
