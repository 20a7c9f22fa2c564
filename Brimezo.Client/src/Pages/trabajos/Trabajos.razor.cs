/*
 * Renders a fixed two-column page at /trabajos with no fields, parameters or event handlers, so
 * every render produces the same tree. The left column holds a card whose header has a title, a
 * hidden bulk-action selector and a link to formulario-concepto, followed by a five-row table
 * written as one static markup string. The right column holds a filter card. Elements opened with
 * OpenElement are closed in strict reverse order, and markup strings are inserted whole between
 * them, so the C# calls and the HTML inside the strings together form one tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.trabajos {
    /// <summary>
    /// This path takes no route parameters, and no authorization attribute is applied here, unlike
    /// the branch-creation page.
    /// </summary>
    [Route("/trabajos")]
    public class Trabajos : ComponentBase {
        /// <summary>
        /// Builds the whole tree in one pass. Each integer is a sequence number naming that call's
        /// position in the code, not a runtime counter. The numbers rise through the method and
        /// must stay fixed so the renderer can match frames between renders. Adding a call
        /// therefore means picking an unused, correctly ordered value, never reusing an existing
        /// one.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
            // Outer row holding both columns. It stays open until the final CloseElement, and the
            // right-hand filter column is added inside it as markup near the end.
            __builder.OpenElement(0, "div");
            // Attributes may only be added directly after OpenElement and before any child
            // content. Moving this below a child call would throw while the tree is built.
            __builder.AddAttribute(1, "class", "row no-gutters");

            // Left column, eight of twelve grid units on large screens. It is closed near the end,
            // just before the filter column is added.
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "col-lg-8 pr-lg-2 mb-3");

            // Card wrapping both the header built below and the table body that is added as markup
            // once the header closes.
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "card mb-3");

            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "card-header");

            // Header row. The title cell arrives as fixed markup, and the right-aligned action
            // cell is then built element by element.
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "row align-items-center justify-content-between");
            // Markup content goes in as one opaque block that the renderer does not diff piece by
            // piece. The trailing newline and spaces are kept and rendered as whitespace text.
            __builder.AddMarkupContent(10, "<div class=\"col-4 col-sm-auto d-flex align-items-center pr-0\"><h5 class=\"fs-0 mb-0 text-nowrap py-2 py-xl-0\">Trabajos</h5></div>\n                        ");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "col-8 col-sm-auto ml-auto text-right pl-0");

            // Hidden by default. The table's header checkbox names this id and dashboard-actions
            // in its data-checkbox attributes, so both ids must stay in step with that markup.
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "d-none");
            __builder.AddAttribute(15, "id", "orders-actions");

            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "input-group input-group-sm");

            // Bulk-action selector with no binding or change handler, so the chosen option lives
            // only in the browser element.
            __builder.OpenElement(18, "select");
            __builder.AddAttribute(19, "class", "custom-select cus");
            __builder.AddAttribute(20, "aria-label", "Bulk actions");

            __builder.OpenElement(21, "option");
            // The one-argument overload adds a boolean attribute with value true. It renders as a
            // bare selected, making Acciones the option shown by default.
            __builder.AddAttribute(22, "selected");
            __builder.AddContent(23, "Acciones");
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n                                        ");

            __builder.OpenElement(25, "option");
            // Archive is the submitted value and Archivar the visible text; nothing in this
            // component reads either.
            __builder.AddAttribute(26, "value", "Archive");
            __builder.AddContent(27, "Archivar");
            __builder.CloseElement();
            // Closes the select. The next two closes end the input group (which also holds the
            // Aplicar button) and then the hidden actions container.
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\n                                    ");
            __builder.AddMarkupContent(29, "<button class=\"btn btn-falcon-default btn-sm ml-2\" type=\"button\">Aplicar</button>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(30, "\n                            ");
            // Default header action, whose container id the header checkbox names as its replaced
            // element. The relative href resolves against the page's base address.
            __builder.AddMarkupContent(31, "<div id=\"dashboard-actions\"><a class=\"btn btn-falcon-default btn-sm\" href=\"formulario-concepto\"><span class=\"fas fa-plus\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Nuevo</span></a></div>");
            // Closes run innermost first: the action cell, the header row, then the card header.
            // One missing or extra close here would shift every later element to the wrong parent.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\n                ");
            // The whole table is one string: a header row with a select-all checkbox, then five
            // fixed rows showing type, value, description, an active badge and an edit/delete
            // menu. The data-options value is JSON inside a single-quoted attribute, which is why
            // its inner apostrophes are written as &#39;. No data source or loop feeds these rows,
            // so changing one means editing this literal.
            __builder.AddMarkupContent(33, "<div class=\"card-body p-0\"><div class=\"falcon-data-table\"><table class=\"table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200\" data-options='{\"searching\":false,\"responsive\":false,\"info\":false,\"lengthChange\":false,\"sWrapper\":\"falcon-data-table-wrapper\",\"dom\":\"<&#39;row mx-1&#39;<&#39;col-sm-12 col-md-6&#39;l><&#39;col-sm-12 col-md-6&#39;f>><&#39;table-responsive&#39;tr><&#39;row no-gutters px-1 py-3 align-items-center justify-content-center&#39;<&#39;col-auto&#39;p>>\",\"language\":{\"paginate\":{\"next\":\"<span class=\\\"fas fa-chevron-right\\\"></span>\",\"previous\":\"<span class=\\\"fas fa-chevron-left\\\"></span>\"}}}'><thead class=\"bg-200 text-900\"><tr><th class=\"align-middle no-sort\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select\" id=\"checkbox-bulk-purchases-select\" type=\"checkbox\" data-checkbox-body=\"#orders\" data-checkbox-actions=\"#orders-actions\" data-checkbox-replaced-element=\"#dashboard-actions\">\n                                            <label class=\"custom-control-label\" for=\"checkbox-bulk-purchases-select\"></label></div></th>\n                                    <th class=\"align-middle sort\">Tipo</th>\n                                    <th class=\"align-middle sort\">Valor</th>\n                                    <th class=\"align-middle sort\">Descripción</th>\n                                    <th class=\"align-middle sort text-center\">Estado</th>\n                                    <th class=\"no-sort\"></th></tr></thead>\n                            <tbody id=\"orders\"><tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"checkbox-0\">\n                                            <label class=\"custom-control-label\" for=\"checkbox-0\"></label></div></td>\n                                    <td class=\"py-2 align-middle\">Metodo de Pago</td>\n                                    <td class=\"py-2 align-middle\">01</td>\n                                    <td class=\"py-2 align-middle\">PPD</td>\n                                    <td class=\"py-2 align-middle text-center fs-0 white-space-nowrap\"><span class=\"badge badge rounded-capsule d-block badge-soft-success\">Activo<span class=\"ml-1 fas fa-check\" data-fa-transform=\"shrink-2\"></span></span></td>\n                                    <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"order-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                            <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"order-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a><a class=\"dropdown-item\" href=\"#!\">Eliminar</a></div></div></div></td></tr>\n                                <tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"checkbox-1\">\n                                            <label class=\"custom-control-label\" for=\"checkbox-1\"></label></div></td>\n                                    <td class=\"py-2 align-middle\">Forma de Pago</td>\n                                    <td class=\"py-2 align-middle\">02</td>\n                                    <td class=\"py-2 align-middle\">Efectivo</td>\n                                    <td class=\"py-2 align-middle text-center fs-0 white-space-nowrap\"><span class=\"badge badge rounded-capsule d-block badge-soft-success\">Activo<span class=\"ml-1 fas fa-check\" data-fa-transform=\"shrink-2\"></span></span></td>\n                                    <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"order-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                            <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"order-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a><a class=\"dropdown-item\" href=\"#!\">Eliminar</a></div></div></div></td></tr>\n                                <tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"checkbox-2\">\n                                            <label class=\"custom-control-label\" for=\"checkbox-2\"></label></div></td>\n                                    <td class=\"py-2 align-middle\">Uso de CFDI</td>\n                                    <td class=\"py-2 align-middle\">G01</td>\n                                    <td class=\"py-2 align-middle\">Adquisición de mercancías</td>\n                                    <td class=\"py-2 align-middle text-center fs-0 white-space-nowrap\"><span class=\"badge badge rounded-capsule d-block badge-soft-success\">Activo<span class=\"ml-1 fas fa-check\" data-fa-transform=\"shrink-2\"></span></span></td>\n                                    <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"order-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                            <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"order-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a><a class=\"dropdown-item\" href=\"#!\">Eliminar</a></div></div></div></td></tr>\n                                <tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"checkbox-3\">\n                                            <label class=\"custom-control-label\" for=\"checkbox-3\"></label></div></td>\n                                    <td class=\"py-2 align-middle\">SerieFacturas</td>\n                                    <td class=\"py-2 align-middle\">A</td>\n                                    <td class=\"py-2 align-middle\">SerieFacturas</td>\n                                    <td class=\"py-2 align-middle text-center fs-0 white-space-nowrap\"><span class=\"badge badge rounded-capsule d-block badge-soft-secondary\">No Activo<span class=\"ml-1 fas fa-times\" data-fa-transform=\"shrink-2\"></span></span></td>\n                                    <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"order-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                            <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"order-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a><a class=\"dropdown-item\" href=\"#!\">Eliminar</a></div></div></div></td></tr>\n                                <tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"checkbox-4\">\n                                            <label class=\"custom-control-label\" for=\"checkbox-4\"></label></div></td>\n                                    <td class=\"py-2 align-middle\">FolioCotizaciones</td>\n                                    <td class=\"py-2 align-middle\">18</td>\n                                    <td class=\"py-2 align-middle\">FolioCotizaciones</td>\n                                    <td class=\"py-2 align-middle text-center fs-0 white-space-nowrap\"><span class=\"badge badge rounded-capsule d-block badge-soft-secondary\">No Activo<span class=\"ml-1 fas fa-times\" data-fa-transform=\"shrink-2\"></span></span></td>\n                                    <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"order-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                            <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"order-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a><a class=\"dropdown-item\" href=\"#!\">Eliminar</a></div></div></div></td></tr></tbody></table></div></div>");
            // Closes the card, then the left column, leaving only the outer row open for the
            // filter column.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\n\n        ");
            // Filter column as one markup block: a hover dropdown listing three concept types and
            // the Ver solo Activos switch. Both are plain HTML with no bound value or handler in
            // this component.
            __builder.AddMarkupContent(35, "<div class=\"col-lg-4 pl-lg-2 mb-3\"><div class=\"card h-100\"><div class=\"card-header\"><h5 class=\"mb-0\">Opciones de Filtro</h5></div>\n                <div class=\"bg-light card-body\"><div class=\"dropdown dropdown-on-hover text-sans-serif d-inline-block ml-2 mb-2\"><button class=\"btn btn-falcon-default dropdown-toggle\" id=\"dropdownHoverExample\" type=\"button\" data-toggle=\"dropdown\" aria-haspopup=\"true\" aria-expanded=\"false\">Seleccionar Conceptos</button>\n                        <div class=\"dropdown-menu dropdown-menu-right py-0\" aria-labelledby=\"dropdownHoverExample\"><a class=\"dropdown-item\" href=\"#\">Metodo de Pago</a>\n                            <a class=\"dropdown-item\" href=\"#\">Forma de Pago</a>\n                            <a class=\"dropdown-item\" href=\"#\">UsodeCFDI</a></div></div>\n                    <hr>\n                    <div class=\"custom-control custom-switch\"><input class=\"custom-control-input\" id=\"customSwitch1\" type=\"checkbox\">\n                        <label class=\"custom-control-label\" for=\"customSwitch1\">Ver solo Activos</label></div></div></div></div>");
            // Closes the outer row, the only element still open, so every OpenElement in the
            // method is now matched.
            __builder.CloseElement();
        }
    }
}
