/*
 * Serves, at /dash-producto, one TarjetaTemplate holding four product tiles: Categorías,
 * Impuestos, Matriz de Utilidades and Carrito de Compras. None is role-gated, so every user who
 * reaches the route sees all four in the order written. The page passes only constant strings to
 * TarjetaMenu and keeps no state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Shared.templatesistema
{
    /// <summary>
    /// DashProducto.
    /// </summary>
    [Route("/dash-producto")]
    public class DashProducto : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <inheritdoc />
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The single template's ChildContent carries every tile. To add a tile, open and close
            // one more TarjetaMenu inside this fragment, with sequence numbers continuing after
            // the last one used.
            __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaTemplate>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(2);
                __builder2.AddComponentParameter(3, "Icon", "fas fa-list");
                __builder2.AddComponentParameter(4, "Href", "indice-categorias");
                __builder2.AddComponentParameter(5, "Color", "#27bcfd");
                __builder2.AddComponentParameter(6, "Titulo", "Categorías");
                __builder2.AddComponentParameter(7, "Subtitulo", "Categorías");
                __builder2.AddComponentParameter(8, "BackGroundColor", "#27bcfd");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(9, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(10);
                __builder2.AddComponentParameter(11, "Icon", "fas fa-percentage");
                __builder2.AddComponentParameter(12, "Href", "indice-impuesto");
                // This tile reuses the color string of the Facturas tile on the company dashboard,
                // so colors do not identify a destination.
                __builder2.AddComponentParameter(13, "Color", "#16A085");
                __builder2.AddComponentParameter(14, "Titulo", "Impuestos");
                __builder2.AddComponentParameter(15, "Subtitulo", "Impuestos");
                __builder2.AddComponentParameter(16, "BackGroundColor", "#16A085");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(17, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(18);
                __builder2.AddComponentParameter(19, "Icon", "fas fa-hand-holding-usd");
                // Titulo and Subtitulo split one phrase across the two text parameters, as the
                // Cuentas Contables tile on the accounting dashboard also does.
                __builder2.AddComponentParameter(20, "Href", "indice-matrizdeutilidades");
                __builder2.AddComponentParameter(21, "Color", "rosybrown");
                __builder2.AddComponentParameter(22, "Titulo", "Matriz");
                __builder2.AddComponentParameter(23, "Subtitulo", "De Utilidades");
                __builder2.AddComponentParameter(24, "BackGroundColor", "rosybrown");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(25, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(26);
                __builder2.AddComponentParameter(27, "Icon", "fas fa-cart-plus");
                // This is the last tile of the page. Its CloseComponent and the template's
                // CloseComponent after it must stay paired with their Open calls, or later frames
                // would nest inside them.
                __builder2.AddComponentParameter(28, "Href", "indice-carrito");
                __builder2.AddComponentParameter(29, "Color", "#f5803e;");
                __builder2.AddComponentParameter(30, "Titulo", "Carrito");
                __builder2.AddComponentParameter(31, "Subtitulo", "De Compras");
                __builder2.AddComponentParameter(32, "BackGroundColor", "#f5803e;");
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
