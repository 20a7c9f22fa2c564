/*
 * Renders the /formulario-caja page as a static card holding a form for a new cash register. The
 * form asks for a name, a number, an opening date, what sales are registered from and two
 * checkboxes. A one-row table below asks for cashier, initial fund, payment method and currency.
 * No input is bound to component fields, so whatever the user types stays in the browser's form
 * controls. A Guardar button sits in the card footer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.cajas
{
    /// <summary>
    /// Cajas links here through the relative href formulario-caja.
    /// </summary>
    [Route("/formulario-caja")]
    public class Formulario_caja : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // The outer card opened here is closed only by the last CloseElement, after the footer
            // markup has been added.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "card mb-3");
            __builder.AddMarkupContent(2, "<div class=\"card-header\"><div class=\"row align-items-center\"><div class=\"col\"><h5 class=\"mb-0\">Crear Caja</h5></div></div></div>\n    ");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "card-body bg-light border-top");
            __builder.OpenElement(5, "form");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "form-row");
            __builder.AddMarkupContent(8, "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"nombre\">Nombre Caja</label>\n                        <input class=\"form-control form-control-sm\" id=\"nombre\" type=\"text\" placeholder=\"Nombre Caja\"></div></div>\n                ");
            __builder.AddMarkupContent(9, "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"numero\">Número de Caja</label>\n                        <input class=\"form-control form-control-sm\" id=\"numero\" type=\"number\" placeholder=\"Número de Caja\"></div></div>\n                ");
            // The data-options attribute is in single quotes, so the double quotes of its JSON
            // need no escaping.
            __builder.AddMarkupContent(10, "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"datepicker\">Fecha de Apertura</label>\n                        <input class=\"form-control form-control-sm datetimepicker\" id=\"datepicker\" type=\"text\" data-options='{\"dateFormat\":\"d/m/y\"}'></div></div>\n                ");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "col-sm-3");
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "form-group");
            __builder.AddMarkupContent(15, "<label for=\"registrar\">Registrar ventas a partir de</label>\n                        ");
            __builder.OpenElement(16, "select");
            __builder.AddAttribute(17, "class", "custom-select custom-select-sm mb-3");
            __builder.OpenElement(18, "option");
            // Renders a bare selected attribute so Seleccionar shows first. It has no value
            // attribute, so under HTML rules its value is its text.
            __builder.AddAttribute(19, "selected");
            __builder.AddContent(20, "Seleccionar");
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\n                            ");
            __builder.OpenElement(22, "option");
            // The other options carry the values 1 for Articulos and 2 for Cliente; these strings
            // are what a form read returns.
            __builder.AddAttribute(23, "value", "1");
            __builder.AddContent(24, "Articulos");
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n                            ");
            __builder.OpenElement(26, "option");
            __builder.AddAttribute(27, "value", "2");
            __builder.AddContent(28, "Cliente");
            __builder.CloseElement();
            // These three closes end the select, its form-group and the col-sm-3 column, in that
            // order.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\n                ");
            // The two checkboxes have distinct ids, customCheck1 and customCheck2, each matched by
            // its label's for attribute. That match is what lets a click on the label toggle the
            // box.
            __builder.AddMarkupContent(30, "<div class=\"col-sm-3\"><div class=\"form-group\"><label></label>\n                        <div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input\" id=\"customCheck1\" type=\"checkbox\">\n                            <label class=\"custom-control-label\" for=\"customCheck1\">Abierta</label></div></div></div>\n                ");
            __builder.AddMarkupContent(31, "<div class=\"col-sm-3\"><div class=\"form-group\"><label></label>\n                        <div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input\" id=\"customCheck2\" type=\"checkbox\">\n                            <label class=\"custom-control-label\" for=\"customCheck2\">Presentar pausa al efectuar cobro</label></div></div></div>");
            // Closes the form-row and then the form, so the table added next sits after the form
            // inside the card body.
            __builder.CloseElement();
            __builder.CloseElement();
            // The line breaks and spaces around the dashed separator are kept from the source
            // markup.
            __builder.AddMarkupContent(32, "\n\n        <hr class=\"border-dashed border-bottom-0 my-4\">\n\n        ");
            __builder.AddMarkupContent(33, "<div class=\"table-responsive\"><table class=\"table table-hover text-center table-sm\"><thead class=\"thead-dark\"><tr><th>Cajero</th>\n                        <th>Fondo Inicial</th>\n                        <th>Forma de Pago</th>\n                        <th>Moneda</th></tr></thead>\n                <tbody><tr><td><div class=\"col-sm-12\"><div class=\"form-group\"><input class=\"form-control form-control-sm\" id=\"cajero\" type=\"text\" placeholder=\"Buscar Cajero\"></div></div></td>\n                        <td><div class=\"col-sm-12\"><div class=\"form-group\"><input class=\"form-control form-control-sm\" id=\"fondo\" type=\"number\" placeholder=\"Fondo\"></div></div></td>\n                        <td><div class=\"col-sm-12\"><div class=\"form-group\"><input class=\"form-control form-control-sm\" id=\"forma\" type=\"text\" placeholder=\"Buscar Forma de Pago\"></div></div></td>\n                        <td><div class=\"col-sm-12\"><div class=\"form-group\"><input class=\"form-control form-control-sm\" id=\"moneda\" type=\"text\" placeholder=\"Moneda\"></div></div></td></tr></tbody></table></div>");
            // Closes the card-body; the footer markup is then added as its sibling inside the
            // card.
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\n    ");
            __builder.AddMarkupContent(35, "<div class=\"card-footer border-top text-right\"><button class=\"btn btn-falcon-default btn-sm mr-2\"><span class=\"fas fa-check fs--2 mr-1\"></span>Guardar</button></div>");
            __builder.CloseElement();
        }
    }
}
