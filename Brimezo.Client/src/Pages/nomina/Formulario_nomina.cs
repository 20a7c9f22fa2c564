/*
 * Renders a static payroll-run entry form at /formulario-nomina, split into three cards. The first
 * card holds an action link back to the payroll concepts page. The second is the main form, with
 * two form-rows and a footer save button: frequency, type, payroll date, payment date, a bordered
 * pay-period block, days, total, payment type and place. The third is a collapsible year-end bonus
 * and profit-sharing section. Selects and their wrappers are opened and closed with explicit
 * builder calls, and the remaining blocks are fixed HTML markup frames. No field binds to any
 * input, so the component always renders the same tree and never reads what the user enters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;

namespace Brimezo.Client.Pages.nomina
{
    /// <summary>
    /// Maps this page to /formulario-nomina, the target of the Registrar link on the Conceptonomina
    /// page.
    /// </summary>
    [Route("/formulario-nomina")]

    public class Formulario_nomina : ComponentBase
    {
        /// <summary>
        /// Frames carry constant, increasing sequence numbers that Blazor's diff uses to match
        /// positions between renders. Each OpenElement has one matching CloseElement, and the three
        /// explicit closes after each select unwind the select, the form-group and the column.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Action card with a relative link to conceptonomina, the route of the Conceptonomina
            // page.
            __builder.AddMarkupContent(0, "<div class=\"card mb-3\"><div class=\"card-body\"><div class=\"row justify-content-between align-items-center\"><div class=\"col-md\"><h5 class=\"mb-2 mb-md-0\">Acciones</h5></div>\n            <div class=\"col-auto\"><a class=\"btn btn-falcon-primary btn-sm\" href=\"conceptonomina\"><span class=\"fas fa-plus\" data-fa-transform=\"shrink-3 down-2\"></span><span class=\"d-none d-sm-inline-block ml-1\">Conceptos de Nómina</span></a></div></div></div></div>\n\n");
            // Main "Nómina" card. Its footer is added before this element is closed.
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "card mb-3");
            __builder.AddMarkupContent(3, "<div class=\"card-header\"><div class=\"row align-items-center\"><div class=\"col\"><h5 class=\"mb-0\">Nómina</h5></div></div></div>\n    ");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "card-body bg-light border-top");
            // The form wraps only the two form-rows. It is closed before the footer, so the
            // Guardar button lies outside it.
            __builder.OpenElement(6, "form");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "form-row");
            // First row, first column: the payment-frequency select.
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "col-sm-3");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "form-group");
            __builder.AddMarkupContent(13, "<label for=\"frecuenciapago\">Frecuencia de Pago</label>\n                        ");
            // The select has no binding. Option values are the strings "1" to "3". The preselected
            // "Seleccionar" option has no value, so its text becomes its value.
            __builder.OpenElement(14, "select");
            __builder.AddAttribute(15, "class", "custom-select mb-3");
            __builder.OpenElement(16, "option");
            __builder.AddAttribute(17, "selected");
            __builder.AddContent(18, "Seleccionar");
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\n                            ");
            __builder.OpenElement(20, "option");
            __builder.AddAttribute(21, "value", "1");
            // Here "Día" is added as a markup frame, while the sibling options use AddContent.
            // AddContent HTML-encodes its text and markup is inserted as is, but for this plain
            // word both display the same.
            __builder.AddMarkupContent(22, "Día");
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\n                            ");
            __builder.OpenElement(24, "option");
            __builder.AddAttribute(25, "value", "2");
            __builder.AddContent(26, "Semanal");
            __builder.CloseElement();
            __builder.AddMarkupContent(27, "\n                            ");
            __builder.OpenElement(28, "option");
            __builder.AddAttribute(29, "value", "3");
            __builder.AddContent(30, "Quincenal");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(31, "\n                ");
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "col-sm-3");
            __builder.OpenElement(34, "div");
            __builder.AddAttribute(35, "class", "form-group");
            __builder.AddMarkupContent(36, "<label for=\"tiponomina\">Tipo de Nómina</label>\n                        ");
            // Payroll-type select, with values "1" and "2" and the same value-less placeholder
            // option as the frequency select.
            __builder.OpenElement(37, "select");
            __builder.AddAttribute(38, "class", "custom-select mb-3");
            __builder.OpenElement(39, "option");
            __builder.AddAttribute(40, "selected");
            __builder.AddContent(41, "Seleccionar");
            __builder.CloseElement();
            __builder.AddMarkupContent(42, "\n                            ");
            __builder.OpenElement(43, "option");
            __builder.AddAttribute(44, "value", "1");
            __builder.AddContent(45, "Ordinaria");
            __builder.CloseElement();
            __builder.AddMarkupContent(46, "\n                            ");
            __builder.OpenElement(47, "option");
            __builder.AddAttribute(48, "value", "2");
            __builder.AddContent(49, "Reparto de Utilidades");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(50, "\n                ");
            // Date fields are plain text inputs. The datetimepicker class and the dateFormat in
            // data-options are only carried in the markup. This component never parses or checks
            // the dates.
            __builder.AddMarkupContent(51, "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"datepicker\">Fecha de Nómina</label>\n                        <input class=\"form-control datetimepicker\" id=\"datepicker\" type=\"text\" data-options=\'{\"dateFormat\":\"d/m/y\"}\'></div></div>\n                ");
            __builder.AddMarkupContent(52, "<div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"datepicker\">Fecha de Pago</label>\n                        <input class=\"form-control datetimepicker\" id=\"datepicker\" type=\"text\" data-options=\'{\"dateFormat\":\"d/m/y\"}\'></div></div>\n\n                ");
            __builder.AddMarkupContent(53, "<h7>Periodo de Pago:</h7>\n                ");
            // The bordered pay-period block sits inside the first form-row and holds the start
            // date, end date, period hours and a checkbox. The checkbox id customCheck1 pairs with
            // its label through for.
            __builder.AddMarkupContent(54, "<div class=\"form-row col-sm-12\" style=\"border-style: solid; border-width: 1px; border-color: rgba(0, 0, 0, 0.1);\"><div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"datepicker\">Fecha Inicio</label>\n                            <input class=\"form-control datetimepicker\" id=\"datepicker\" type=\"text\" data-options=\'{\"dateFormat\":\"d/m/y\"}\'></div></div>\n\n                    <div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"datepicker\">Fecha Final</label>\n                            <input class=\"form-control datetimepicker\" id=\"datepicker\" type=\"text\" data-options=\'{\"dateFormat\":\"d/m/y\"}\'></div></div>\n                    <div class=\"col-sm-3\"><div class=\"form-group\"><label for=\"horasperiodo\">Horas Periodo</label>\n                            <input class=\"form-control\" id=\"horasperiodo\" type=\"number\" placeholder=\"Horas de Periodo\"></div></div>\n                    <div class=\"col-sm-3\"><div class=\"form-group\"><label></label>\n                            <div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input\" id=\"customCheck1\" type=\"checkbox\">\n                                <label class=\"custom-control-label\" for=\"customCheck1\">Suspender Pago Periódico</label></div></div></div></div>");
            // Closes the first form-row opened at sequence 7. The next block starts a separate row
            // after a line break.
            __builder.CloseElement();
            __builder.AddMarkupContent(55, "\n            <br>\n            ");
            // Second form-row, with six columns of two grid units each (days, total, payment type,
            // place, checkbox), which fill the twelve-unit row.
            __builder.OpenElement(56, "div");
            __builder.AddAttribute(57, "class", "form-row");
            // Inputs of type number limit browser entry to numeric text, but no minimum, maximum
            // or binding is set, so negative or empty values pass through unchecked.
            __builder.AddMarkupContent(58, "<div class=\"col-sm-2\"><div class=\"form-group\"><label for=\"dias_cotizar\">Días a Cotizar</label>\n                        <input class=\"form-control\" id=\"dias_cotizar\" type=\"number\" placeholder=\"Días a Cotizar\"></div></div>\n                ");
            __builder.AddMarkupContent(59, "<div class=\"col-sm-2\"><div class=\"form-group\"><label for=\"dias_pagar\">Días a Pagar</label>\n                        <input class=\"form-control\" id=\"dias_pagar\" type=\"number\" placeholder=\"Días a Pagar\"></div></div>\n                ");
            __builder.AddMarkupContent(60, "<div class=\"col-sm-2\"><div class=\"form-group\"><label for=\"total_pagar\">Total a Pagar</label>\n                        <input class=\"form-control\" id=\"total_pagar\" type=\"number\" placeholder=\"Total a Pagar\"></div></div>\n                ");
            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "class", "col-sm-2");
            __builder.OpenElement(63, "div");
            __builder.AddAttribute(64, "class", "form-group");
            __builder.AddMarkupContent(65, "<label for=\"tipopago\">Tipo de Pago</label>\n                        ");
            // The payment-type options (Transferencia, Efectivo, Cheque) match the payment-method
            // texts shown in the Conceptonomina table. Their values are "1" to "3", and the
            // placeholder option has no value.
            __builder.OpenElement(66, "select");
            __builder.AddAttribute(67, "class", "custom-select mb-3");
            __builder.OpenElement(68, "option");
            __builder.AddAttribute(69, "selected");
            __builder.AddContent(70, "Seleccionar");
            __builder.CloseElement();
            __builder.AddMarkupContent(71, "\n                            ");
            __builder.OpenElement(72, "option");
            __builder.AddAttribute(73, "value", "1");
            __builder.AddContent(74, "Transferencia");
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\n                            ");
            __builder.OpenElement(76, "option");
            __builder.AddAttribute(77, "value", "2");
            __builder.AddContent(78, "Efectivo");
            __builder.CloseElement();
            __builder.AddMarkupContent(79, "\n                            ");
            __builder.OpenElement(80, "option");
            __builder.AddAttribute(81, "value", "3");
            __builder.AddContent(82, "Cheque");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(83, "\n                ");
            __builder.AddMarkupContent(84, "<div class=\"col-sm-2\"><div class=\"form-group\"><label for=\"lugar_pagar\">Lugar a Pagar</label>\n                        <input class=\"form-control\" id=\"lugar_pagar\" type=\"text\" placeholder=\"Lugar a Pagar\"></div></div>\n                ");
            // The checkbox id customCheck2 is paired with its label, which carries the
            // custom-control styling.
            __builder.AddMarkupContent(85, "<div class=\"col-sm-2\"><div class=\"form-group\"><label></label>\n                        <div class=\"custom-control custom-checkbox\"><input class=\"custom-control-input\" id=\"customCheck2\" type=\"checkbox\">\n                            <label class=\"custom-control-label\" for=\"customCheck2\">Solo Salario de Final de Periodo</label></div></div></div>");
            // Closes the second form-row, then the form, then the card-body.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(86, "\n    ");
            // The footer sits after the form closes, so the Guardar button is not part of that
            // form. It has no click handler attached.
            __builder.AddMarkupContent(87, "<div class=\"card-footer border-top text-right\"><button class=\"btn btn-falcon-default btn-sm mr-2\"><span class=\"fas fa-check fs--2 mr-1\"></span>Guardar</button></div>");
            // Closes the main card opened at sequence 1.
            __builder.CloseElement();
            __builder.AddMarkupContent(88, "\n\n\n\n");
            // The toggle link's href and aria-controls both name #experience-form, which is the id
            // of the collapse div. Changing one without the others breaks the expand action. The
            // section starts collapsed, with aria-expanded false, and has its own form with no
            // submit control. The bonus fields are text inputs and the profit-sharing amount,
            // percentage, day and income limits are numeric inputs. None of them is bound or read
            // here.
            __builder.AddMarkupContent(89, "<div class=\"card mb-3\"><div class=\"card-header\"><h5 class=\"mb-0\"></h5></div>\n    <div class=\"card-body bg-light\"><a class=\"mb-4 d-block d-flex align-items-center\" href=\"#experience-form\" data-toggle=\"collapse\" aria-expanded=\"false\" aria-controls=\"experience-form\"><span class=\"circle-dashed\"><span class=\"fas fa-plus\"></span></span><span class=\"ml-3\">Aguinaldo & PTU</span></a>\n        <div class=\"collapse\" id=\"experience-form\"><form><div class=\"form-row\"><div class=\"col-sm-4\"><div class=\"form-group\"><label for=\"concepto_aguinaldo\">Concepto Aguinaldo</label>\n                            <input class=\"form-control form-control-sm\" id=\"concepto_aguinaldo\" type=\"text\" placeholder=\"Concepto Aguinaldo\"></div></div>\n                    <div class=\"col-sm-4\"><div class=\"form-group\"><label for=\"metodo_aguinaldo\">Método Aguinaldo</label>\n                            <input class=\"form-control form-control-sm\" id=\"metodo_aguinaldo\" type=\"text\" placeholder=\"Método Aguinaldo\"></div></div>\n                    <div class=\"col-sm-4\"><div class=\"form-group\"><label for=\"faltas_aguinaldo\">Faltas Aguinaldo</label>\n                            <input class=\"form-control form-control-sm\" id=\"faltas_aguinaldo\" type=\"text\" placeholder=\"Faltas Aguinaldo\"></div></div>\n\n                    <h7>Datos PTU:</h7>\n                    <div class=\"form-row col-sm-12\" style=\"border-style: solid; border-width: 1px; border-color: rgba(0, 0, 0, 0.1);\"><div class=\"col-sm-4\"><div class=\"form-group\"><label for=\"importe_reparto_PTU\">Importe de Reparto PTU</label>\n                                <input class=\"form-control form-control-sm\" id=\"importe_reparto_PTU\" type=\"number\" placeholder=\"Importe de Reparto PTU\"></div></div>\n                        <div class=\"col-sm-4\"><div class=\"form-group\"><label for=\"porcentaje_ingresos_PTU\">Porcentaje de Ingresos PTU</label>\n                                <input class=\"form-control form-control-sm\" id=\"porcentaje_ingresos_PTU\" type=\"number\" placeholder=\"Porcentaje de Ingresos PTU\"></div></div>\n                        <div class=\"col-sm-4\"><div class=\"form-group\"><label for=\"dias_trab_min_PTU\">Días Trabajados Minimos PTU</label>\n                                <input class=\"form-control form-control-sm\" id=\"dias_trab_min_PTU\" type=\"number\" placeholder=\"Días Trabajados Minimos\"></div></div>\n                        <div class=\"col-sm-4\"><div class=\"form-group\"><label for=\"dias_trab_max_PTU\">Días Trabajados Máximos PTU</label>\n                                <input class=\"form-control form-control-sm\" id=\"dias_trab_max_PTU\" type=\"number\" placeholder=\"Días Trabajados Máximos\"></div></div>\n                        <div class=\"col-sm-4\"><div class=\"form-group\"><label for=\"ingreso_max_PTU\">Ingresos Máximos PTU</label>\n                                <input class=\"form-control form-control-sm\" id=\"ingreso_max_PTU\" type=\"number\" placeholder=\"Ingresos Máximos\"></div></div>\n                        <div class=\"col-sm-4\"><div class=\"form-group\"><label for=\"conceptos_primavacacional\">Conceptos Prima Vacacional</label>\n                                <input class=\"form-control form-control-sm\" id=\"conceptos_primavacacional\" type=\"text\" placeholder=\"Prima Vacacional\"></div></div></div></div></form>\n            <hr class=\"border-dashed border-bottom-0 my-4\"></div></div></div>");
        }
    }
}
