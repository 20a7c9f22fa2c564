/*
 * Renders a static payroll page with two columns: on the left, a card holding an employee table
 * with a bulk-action bar and a toolbar; on the right, a card with three payroll-concept
 * checkboxes. The whole page is built in one pass of BuildRenderTree. Explicit
 * OpenElement/AddAttribute/CloseElement calls build the nested containers and the bulk-action
 * select, and AddMarkupContent inserts larger fixed HTML blocks whole. No field, parameter or
 * event handler feeds the tree, so every render yields the same output. Any behaviour beyond plain
 * HTML, such as the bulk selection, sorting, paging and dropdowns, rests on the class names, ids
 * and data- attributes carried in the markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;

namespace Brimezo.Client.Pages.nomina
{
    /// <summary>
    /// Maps this component to the /conceptonomina path. The "Conceptos de Nómina" link on the
    /// Formulario_nomina page points to this path, so renaming it means changing that link too.
    /// </summary>
    [Route("/conceptonomina")]

    public class Conceptonomina : ComponentBase
    {
        /// <summary>
        /// Each frame gets a fixed sequence number, and the numbers rise in source order. Blazor's
        /// diff matches frames by these numbers across renders, so they must stay constant for each
        /// position. Every OpenElement needs exactly one matching CloseElement, or the tree nests
        /// wrongly.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Outer Bootstrap row that holds both columns. It is closed by the final CloseElement
            // of this method.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "row no-gutters");
            // Left column, eight of twelve grid units on large screens. It is closed after the
            // card-body markup, just before the right column is added.
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "col-lg-8 pr-lg-2 mb-3");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "card");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "card-header");
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "row align-items-center justify-content-between");
            // A markup frame is inserted as raw HTML in one piece. The trailing newline and spaces
            // only keep the emitted HTML indented.
            __builder.AddMarkupContent(10, "<div class=\"col-4 col-sm-auto d-flex align-items-center pr-0\"><h5 class=\"fs-0 mb-0 text-nowrap py-2 py-xl-0\">Tabla nomina Contoso</h5></div>\n                    ");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "col-8 col-sm-auto text-right pl-2");
            // The id customers-actions is what the bulk-select checkbox in the table header names
            // in data-checkbox-actions. This container starts hidden through d-none, so renaming
            // either side breaks that link.
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "d-none");
            __builder.AddAttribute(15, "id", "customers-actions");
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "input-group input-group-sm");
            // The select has no value binding or change handler, so this component never reads the
            // chosen action.
            __builder.OpenElement(18, "select");
            __builder.AddAttribute(19, "class", "custom-select cus");
            __builder.AddAttribute(20, "aria-label", "Bulk actions");
            __builder.OpenElement(21, "option");
            // Calling AddAttribute with only a name adds a boolean attribute, so the "Acciones"
            // option is preselected. Because it has no value attribute, its value is its own text.
            __builder.AddAttribute(22, "selected");
            __builder.AddContent(23, "Acciones");
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n                                    ");
            __builder.OpenElement(25, "option");
            __builder.AddAttribute(26, "value", "Delete");
            __builder.AddContent(27, "Eliminar");
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\n                                    ");
            __builder.OpenElement(29, "option");
            __builder.AddAttribute(30, "value", "Archive");
            __builder.AddContent(31, "Archivar");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\n                                ");
            // The Aplicar button has no click handler attached here.
            __builder.AddMarkupContent(33, "<button class=\"btn btn-falcon-default btn-sm ml-2\" type=\"button\">Aplicar</button>");
            // Closes the input-group and then the hidden customers-actions container, in that
            // order.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\n                        ");
            // The toolbar's id customer-table-actions matches data-checkbox-replaced-element on
            // the header checkbox. Registrar is a relative link to formulario-nomina, the path of
            // the payroll entry form.
            __builder.AddMarkupContent(35, "<div id=\"customer-table-actions\"><a class=\"btn btn-falcon-default btn-sm\" href=\"formulario-nomina\"><span class=\"fas fa-plus\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Registrar</span></a>\n                            <button class=\"btn btn-falcon-default btn-sm mx-2\" type=\"button\"><span class=\"fas fa-filter\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Filtrar</span></button>\n                            <button class=\"btn btn-falcon-default btn-sm\" type=\"button\"><span class=\"fas fa-external-link-alt\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Exportar</span></button></div>");
            // Closes the right-hand header column, the header row and then the card-header.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\n            ");
            // The table's data-options JSON sits inside a single-quoted attribute, so the single
            // quotes within its dom string are written as &#39; entities. Plain quotes there would
            // end the attribute early. With pageLength 12 and three rows, everything fits on one
            // page. The header checkbox names #customers, which is the tbody id. Each row checkbox
            // id (customer-checkbox-0, -1, -2) must match its label's for attribute, because the
            // Bootstrap custom-control box is drawn on the label.
            __builder.AddMarkupContent(37, "<div class=\"card-body p-0\"><div class=\"falcon-data-table\"><table class=\"table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200\" data-options=\'{\"searching\":false,\"responsive\":false,\"pageLength\":12,\"info\":false,\"lengthChange\":false,\"sWrapper\":\"falcon-data-table-wrapper\",\"dom\":\"<&#39;row mx-1&#39;<&#39;col-sm-12 col-md-6&#39;l><&#39;col-sm-12 col-md-6&#39;f>><&#39;table-responsive&#39;tr><&#39;row no-gutters px-1 py-3 align-items-center justify-content-center&#39;<&#39;col-auto&#39;p>>\",\"language\":{\"paginate\":{\"next\":\"<span class=\\\"fas fa-chevron-right\\\"></span>\",\"previous\":\"<span class=\\\"fas fa-chevron-left\\\"></span>\"}}}\'><thead class=\"bg-200 text-900\"><tr><th class=\"align-middle no-sort pr-3\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select\" id=\"checkbox-bulk-customers-select\" type=\"checkbox\" data-checkbox-body=\"#customers\" data-checkbox-actions=\"#customers-actions\" data-checkbox-replaced-element=\"#customer-table-actions\">\n                                        <label class=\"custom-control-label\" for=\"checkbox-bulk-customers-select\"></label></div></th>\n                                <th class=\"align-middle sort\">Nombre</th>\n                                <th class=\"align-middle sort\"># Empleado</th>\n                                <th class=\"align-middle sort\">Forma de Pago</th>\n                                <th class=\"align-middle sort\">Pago Total</th>\n                                <th class=\"align-middle sort\">Departamento</th>\n                                <th class=\"align-middle sort\">Puesto</th>\n                                <th class=\"align-middle no-sort\"></th></tr></thead>\n                        <tbody id=\"customers\"><tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle white-space-nowrap\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"customer-checkbox-0\">\n                                        <label class=\"custom-control-label\" for=\"customer-checkbox-0\"></label></div></td>\n                                <td class=\"py-2 align-middle\">Ana Torres</td>\n                                <td class=\"py-2 align-middle\">01</td>\n                                <td class=\"py-2 align-middle\">Transferencia</td>\n                                <td class=\"py-2 align-middle\">$1500.00</td>\n                                <td class=\"py-2 align-middle\">Sistemas</td>\n                                <td class=\"py-2 align-middle\">Programador</td>\n                                <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"customer-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                        <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"customer-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a></div></div></div></td></tr>\n                            <tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle white-space-nowrap\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"customer-checkbox-1\">\n                                        <label class=\"custom-control-label\" for=\"customer-checkbox-1\"></label></div></td>\n                                <td class=\"py-2 align-middle\">Luis Romero</td>\n                                <td class=\"py-2 align-middle\">02</td>\n                                <td class=\"py-2 align-middle\">Efectivo</td>\n                                <td class=\"py-2 align-middle\">$1600.00</td>\n                                <td class=\"py-2 align-middle\">Sistemas</td>\n                                <td class=\"py-2 align-middle\">Supervisor</td>\n                                <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"customer-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                        <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"customer-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a></div></div></div></td></tr>\n                            <tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle white-space-nowrap\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"customer-checkbox-2\">\n                                        <label class=\"custom-control-label\" for=\"customer-checkbox-2\"></label></div></td>\n                                <td class=\"py-2 align-middle\">Pablo</td>\n                                <td class=\"py-2 align-middle\">03</td>\n                                <td class=\"py-2 align-middle\">Cheque</td>\n                                <td class=\"py-2 align-middle\">$1500.00</td>\n                                <td class=\"py-2 align-middle\">Sistemas</td>\n                                <td class=\"py-2 align-middle\">Diseñador</td>\n                                <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"customer-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                        <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"customer-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a></div></div></div></td></tr></tbody></table></div></div>");
            // Closes the card and then the left column, leaving only the outer row open.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\n\n    ");
            // Right column, four grid units. Its three checkboxes have ids customCheck1 to
            // customCheck3, each paired with a label by for. The form has no submit control, and
            // nothing here reads the checkbox states.
            __builder.AddMarkupContent(39, "<div class=\"col-lg-4 pl-lg-2 mb-3\"><div class=\"card h-100\"><div class=\"card-header\"><h5 class=\"mb-0\">Conceptos de Nómina</h5></div>\n            <div class=\"bg-light card-body\"><form><div class=\"form-group\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input\" id=\"customCheck1\" type=\"checkbox\">\n                            <label class=\"custom-control-label\" for=\"customCheck1\">Percepciones</label></div></div>\n                    <div class=\"form-group\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input\" id=\"customCheck2\" type=\"checkbox\">\n                            <label class=\"custom-control-label\" for=\"customCheck2\">Causa ISR</label></div></div>\n                    <div class=\"form-group\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input\" id=\"customCheck3\" type=\"checkbox\">\n                            <label class=\"custom-control-label\" for=\"customCheck3\">Causa IMSS</label></div></div></form></div></div></div>");
            // Closes the outer row opened first, which balances every OpenElement in the method.
            __builder.CloseElement();
        }
    }
}
