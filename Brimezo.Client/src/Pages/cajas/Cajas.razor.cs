/*
 * Renders the /cajas page as fixed markup. A card header holds a bulk-action selector and links to
 * the creation forms for a register, a cashier and a payment method. The card body is a table of
 * three literal register rows. Nothing is bound to component state, so the output is the same on
 * every render. Element ids and data attributes link the header actions, the bulk-select
 * checkboxes and the table body by selector.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.cajas
{
    /// <summary>
    /// The route template makes this component a page at /cajas; it takes no route parameters.
    /// </summary>
    [Route("/cajas")]
    public class Cajas : ComponentBase
    {
        /// <summary>
        /// Each builder call takes a sequence number, and the numbers rise strictly through the
        /// method. The renderer compares successive renders by these numbers, so a new element
        /// needs its own number, and reusing one would confuse that comparison.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Every OpenElement must be matched by a CloseElement in reverse order. A miscounted
            // close would move all later content to the wrong parent.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "card mb-3");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "card-header");
            // A Bootstrap row whose alignment classes put the title column and the action column
            // on opposite sides.
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "row align-items-center justify-content-between");
            // AddMarkupContent inserts the string as raw HTML, unlike AddContent, which escapes
            // it. The markup here must therefore stay well formed.
            __builder.AddMarkupContent(6, "<div class=\"col-4 col-sm-auto d-flex align-items-center pr-0\"><h5 class=\"fs-0 mb-0 text-nowrap py-2 py-xl-0\">Cajas</h5></div>\n            ");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "col-8 col-sm-auto ml-auto text-right pl-0");
            // Hidden by the d-none class. Its id, orders-actions, is the target of
            // data-checkbox-actions on the header checkbox in the table below.
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "d-none");
            __builder.AddAttribute(11, "id", "orders-actions");
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "input-group input-group-sm");
            __builder.OpenElement(14, "select");
            __builder.AddAttribute(15, "class", "custom-select cus");
            __builder.AddAttribute(16, "aria-label", "Bulk actions");
            __builder.OpenElement(17, "option");
            // Called with only a name, this renders a bare boolean selected attribute, so Acciones
            // is the option shown first.
            __builder.AddAttribute(18, "selected");
            __builder.AddContent(19, "Acciones");
            __builder.CloseElement();
            // Whitespace text kept from the source markup between the two options; it does not
            // change how the select is laid out.
            __builder.AddMarkupContent(20, "\n                            ");
            __builder.OpenElement(21, "option");
            __builder.AddAttribute(22, "value", "Archive");
            __builder.AddContent(23, "Archivar");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n                        ");
            __builder.AddMarkupContent(25, "<button class=\"btn btn-falcon-default btn-sm ml-2\" type=\"button\">Aplicar</button>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\n                ");
            // The id dashboard-actions is named by data-checkbox-replaced-element on the header
            // checkbox. The hrefs are relative and resolve against the document base;
            // formulario-caja matches the route of Formulario_caja.
            __builder.AddMarkupContent(27, "<div id=\"dashboard-actions\"><a class=\"btn btn-falcon-default btn-sm\" href=\"formulario-caja\"><span class=\"fas fa-plus\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Nueva Caja</span></a>\n                    <a class=\"btn btn-falcon-default btn-sm\" href=\"formulario-cajero\"><span class=\"fas fa-plus\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Nuevo Cajero</span></a>\n                    <a class=\"btn btn-falcon-default btn-sm\" href=\"formulario-formacobro\"><span class=\"fas fa-plus\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Forma de Cobro</span></a></div>");
            // These three closes end, in order, the right-hand column, the header row and the
            // card-header. The outer card stays open for the body.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\n    ");
            // The data-options attribute is wrapped in single quotes, so single quotes inside its
            // JSON are written as &#39; entities; literal quotes would end the attribute early.
            // The header checkbox points data-checkbox-body at #orders, the tbody id. Each row
            // checkbox has its own id, checkbox-0 to checkbox-2, matched by its label's for
            // attribute. Row values such as number 1, Caja de Ventas, 2 sales and the Abierta
            // badge are literal text.
            __builder.AddMarkupContent(29, "<div class=\"card-body p-0\"><div class=\"falcon-data-table\"><table class=\"table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200\" data-options='{\"searching\":false,\"responsive\":false,\"info\":false,\"lengthChange\":false,\"sWrapper\":\"falcon-data-table-wrapper\",\"dom\":\"<&#39;row mx-1&#39;<&#39;col-sm-12 col-md-6&#39;l><&#39;col-sm-12 col-md-6&#39;f>><&#39;table-responsive&#39;tr><&#39;row no-gutters px-1 py-3 align-items-center justify-content-center&#39;<&#39;col-auto&#39;p>>\",\"language\":{\"paginate\":{\"next\":\"<span class=\\\"fas fa-chevron-right\\\"></span>\",\"previous\":\"<span class=\\\"fas fa-chevron-left\\\"></span>\"}}}'><thead class=\"bg-200 text-900\"><tr><th class=\"align-middle no-sort\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select\" id=\"checkbox-bulk-purchases-select\" type=\"checkbox\" data-checkbox-body=\"#orders\" data-checkbox-actions=\"#orders-actions\" data-checkbox-replaced-element=\"#dashboard-actions\">\n                                <label class=\"custom-control-label\" for=\"checkbox-bulk-purchases-select\"></label></div></th>\n                        <th class=\"align-middle sort\">Número</th>\n                        <th class=\"align-middle sort\">Nombre</th>\n                        <th class=\"align-middle sort\">Ventas</th>\n                        <th class=\"align-middle sort text-center\">Estado</th>\n                        <th class=\"no-sort\"></th></tr></thead>\n                <tbody id=\"orders\"><tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"checkbox-0\">\n                                <label class=\"custom-control-label\" for=\"checkbox-0\"></label></div></td>\n                        <td class=\"py-2 align-middle\">1</td>\n                        <td class=\"py-2 align-middle\">Caja de Ventas</td>\n                        <td class=\"py-2 align-middle\">2</td>\n                        <td class=\"py-2 align-middle text-center fs-0 white-space-nowrap\"><span class=\"badge badge rounded-capsule d-block badge-soft-success\">Abierta<span class=\"ml-1 fas fa-check\" data-fa-transform=\"shrink-2\"></span></span></td>\n                        <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"order-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"order-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a>\n                                        <a class=\"dropdown-item\" href=\"#!\">Eliminar</a></div></div></div></td></tr>\n                    <tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"checkbox-1\">\n                                <label class=\"custom-control-label\" for=\"checkbox-1\"></label></div></td>\n                        <td class=\"py-2 align-middle\">2</td>\n                        <td class=\"py-2 align-middle\">Caja de Almacen</td>\n                        <td class=\"py-2 align-middle\">9</td>\n                        <td class=\"py-2 align-middle text-center fs-0 white-space-nowrap\"><span class=\"badge badge rounded-capsule d-block badge-soft-success\">Abierta<span class=\"ml-1 fas fa-check\" data-fa-transform=\"shrink-2\"></span></span></td>\n                        <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"order-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"order-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a>\n                                        <a class=\"dropdown-item\" href=\"#!\">Eliminar</a></div></div></div></td></tr>\n                    <tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"checkbox-2\">\n                                <label class=\"custom-control-label\" for=\"checkbox-2\"></label></div></td>\n                        <td class=\"py-2 align-middle\">3</td>\n                        <td class=\"py-2 align-middle\">Caja de Electronica</td>\n                        <td class=\"py-2 align-middle\">2</td>\n                        <td class=\"py-2 align-middle text-center fs-0 white-space-nowrap\"><span class=\"badge badge rounded-capsule d-block badge-soft-danger\">Cerrada<span class=\"ml-1 fas fa-times\" data-fa-transform=\"shrink-2\"></span></span></td>\n                        <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"order-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"order-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a>\n                                        <a class=\"dropdown-item\" href=\"#!\">Eliminar</a></div></div></div></td></tr></tbody></table></div></div>");
            // Closes the outer card opened first, which balances the tree.
            __builder.CloseElement();
        }
    }
}
