/*
 * Renders a blank warehouse entry card. The card has a header and a form with name, number,
 * address and contact fields plus an Es Sucursal checkbox. A dashed-border group holds six account
 * fields, and the footer has a Guardar button. The whole card is one constant string emitted as a
 * single markup frame, with no bindings, fields or handlers, so whatever the user types stays in
 * the browser DOM and this component never reads it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.almacen
{
    public class Formulario_almacen : ComponentBase
    {
        /// <summary>
        /// In the first grid row, one col-sm-3 and four col-sm-2 columns use 11 of 12 units. The
        /// nested account group spans col-sm-12, and its six col-sm-3 cells wrap into a row of four
        /// and a row of two (6 × 3 = 18 &gt; 12). Labels are tied to inputs by matching for and id
        /// values, so renaming an id means changing its label too. The Guardar button sits after
        /// the closing form tag, so clicking it does not submit the form.
        /// </summary>
        private const string FormularioHtml =
            "<div class=\"card mb-3\"><div class=\"card-header\"><div class=\"row\"><div class=\"col\"><h5 class=\"mb-0\">Almacén</h5></div></div></div>\n    " +
            "<div class=\"card-body border-top\"><form><div class=\"form-row\">" +
            "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"nombre\">Nombre</label>\n                        " +
            "<input class=\"form-control\" id=\"nombre\" type=\"text\" placeholder=\"Nombre\"></div></div>\n                " +
            "<div class=\"col-sm-2\"><div class=\"form-group\"><label for=\"numero\">Número</label>\n                        " +
            "<input class=\"form-control\" id=\"numero\" type=\"number\" placeholder=\"Número de Almacén\"></div></div>\n                " +
            "<div class=\"col-sm-2\"><div class=\"form-group\"><label for=\"direccion\">Dirección</label>\n                        " +
            "<input class=\"form-control\" id=\"direccion\" type=\"text\" placeholder=\"Dirección\"></div></div>\n                " +
            "<div class=\"col-sm-2\"><div class=\"form-group\"><label for=\"contacto\">Contácto</label>\n                        " +
            "<input class=\"form-control\" id=\"contacto\" type=\"text\" placeholder=\"Contácto\"></div></div>\n                " +
            "<div class=\"col-sm-2\"><div class=\"form-group\"><label></label>\n                        " +
            "<div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input\" id=\"customCheck1\" type=\"checkbox\">\n                            " +
            "<label class=\"custom-control-label\" for=\"customCheck1\">Es Sucursal</label></div></div></div>\n\n                " +
            "<div class=\"form-row col-sm-12\" style=\"border-style: dashed; border-width: 1px; border-color: rgba(0, 0, 0, 0.1);\">" +
            "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"cuenta-almacen\">Cuenta Almacén</label>\n                            " +
            "<input class=\"form-control\" id=\"cuenta-alamcen\" type=\"text\" placeholder=\"Cuenta Almacén\"></div></div>\n                    " +
            "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"cuenta-costo-venta\">Cuenta Costo de Venta</label>\n                            " +
            "<input class=\"form-control\" id=\"cuenta-costo-venta\" type=\"text\" placeholder=\"Cuenta Costo de Venta\"></div></div>\n                    " +
            "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"cuenta-venta\">Cuenta Ventas</label>\n                            " +
            "<input class=\"form-control\" id=\"cuenta-ventas\" type=\"text\" placeholder=\"Cuenta de Ventas\"></div></div>\n                    " +
            "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"cuenta-devoluciones\">Cuenta Devoluciones</label>\n                            " +
            "<input class=\"form-control\" id=\"cuentas-devoluciones\" type=\"text\" placeholder=\"Cuenta Devoluciones\"></div></div>\n                    " +
            "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"cuenta-compras\">Cuenta Compras</label>\n                            " +
            "<input class=\"form-control\" id=\"cuenta-compras\" type=\"text\" placeholder=\"Cuenta Compras\"></div></div>\n                    " +
            "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"cuenta-devoluciones-compras\">Cuenta Devoluciones Compras</label>\n                            " +
            "<input class=\"form-control\" id=\"cuenta-devoluciones-compras\" type=\"text\" placeholder=\"Cuenta Devoluciones Compras\"></div></div>" +
            "</div></div></form></div>\n    " +
            "<div class=\"card-footer border-top text-right\"><button class=\"btn btn-falcon-default btn-sm mr-2\"><span class=\"fas fa-check fs--2 mr-1\"></span>Guardar</button></div></div>";

        /// <summary>
        /// Emits FormularioHtml as one raw markup frame with no wrapping element. Because the
        /// string is constant and the component holds no state, every re-render is identical and
        /// Blazor does not track the inputs inside it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, FormularioHtml);
        }
    }
}
