/*
 * Renders the full-height centred frame used around authentication content. It builds an outer
 * row, then an inner column, then two decorative background images, then whatever markup the
 * caller passes in ChildContent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;

namespace Brimezo.Client.Pages.authentication
{
    public class TemplateSesion : ProComponentBase
    {
        /// <summary>
        /// Placed after the two images, inside the inner column.
        /// </summary>
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        /// <summary>
        /// Sequence numbers are constant literals so the diff can match frames between renders.
        /// Image parameters are passed by name as strings, so they must match Imagen's parameter
        /// names exactly.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row min-vh-100 flex-center no-gutters");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-lg-8 col-xxl-5 py-3");

            builder.OpenComponent<Imagen>(4);
            builder.AddComponentParameter(5, "Class", "bg-auth-circle-shape");
            builder.AddComponentParameter(6, "Src", "../../assets/img/illustrations/bg-shape.png");
            builder.AddComponentParameter(7, "Alt", "");
            builder.AddComponentParameter(8, "width", "250");
            builder.CloseComponent();

            builder.OpenComponent<Imagen>(9);
            builder.AddComponentParameter(10, "Class", "bg-auth-circle-shape-2");
            builder.AddComponentParameter(11, "Src", "../../assets/img/illustrations/shape-1.png");
            builder.AddComponentParameter(12, "Alt", "");
            builder.AddComponentParameter(13, "width", "150");
            builder.CloseComponent();

            builder.AddMarkupContent(14, "\n        ");
            builder.AddContent(15, ChildContent);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
