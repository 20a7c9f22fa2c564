/*
 * Renders a fixed address-entry card from one markup string: inputs for street, interior and
 * exterior number, neighbourhood, postal code, city and state, plus a delete button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.direccion
{
    /// <summary>
    /// Carries no Authorize attribute, so the page has no role check of its own.
    /// </summary>
    [Route("/formulario-direccion")]
    public class Direccion : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The whole card is a single markup frame, so the renderer inserts it once and never
            // diffs its inner elements. No input is bound to component state and no handler is
            // attached, so whatever the user types lives only in the browser's DOM. The two number
            // fields and the postal code use type=number, so the browser's own numeric input rules
            // apply to them.
            builder.AddMarkupContent(0,
                "<div class=\"card mb-3\">" +
                "<div class=\"card-header\"><div class=\"row align-items-center\"><div class=\"col\"><h5 class=\"mb-0\">Crear Dirección</h5></div></div></div>\n    " +
                "<div class=\"card-body bg-light border-top\"><form><div class=\"form-row\">" +
                "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"calle\">Calle</label>\n                        " +
                "<input class=\"form-control form-control-sm\" id=\"calle\" type=\"text\" placeholder=\"Calle\"></div></div>\n                " +
                "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"num-interno\">Número Interno</label>\n                        " +
                "<input class=\"form-control form-control-sm\" id=\"num-interno\" type=\"number\" placeholder=\"# Interno\"></div></div>\n                " +
                "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"num-externo\">Número Externo</label>\n                        " +
                "<input class=\"form-control form-control-sm\" id=\"num-externo\" type=\"number\" placeholder=\"# Externo\"></div></div>\n                " +
                "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"colonia\">Colonia</label>\n                        " +
                "<input class=\"form-control form-control-sm\" id=\"colonia\" type=\"text\" placeholder=\"Colonia\"></div></div>\n                " +
                "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"codigo\">Código Postal</label>\n                        " +
                "<input class=\"form-control form-control-sm\" id=\"codigo\" type=\"number\" placeholder=\"Código Postal\"></div></div>\n                " +
                "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"ciudad\">Ciudad</label>\n                        " +
                "<input class=\"form-control form-control-sm\" id=\"ciudad\" type=\"text\" placeholder=\"Ciudad\"></div></div>\n                " +
                "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"estado\">Estado</label>\n                        " +
                "<input class=\"form-control form-control-sm\" id=\"estado\" type=\"text\" placeholder=\"Estado\"></div></div>\n                " +
                "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"remover\">Remover</label><br>\n                        " +
                "<button class=\"btn btn-danger btn-sm mr-1 mb-1\" type=\"button\"><span class=\"fas fa-trash mr-1\" data-fa-transform=\"shrink-3\"></span></button></div></div>" +
                "</div></form></div></div>");
        }
    }
}
