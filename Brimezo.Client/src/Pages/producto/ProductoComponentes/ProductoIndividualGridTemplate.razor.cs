/*
 * Renders one product card inside a Bootstrap grid column. The card shows an image linking to Href
 * with a status badge over it, the name linking to Href2, the date, the cost, and an availability
 * line chosen by Activo, followed by any ChildContent. Every value is shown exactly as passed in;
 * only the image source is computed, from IdImg.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;

namespace Brimezo.Client.Pages.producto.ProductoComponentes;

public class ProductoIndividualGridTemplate : Brimezo.Client.BrimezoBlazor.Base.ProComponentBase
{
    /// <summary>
    /// The local image shown when the product has no image id.
    /// </summary>
    private const string ImagenFallbackSrc = "/Img/img_notfound.png";

    [Parameter] public string? Href { get; set; }
    [Parameter] public string? Href2 { get; set; }
    [Parameter] public string? Nombre { get; set; }
    [Parameter] public string? Descripcion { get; set; }
    [Parameter] public string? Costo { get; set; }
    [Parameter] public string? Fecha { get; set; }
    [Parameter] public bool Activo { get; set; }
    /// <summary>
    /// Guid.Empty means the product has no image and the fallback is used.
    /// </summary>
    [Parameter] public Guid IdImg { get; set; }
    [Parameter] public string? Status { get; set; }
    [Parameter] public string? ColorStatus { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// For Guid.Empty the result is the fallback path. Any other id is interpolated in the default
    /// hyphenated format, for example "/api/Imagenes/original/" followed by the id and a trailing
    /// slash.
    /// </summary>
    protected string ImagenSrc =>
        IdImg == Guid.Empty
            ? ImagenFallbackSrc
            : $"/api/Imagenes/original/{IdImg}/";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-4 col-md-6 col-lg-4");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "border rounded h-100 d-flex flex-column justify-content-between pb-3");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "overflow-hidden");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "position-relative rounded-top overflow-hidden");
        builder.OpenElement(8, "a");
        builder.AddAttribute(9, "class", "d-block");
        builder.AddAttribute(10, "href", Href);
        builder.OpenComponent<Imagen>(11);
        builder.AddComponentParameter(12, "Class", "img-fluid rounded-top");
        builder.AddComponentParameter(13, "Src", ImagenSrc);
        builder.AddComponentParameter(14, "Alt", Nombre);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(15, "span");
        // ColorStatus is inserted as-is into the class list and is expected to be a CSS class
        // name. When it is null, only an extra space remains.
        builder.AddAttribute(16, "class", $"badge badge-pill {ColorStatus} position-absolute r-0 t-0 mt-2 mr-2 z-index-2");
        builder.AddContent(17, Status);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(18, "\n            ");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "p-3");
        builder.OpenElement(21, "h5");
        builder.AddAttribute(22, "class", "fs-0");
        builder.OpenElement(23, "a");
        builder.AddAttribute(24, "class", "text-dark");
        builder.AddAttribute(25, "href", Href2);
        builder.AddContent(26, Nombre);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n                ");
        builder.OpenElement(28, "p");
        builder.AddAttribute(29, "class", "fs--1 mb-3");
        builder.OpenElement(30, "a");
        builder.AddAttribute(31, "class", "text-500");
        builder.AddAttribute(32, "href", "#!");
        builder.AddContent(33, Fecha);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n                ");
        builder.OpenElement(35, "h5");
        builder.AddAttribute(36, "class", "fs-md-2 text-warning mb-0 d-flex align-items-center mb-3");
        builder.AddContent(37, Costo);
        builder.CloseElement();
        // The two availability blocks are static markup with their own sequence numbers, so
        // toggling Activo swaps one block for the other rather than patching text.
        if (Activo)
        {
            builder.AddMarkupContent(38, "<p class=\"fs--1 mb-1\">\n                        Activo: <strong class=\"text-success\">Disponible</strong></p>");
        }
        else
        {
            builder.AddMarkupContent(39, "<p class=\"fs--1 mb-1\">\n                        Baja: <strong class=\"text-danger\">No Disponible</strong></p>");
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(40, "\n        ");
        // Renders after the text column closes but inside the bordered card, so it appears below
        // the availability line. A null value renders nothing.
        builder.AddContent(41, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}
