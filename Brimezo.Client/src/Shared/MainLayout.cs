/*
 * The layout of the app's pages: the side menu, and beside it the top bar (MenuUp), the update
 * banner, the page itself and the footer. The dialog host for IModalService sits at the end, so a
 * modal shows over any page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Layout;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.Shared.Navegacion;
using Brimezo.Client.Shared.templatesistema;

namespace Brimezo.Client.Shared
{
    public class MainLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Layout>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<MenuLateral>(2);
                contenido.CloseComponent();
                contenido.OpenElement(3, "div");
                contenido.AddAttribute(4, "class", "content");
                contenido.OpenComponent<MenuUp>(5);
                contenido.CloseComponent();
                contenido.OpenComponent<PwaUpdate>(6);
                contenido.CloseComponent();
                contenido.AddContent(7, Body);
                contenido.OpenComponent<Footer>(8);
                contenido.CloseComponent();
                contenido.CloseElement();
            }));
            builder.CloseComponent();
            builder.OpenComponent<ModalContenedor>(9);
            builder.CloseComponent();
        }
    }
}
