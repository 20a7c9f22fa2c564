/*
 * Renders a fixed payroll page at /nomina with no state, parameters or event handlers. Static
 * helpers build the summary cards and the employee table as HTML strings once, when the type is
 * first initialized. BuildRenderTree then combines those strings with a small element tree for the
 * card header, the bulk-action selector and the action buttons. The header checkbox refers to the
 * ids customers, customers-actions and customer-table-actions, so those ids must stay in step
 * across the separate strings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq;
using System.Text;

namespace Brimezo.Client.Pages.nomina
{
    [Route("/nomina")]
    public class Nomina : ComponentBase
    {
        /// <summary>
        /// Four cards are joined inside one card-deck div. Each call's image, tone, change badge,
        /// count and prefix appear only in that card, so adding a metric means adding one more
        /// SummaryCard call here.
        /// </summary>
        private static readonly string SummaryCardsMarkup =
            "<div class=\"card-deck\">"
            + string.Join("\n\n    ", new[]
            {
                SummaryCard("corner-1.png", "Faltas", "danger", "-0.23%", 8, ""),
                SummaryCard("corner-2.png", "Retardos", "secondary", "0.0%", 2, ""),
                SummaryCard("corner-4.png", "Nómina", "primary", "9.54%", 43594, "$"),
                SummaryCard("corner-3.png", "Vacaciones esta semana", "info", "9.54%", 3, "")
            })
            + "</div>\n\n\n";

        /// <summary>
        /// The id customer-table-actions is what the header checkbox names in
        /// data-checkbox-replaced-element, so renaming it here would break that link.
        /// </summary>
        private const string TableActionsMarkup =
            "<div id=\"customer-table-actions\"><a class=\"btn btn-falcon-default btn-sm\" href=\"formulario-nomina\"><span class=\"fas fa-plus\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Registrar</span></a>\n"
            + "                    <button class=\"btn btn-falcon-default btn-sm mx-2\" type=\"button\"><span class=\"fas fa-filter\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Filtrar</span></button>\n"
            + "                    <button class=\"btn btn-falcon-default btn-sm\" type=\"button\"><span class=\"fas fa-external-link-alt\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Exportar</span></button></div>";

        /// <summary>
        /// The data-options JSON sits in a single-quoted attribute, so quotes inside its dom layout
        /// string are written as &amp;#39;. It turns off searching, info and length change and sets
        /// pageLength to 12. The tbody id customers matches the checkbox's data-checkbox-body.
        /// </summary>
        private const string TableHeadMarkup =
            "<div class=\"card-body p-0\"><div class=\"falcon-data-table\"><table class=\"table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200\" data-options='{\"searching\":false,\"responsive\":false,\"pageLength\":12,\"info\":false,\"lengthChange\":false,\"sWrapper\":\"falcon-data-table-wrapper\",\"dom\":\"<&#39;row mx-1&#39;<&#39;col-sm-12 col-md-6&#39;l><&#39;col-sm-12 col-md-6&#39;f>><&#39;table-responsive&#39;tr><&#39;row no-gutters px-1 py-3 align-items-center justify-content-center&#39;<&#39;col-auto&#39;p>>\",\"language\":{\"paginate\":{\"next\":\"<span class=\\\"fas fa-chevron-right\\\"></span>\",\"previous\":\"<span class=\\\"fas fa-chevron-left\\\"></span>\"}}}'>"
            + "<thead class=\"bg-200 text-900\"><tr><th class=\"align-middle no-sort pr-3\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select\" id=\"checkbox-bulk-customers-select\" type=\"checkbox\" data-checkbox-body=\"#customers\" data-checkbox-actions=\"#customers-actions\" data-checkbox-replaced-element=\"#customer-table-actions\">\n"
            + "                                <label class=\"custom-control-label\" for=\"checkbox-bulk-customers-select\"></label></div></th>\n"
            + "                        <th class=\"align-middle sort\">Nombre</th>\n"
            + "                        <th class=\"align-middle sort\"># Empleado</th>\n"
            + "                        <th class=\"align-middle sort\">Forma de Pago</th>\n"
            + "                        <th class=\"align-middle sort\">Pago Total</th>\n"
            + "                        <th class=\"align-middle sort\">Departamento</th>\n"
            + "                        <th class=\"align-middle sort\">Puesto</th>\n"
            + "                        <th class=\"align-middle no-sort\"></th></tr></thead>\n"
            + "                <tbody id=\"customers\">";

        /// <summary>
        /// TableHeadMarkup is a const, so it is already available when this static initializer
        /// runs. Rows are appended to the open tbody, and the closing tags end the tbody, table and
        /// both wrapping divs opened in TableHeadMarkup.
        /// </summary>
        private static readonly string TableMarkup =
            TableHeadMarkup
            + string.Join("\n                    ", new[]
            {
                EmployeeRow(0, "Laura Méndez", "01", "Transferencia", "$1500.00", "Sistemas", "Programador"),
                EmployeeRow(1, "Carlos Ruiz", "02", "Efectivo", "$1600.00", "Sistemas", "Supervisor"),
                EmployeeRow(2, "Ana", "03", "Cheque", "$1500.00", "Sistemas", "Diseñador")
            })
            + "</tbody></table></div></div>";

        /// <summary>
        /// All arguments are concatenated as-is with no HTML encoding, so they must already be
        /// valid markup text. The tone value is used twice, as badge-soft-{tone} on the badge and
        /// text-{tone} on the number.
        /// </summary>
        private static string SummaryCard(string image, string title, string tone, string change, int count, string prefix)
        {
            // The visible number is the literal 0, and the real value is stored in data-countup.
            // For example, count 43594 with prefix "$" gives
            // {"count":43594,"format":"comma","prefix":"$"}. An empty prefix gives "prefix":"".
            return "<div class=\"card mb-3 overflow-hidden\" style=\"min-width: 12rem\"><div class=\"bg-holder bg-card\" style=\"background-image:url(../assets/img/illustrations/" + image + ");\"></div>\n        \n\n        "
                + "<div class=\"card-body position-relative\"><h6>\n                " + title
                + "<span class=\"badge badge-soft-" + tone + " rounded-capsule ml-2\">" + change + "</span></h6>\n            "
                + "<div class=\"display-4 fs-4 mb-2 font-weight-normal text-sans-serif text-" + tone + "\" data-countup='{\"count\":" + count + ",\"format\":\"comma\",\"prefix\":\"" + prefix + "\"}'>0</div>"
                + "<a class=\"font-weight-semi-bold fs--1 text-nowrap\" href=\"#!\">Más<span class=\"fas fa-angle-right ml-1\" data-fa-transform=\"down-1\"></span></a></div></div>";
        }

        /// <summary>
        /// The index must be unique per row because it forms both the checkbox id and the label's
        /// for attribute. For example, index 1 gives customer-checkbox-1. The total is passed as
        /// preformatted text, not a number.
        /// </summary>
        private static string EmployeeRow(int index, string name, string number, string payment, string total, string department, string position)
        {
            var row = new StringBuilder();
            // The class checkbox-bulk-select-target marks each row checkbox as one of the boxes
            // governed by the header's checkbox-bulk-select input.
            row.Append("<tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle white-space-nowrap\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"customer-checkbox-" + index + "\">\n");
            row.Append("                                <label class=\"custom-control-label\" for=\"customer-checkbox-" + index + "\"></label></div></td>\n");
            // This fixed cell order matches the six sortable header columns, from Nombre to
            // Puesto. Reordering the array without also changing TableHeadMarkup would put values
            // under the wrong headings.
            foreach (var cell in new[] { name, number, payment, total, department, position })
            {
                row.Append("                        <td class=\"py-2 align-middle\">" + cell + "</td>\n");
            }
            // This last cell fills the empty no-sort header column and holds the row's Editar
            // dropdown.
            row.Append("                        <td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"customer-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n");
            row.Append("                                <div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"customer-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a></div></div></div></td></tr>");
            return row.ToString();
        }

        /// <summary>
        /// Sequence numbers are constant literals that increase in source order, which is what
        /// Blazor's diffing relies on. Every OpenElement must be matched by a CloseElement in
        /// nesting order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // The summary cards are raw markup placed before the main card, as a sibling of it.
            __builder.AddMarkupContent(0, SummaryCardsMarkup);

            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "card");

            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "card-header");
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "row align-items-center justify-content-between");
            __builder.AddMarkupContent(7, "<div class=\"col-4 col-sm-auto d-flex align-items-center pr-0\"><h5 class=\"fs-0 mb-0 text-nowrap py-2 py-xl-0\">Pago de Nómina (Semana 33 - Lunes 10 al 16 de Agosto)</h5></div>\n            ");

            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "col-8 col-sm-auto text-right pl-2");

            // This div starts hidden with d-none. Its id customers-actions is the one the header
            // checkbox names as its actions element.
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "d-none");
            __builder.AddAttribute(12, "id", "customers-actions");
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "input-group input-group-sm");

            __builder.OpenElement(15, "select");
            __builder.AddAttribute(16, "class", "custom-select cus");
            __builder.AddAttribute(17, "aria-label", "Bulk actions");
            __builder.OpenElement(18, "option");
            // Adding the attribute with no value renders it as a present boolean attribute, so
            // Acciones is the option shown first.
            __builder.AddAttribute(19, "selected");
            __builder.AddContent(20, "Acciones");
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\n                            ");
            __builder.OpenElement(22, "option");
            __builder.AddAttribute(23, "value", "Delete");
            __builder.AddContent(24, "Eliminar");
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n                            ");
            __builder.OpenElement(26, "option");
            __builder.AddAttribute(27, "value", "Archive");
            __builder.AddContent(28, "Archivar");
            __builder.CloseElement();
            // This closes the select. The next two CloseElement calls, after the button, close the
            // input-group div and the customers-actions div.
            __builder.CloseElement();

            __builder.AddMarkupContent(29, "\n                        ");
            // Aplicar is static markup with no event handler attached.
            __builder.AddMarkupContent(30, "<button class=\"btn btn-falcon-default btn-sm ml-2\" type=\"button\">Aplicar</button>");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(31, "\n                ");
            __builder.AddMarkupContent(32, TableActionsMarkup);
            // These three calls close, in order, the col-8 div, the row div and the card-header
            // div.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(33, "\n    ");
            // The table markup goes inside the card but after the header. The final CloseElement
            // then closes the outer card div opened with sequence 1.
            __builder.AddMarkupContent(34, TableMarkup);
            __builder.CloseElement();
        }
    }
}
