/*
 * Renders a fixed warehouse list page: one card holding a header bar and a table of three sample
 * warehouse rows. All markup lives in string constants, and TablaHtml is built by joining row text
 * with MenuFilaHtml, so MenuFilaHtml must stay a constant for that initializer to compile.
 * BuildRenderTree wraps the header and the table in a single card div. The component has no
 * fields, parameters or handlers, so every render gives the same output.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.almacen
{
    /// <summary>
    /// Served at /almacen; the header's Nuevo link goes to the relative path formulario-almacen.
    /// </summary>
    [Route("/almacen")]
    public class Almacen : ComponentBase
    {
        /// <summary>
        /// Header bar with the page title and two action areas. The hidden block with id
        /// customers-actions holds the bulk select and the Aplicar button. The block with id
        /// customer-table-actions holds the Nuevo link. The table's bulk checkbox names both ids in
        /// its data attributes, so renaming either id here breaks that reference.
        /// </summary>
        private const string EncabezadoHtml =
            "<div class=\"card-header\"><div class=\"row align-items-center justify-content-between\">" +
            "<div class=\"col-4 col-sm-auto d-flex align-items-center pr-0\"><h5 class=\"fs-0 mb-0 text-nowrap py-2 py-xl-0\">Almacén</h5></div>\n            " +
            "<div class=\"col-8 col-sm-auto text-right pl-2\"><div class=\"d-none\" id=\"customers-actions\"><div class=\"input-group input-group-sm\">" +
            "<select class=\"custom-select cus\" aria-label=\"Bulk actions\"><option selected>Acciones</option>\n                            " +
            "<option value=\"Delete\">Eliminar</option>\n                            " +
            "<option value=\"Archive\">Archivar</option></select>\n                        " +
            "<button class=\"btn btn-falcon-default btn-sm ml-2\" type=\"button\">Aplicar</button></div></div>\n                " +
            "<div id=\"customer-table-actions\"><a class=\"btn btn-falcon-default btn-sm\" href=\"formulario-almacen\"><span class=\"fas fa-plus\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Nuevo</span></a></div>" +
            "</div></div></div>";

        /// <summary>
        /// Tail of each sample row: a cell with an options dropdown whose only entry, Editar, links
        /// to #!, then the closing &lt;/tr&gt;. Because this constant closes the row, each row in
        /// TablaHtml opens with &lt;tr&gt; and must end with MenuFilaHtml.
        /// </summary>
        private const string MenuFilaHtml =
            "<td class=\"py-2 align-middle white-space-nowrap\"><div class=\"dropdown text-sans-serif\"><button class=\"btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3\" type=\"button\" id=\"customer-dropdown-0\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-ellipsis-h fs--1\"></span></button>\n                                " +
            "<div class=\"dropdown-menu dropdown-menu-right border py-0\" aria-labelledby=\"customer-dropdown-0\"><div class=\"bg-white py-2\"><a class=\"dropdown-item\" href=\"#!\">Editar</a></div></div></div></td></tr>";

        /// <summary>
        /// Table with five header columns and three hard-coded rows numbered 1 to 3. The
        /// data-options attribute is single-quoted JSON, so the single quotes inside its dom value
        /// are written as &amp;#39; entities; a literal apostrophe would end the attribute early.
        /// The tbody id customers is the target of the header checkbox's data-checkbox-body
        /// selector. Row checkbox ids customer-checkbox-0 to customer-checkbox-2 must stay paired
        /// with the for values of their labels.
        /// </summary>
        private const string TablaHtml =
            "<div class=\"card-body p-0\"><div class=\"falcon-data-table\">" +
            "<table class=\"table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200\" data-options='{\"searching\":false,\"responsive\":false,\"pageLength\":12,\"info\":false,\"lengthChange\":false,\"sWrapper\":\"falcon-data-table-wrapper\",\"dom\":\"<&#39;row mx-1&#39;<&#39;col-sm-12 col-md-6&#39;l><&#39;col-sm-12 col-md-6&#39;f>><&#39;table-responsive&#39;tr><&#39;row no-gutters px-1 py-3 align-items-center justify-content-center&#39;<&#39;col-auto&#39;p>>\",\"language\":{\"paginate\":{\"next\":\"<span class=\\\"fas fa-chevron-right\\\"></span>\",\"previous\":\"<span class=\\\"fas fa-chevron-left\\\"></span>\"}}}'>" +
            "<thead class=\"bg-200 text-900\"><tr><th class=\"align-middle no-sort pr-3\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select\" id=\"checkbox-bulk-customers-select\" type=\"checkbox\" data-checkbox-body=\"#customers\" data-checkbox-actions=\"#customers-actions\" data-checkbox-replaced-element=\"#customer-table-actions\">\n                                " +
            "<label class=\"custom-control-label\" for=\"checkbox-bulk-customers-select\"></label></div></th>\n                        " +
            "<th class=\"align-middle sort\">Número</th>\n                        " +
            "<th class=\"align-middle sort\">Nombre</th>\n                        " +
            "<th class=\"align-middle sort\">Direccion</th>\n                        " +
            "<th class=\"align-middle sort\">Contacto</th>\n                        " +
            "<th class=\"align-middle no-sort\"></th></tr></thead>\n                " +
            "<tbody id=\"customers\">" +
            "<tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle white-space-nowrap\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"customer-checkbox-0\">\n                                " +
            "<label class=\"custom-control-label\" for=\"customer-checkbox-0\"></label></div></td>\n                        " +
            "<td class=\"py-2 align-middle\">1</td>\n                        " +
            "<td class=\"py-2 align-middle\">Almacén General</td>\n                        " +
            "<td class=\"py-2 align-middle\">Calle Primera Col. Centro</td>\n                        " +
            "<td class=\"py-2 align-middle\">contacto.general@correo.example</td>\n                        " +
            MenuFilaHtml + "\n                    " +
            "<tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle white-space-nowrap\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"customer-checkbox-1\">\n                                " +
            "<label class=\"custom-control-label\" for=\"customer-checkbox-1\"></label></div></td>\n\n                        " +
            "<td class=\"py-2 align-middle\">2</td>\n                        " +
            "<td class=\"py-2 align-middle\">Almacén Norte</td>\n                        " +
            "<td class=\"py-2 align-middle\">Calle Segunda Col. Centro</td>\n                        " +
            "<td class=\"py-2 align-middle\">contacto.norte@correo.example</td>\n                        " +
            MenuFilaHtml + "\n                    " +
            "<tr class=\"btn-reveal-trigger\"><td class=\"py-2 align-middle white-space-nowrap\"><div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input checkbox-bulk-select-target\" type=\"checkbox\" id=\"customer-checkbox-2\">\n                                " +
            "<label class=\"custom-control-label\" for=\"customer-checkbox-2\"></label></div></td>\n                        " +
            "<td class=\"py-2 align-middle\">3</td>\n                        " +
            "<td class=\"py-2 align-middle\">Almacén Sur</td>\n                        " +
            "<td class=\"py-2 align-middle\">Calle Tercera Col. Jardines</td>\n                        " +
            "<td class=\"py-2 align-middle\">contacto.sur@correo.example</td>\n                        " +
            MenuFilaHtml +
            "</tbody></table></div></div>";

        /// <summary>
        /// Opens one div with class card, then adds the header, a newline and the table as raw
        /// markup frames. AddMarkupContent inserts the strings without HTML encoding, so they must
        /// stay well-formed markup. The sequence numbers 0 to 4 are fixed per call, which the
        /// renderer's diffing relies on.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddMarkupContent(2, EncabezadoHtml);
            builder.AddMarkupContent(3, "\n    ");
            builder.AddMarkupContent(4, TablaHtml);
            builder.CloseElement();
        }
    }
}
