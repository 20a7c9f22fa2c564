/*
 * Renders one product as a suggestion row, with the name and any codes on the left and the pre-tax
 * price on the right. Producto is required and read directly, so the caller must pass a non-null
 * product.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Client.BrimezoBlazor.Componentes.AutoCompletar;

public class ProductoResultadoBusqueda : ComponentBase
{
    [Parameter, EditorRequired]public Producto Producto { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "product-search-suggestion");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "product-search-suggestion__details");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "product-search-suggestion__name");
        builder.AddContent(6, Producto.Nombre);
        builder.CloseElement();
        // The code line is left out entirely when the product has neither a SKU nor a barcode, so
        // no empty meta div is drawn.
        if (!string.IsNullOrWhiteSpace(Producto.CodigoSKU) || !string.IsNullOrWhiteSpace(Producto.CodigoBarras))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "product-search-suggestion__meta");
            if (!string.IsNullOrWhiteSpace(Producto.CodigoSKU))
            {
                builder.OpenElement(9, "span");
                builder.AddContent(10, "SKU: ");
                builder.AddContent(11, Producto.CodigoSKU);
                builder.CloseElement();
            }
            // A barcode equal to the SKU is skipped, so a product whose SKU and barcode are both
            // "A1" shows only "SKU: A1".
            if (!string.IsNullOrWhiteSpace(Producto.CodigoBarras) && Producto.CodigoBarras != Producto.CodigoSKU)
            {
                builder.OpenElement(12, "span");
                builder.AddMarkupContent(13, "Código: ");
                builder.AddContent(14, Producto.CodigoBarras);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n    ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "product-search-suggestion__price");
        builder.OpenElement(18, "strong");
        // Formatted with the es-MX culture whatever the browser's culture is, so 1234.5 shows as
        // "$1,234.50".
        builder.AddContent(19, Producto.Precio_de_Venta_SinImpuesto.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX")));
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");
        builder.AddMarkupContent(21, "<small>sin impuestos</small>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
