/*
 * Draws one project card for a grid: a linked image, a linked name, the date and a status line,
 * followed by any content the caller supplies. All values arrive as parameters and are written as
 * given, so the caller formats the date and chooses the status CSS class. The component holds no
 * state of its own and makes no calls.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.Shared;

namespace Brimezo.Client.Pages.proyecto.proyectocomponentes
{
    public class ProyectoIndividualGridTemplate : ProComponentBase
    {
        [Parameter] public string Href { get; set; }
        [Parameter] public string Href2 { get; set; }
        [Parameter] public string Nombre { get; set; }
        [Parameter] public string Descripcion { get; set; }
        [Parameter] public string Fecha { get; set; }
        [Parameter] public string Estado { get; set; }
        [Parameter] public string ColorEstado { get; set; }
        [Parameter] public Guid IdImg { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // The column classes place three cards per row on large screens, two on medium screens
            // and one on smaller screens.
            builder.AddAttribute(1, "class", "mb-4 col-md-6 col-lg-4");
            builder.OpenElement(2, "div");
            // The full-height flex column with space between pushes ChildContent, the last child
            // of this box, to the bottom, so extra content lines up across cards with uneven text.
            builder.AddAttribute(3, "class", "border rounded h-100 d-flex flex-column justify-content-between pb-3");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "overflow-hidden");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "position-relative rounded-top overflow-hidden");
            builder.OpenElement(8, "a");
            builder.AddAttribute(9, "class", "d-block");
            builder.AddAttribute(10, "href", Href);
            builder.OpenElement(11, "img");
            builder.AddAttribute(12, "class", "img-fluid rounded-top");
            // The image URL is built from IdImg's default string form, e.g.
            // /api/Imagenes/original/ followed by the hyphenated 36-character id and a trailing
            // slash.
            builder.AddAttribute(13, "src", $"/api/Imagenes/original/{IdImg}/");
            builder.AddAttribute(14, "alt");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n            ");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "p-3");
            builder.OpenElement(18, "h5");
            builder.AddAttribute(19, "class", "fs-0");
            builder.OpenElement(20, "a");
            builder.AddAttribute(21, "class", "text-dark");
            builder.AddAttribute(22, "href", Href2);
            builder.AddContent(23, Nombre);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n                ");
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "fs--1 mb-3");
            builder.OpenElement(27, "a");
            builder.AddAttribute(28, "class", "text-500");
            // The date link points at "#!", which only changes the page fragment and stays on the
            // page.
            builder.AddAttribute(29, "href", "#!");
            builder.AddContent(30, Fecha);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n                ");
            builder.OpenElement(32, "p");
            builder.AddAttribute(33, "class", "fs--1 mb-1");
            builder.AddMarkupContent(34, "\n                    Estado: ");
            builder.OpenElement(35, "strong");
            // ColorEstado is the whole class list of the status text, so the caller passes CSS
            // class names, not a color value.
            builder.AddAttribute(36, "class", ColorEstado);
            builder.AddContent(37, Estado);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Closes the overflow-hidden wrapper, so the ChildContent below sits outside it and is
            // not clipped.
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n        ");
            // Rendered after the text block inside the bordered box; a null fragment adds nothing.
            builder.AddContent(39, ChildContent);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
