/*
 * The layout of the sign-in pages (login, logout, password recovery, confirmations): the page on
 * a plain background, without the app's menus.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Shared.templateautenticacion
{
    public class AuthLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "main");
            builder.AddAttribute(1, "class", "main");
            builder.AddAttribute(2, "id", "top");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container");
            builder.AddAttribute(5, "data-layout", "container");
            builder.AddContent(6, Body);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
