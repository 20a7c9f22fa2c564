/*
 * Renders one Blazor page that collects one employee's monthly pay data in a validated form and
 * computes a payroll breakdown from it. Every computed result is kept in an in-memory list, shown
 * newest first under summary totals. On a valid submit, AgregarEmpleado passes the bound
 * FormularioNomina to CalcularNominaEmpleado. That method chains IMSS, the taxable base, the ISR
 * bracket lookup and the employment subsidy lookup into a NominaDetalle, which is wrapped with the
 * identity fields before the form is reset. The render tree is built by hand through small
 * helpers, each opening its own region so its sequence numbers restart at zero. Nothing is
 * persisted, and the export hands the page's outer container id to a JavaScript function behind a
 * busy flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.nomina
{
    /// <summary>
    /// Reached at /calcular-nomina; all markup comes from BuildRenderTree and its helpers below,
    /// not from a template.
    /// </summary>
    [Route("/calcular-nomina")]
    public class CalcularNomina : ComponentBase
    {
        /// <summary>
        /// Computed rows, newest at index 0 because AgregarEmpleado inserts at the front; nothing
        /// here ever removes entries, so the totals accumulate for the life of the component.
        /// </summary>
        private readonly List<NominaCalculada> resultados = new();
        /// <summary>
        /// The EditForm model; it is replaced rather than mutated on every reset, so strings
        /// already copied into a NominaCalculada are not touched by later typing.
        /// </summary>
        private FormularioNomina formulario = new();
        /// <summary>
        /// True while the JavaScript export runs; it disables the export button, swaps its icon for
        /// a spinner and makes a second click return at once.
        /// </summary>
        private bool exportandoPdf = false;

        /// <summary>
        /// Set by the framework through injection; used only for the PDF export call.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;

        /// <summary>
        /// One shared culture for every formatted amount, so figures render with Mexican currency
        /// formatting whatever the current culture is.
        /// </summary>
        private static readonly CultureInfo Cultura = new("es-MX");

        /// <summary>
        /// Sequence numbers are fixed literals so successive renders can be diffed; anything a
        /// helper emits is wrapped in a region so the helper's own numbering cannot clash with
        /// these.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(2, "Calcular Nomina")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row");
            // This id string is the one ExportarPdfAsync passes to the export script, so both must
            // stay identical.
            builder.AddAttribute(5, "id", "calculo-nomina-contenido");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col-12");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "card mb-3");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "card-body");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "row justify-content-between align-items-center");
            builder.AddMarkupContent(14,
                "<div class=\"col-md\"><h4 class=\"mb-1\">Calcular Nomina</h4>" +
                "<p class=\"text-600 mb-0\">Captura los datos del colaborador para estimar su nomina neta con retenciones mexicanas (ISR, IMSS e Infonavit).</p></div>");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "col-auto d-flex align-items-center");
            builder.AddMarkupContent(17, "<span class=\"badge badge-soft-success text-uppercase\">Mexico</span>");
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn btn-falcon-default btn-sm ml-3");
            builder.AddAttribute(20, "type", "button");
            // With this as receiver the component re-renders after the handler; since
            // ExportarPdfAsync awaits, Blazor also renders when it first yields, which is when the
            // spinner below shows.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportarPdfAsync));
            // When the flag is false Blazor leaves the disabled attribute out entirely.
            builder.AddAttribute(22, "disabled", exportandoPdf);
            if (exportandoPdf)
            {
                builder.AddMarkupContent(23, "<span class=\"fas fa-spinner fa-spin mr-1\"></span>");
            }
            else
            {
                builder.AddMarkupContent(24, "<span class=\"fas fa-file-pdf mr-1\"></span>");
            }
            builder.AddContent(25, "Exportar PDF");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // OnValidSubmit runs only after the DataAnnotations rules pass, so
            // CalcularNominaEmpleado never receives a salary below 0.01 or a day count outside 1
            // to 31.
            builder.OpenComponent<EditForm>(26);
            builder.AddAttribute(27, "Model", formulario);
            builder.AddAttribute(28, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, AgregarEmpleado));
            // The EditContext argument is ignored; RenderFormulario reads and writes the
            // formulario field, which is the same object given as Model.
            builder.AddAttribute(29, "ChildContent", (RenderFragment<EditContext>)(context => RenderFormulario));
            builder.CloseComponent();

            // Either the totals and table or the placeholder card is rendered, never both.
            if (resultados.Any())
            {
                // The region gives RenderResultados its own numbering space starting at 0, which
                // it relies on.
                builder.OpenRegion(30);
                RenderResultados(builder);
                builder.CloseRegion();
            }
            else
            {
                builder.AddMarkupContent(31,
                    "<div class=\"card\"><div class=\"card-body text-center text-600\">" +
                    "<span class=\"fas fa-info-circle text-primary fs-2 d-block mb-2\"></span>" +
                    "Aun no se registran calculos. Captura un empleado para ver el detalle.</div></div>");
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Emits the three input cards. Each field helper gets the current value, a setter and an
        /// expression pointing at the same property; InputText, InputNumber and ValidationMessage
        /// use the expression to locate the field's validation state, so all three arguments must
        /// name the same property.
        /// </summary>
        private void RenderFormulario(RenderTreeBuilder builder)
        {
            // Enforces the attributes on FormularioNomina at submit time; the summary below lists
            // every failing rule, including rules on fields that show no inline message.
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();
            builder.OpenComponent<ValidationSummary>(1);
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card mb-3");
            builder.AddMarkupContent(4, "<div class=\"card-header\"><h5 class=\"mb-0\">Datos del empleado</h5></div>");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card-body bg-light");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "form-row");
            // Only the name passes validar true, so it alone gets an inline message among the text
            // fields; the others carry no rules.
            CampoTexto(builder, 9, "form-group col-md-4", "Nombre completo",
                formulario.Nombre, v => formulario.Nombre = v, () => formulario.Nombre, true);
            CampoTexto(builder, 10, "form-group col-md-4", "RFC",
                formulario.Rfc, v => formulario.Rfc = v, () => formulario.Rfc);
            CampoTexto(builder, 11, "form-group col-md-4", "Numero de Seguridad Social",
                formulario.Nss, v => formulario.Nss = v, () => formulario.Nss);
            builder.CloseElement();
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "form-row");
            CampoTexto(builder, 14, "form-group col-md-6", "Departamento",
                formulario.Departamento, v => formulario.Departamento = v, () => formulario.Departamento);
            CampoTexto(builder, 15, "form-group col-md-6", "Puesto",
                formulario.Puesto, v => formulario.Puesto = v, () => formulario.Puesto);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "card mb-3");
            builder.AddMarkupContent(18, "<div class=\"card-header\"><h5 class=\"mb-0\">Percepciones</h5></div>");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "card-body bg-light");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "form-row");
            // The generic type is inferred from the bound property, decimal here and int for the
            // day counts, which pass no step and so get no step attribute.
            CampoNumero(builder, 23, "form-group col-md-4", "Salario mensual ordinario",
                formulario.SalarioMensual, v => formulario.SalarioMensual = v, () => formulario.SalarioMensual, "0.01", true);
            CampoNumero(builder, 24, "form-group col-md-2", "Dias trabajados",
                formulario.DiasTrabajados, v => formulario.DiasTrabajados = v, () => formulario.DiasTrabajados, null, true);
            CampoNumero(builder, 25, "form-group col-md-2", "Horas extras dobles",
                formulario.HorasExtrasDobles, v => formulario.HorasExtrasDobles = v, () => formulario.HorasExtrasDobles, "0.01");
            CampoNumero(builder, 26, "form-group col-md-2", "Horas extras triples",
                formulario.HorasExtrasTriples, v => formulario.HorasExtrasTriples = v, () => formulario.HorasExtrasTriples, "0.01");
            CampoNumero(builder, 27, "form-group col-md-2", "Comisiones",
                formulario.Comisiones, v => formulario.Comisiones = v, () => formulario.Comisiones, "0.01");
            builder.CloseElement();
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "form-row");
            CampoNumero(builder, 30, "form-group col-md-4", "Bonos y premios",
                formulario.Bonos, v => formulario.Bonos = v, () => formulario.Bonos, "0.01");
            CampoNumero(builder, 31, "form-group col-md-4", "Vales de despensa (exento)",
                formulario.ValesDespensa, v => formulario.ValesDespensa = v, () => formulario.ValesDespensa, "0.01");
            CampoNumero(builder, 32, "form-group col-md-2", "Dias de vacaciones pagados",
                formulario.DiasVacacionesPagados, v => formulario.DiasVacacionesPagados = v, () => formulario.DiasVacacionesPagados, null);
            CampoNumero(builder, 33, "form-group col-md-2", "Prima vacacional %",
                formulario.PrimaVacacionalPorcentaje, v => formulario.PrimaVacacionalPorcentaje = v, () => formulario.PrimaVacacionalPorcentaje, "0.01");
            builder.CloseElement();
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "form-row");
            CampoNumero(builder, 36, "form-group col-md-4", "Aguinaldo anual",
                formulario.AguinaldoAnual, v => formulario.AguinaldoAnual = v, () => formulario.AguinaldoAnual, "0.01");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "form-group col-md-8");
            builder.AddMarkupContent(39, "<label>Notas</label>");
            // Bound inline rather than through CampoTexto because the notes need a textarea with a
            // rows attribute.
            builder.OpenComponent<InputTextArea>(40);
            builder.AddAttribute(41, "class", "form-control");
            builder.AddAttribute(42, "rows", "2");
            builder.AddAttribute(43, "Value", formulario.Notas);
            builder.AddAttribute(44, "ValueChanged", EventCallback.Factory.Create<string>(this, v => formulario.Notas = v));
            builder.AddAttribute(45, "ValueExpression", (Expression<Func<string>>)(() => formulario.Notas));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "card mb-3");
            builder.AddMarkupContent(48, "<div class=\"card-header\"><h5 class=\"mb-0\">Deducciones</h5></div>");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "card-body bg-light");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "form-row");
            CampoNumero(builder, 53, "form-group col-md-3", "Prestamos / adelantos",
                formulario.Prestamos, v => formulario.Prestamos = v, () => formulario.Prestamos, "0.01");
            CampoNumero(builder, 54, "form-group col-md-3", "Fondo de ahorro",
                formulario.FondoAhorro, v => formulario.FondoAhorro = v, () => formulario.FondoAhorro, "0.01");
            CampoNumero(builder, 55, "form-group col-md-3", "Credito Infonavit",
                formulario.Infonavit, v => formulario.Infonavit = v, () => formulario.Infonavit, "0.01");
            CampoNumero(builder, 56, "form-group col-md-3", "Otros descuentos",
                formulario.OtrosDescuentos, v => formulario.OtrosDescuentos = v, () => formulario.OtrosDescuentos, "0.01");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "card-footer text-right");
            // Declared type button so that clicking it resets the form without triggering a
            // submit.
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "type", "button");
            builder.AddAttribute(61, "class", "btn btn-outline-secondary btn-sm mr-2");
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LimpiarFormulario));
            builder.AddMarkupContent(63, "<span class=\"fas fa-undo mr-1\"></span>Limpiar");
            builder.CloseElement();
            // The only submit button; it runs validation and, when that passes, AgregarEmpleado.
            builder.AddMarkupContent(64,
                "<button class=\"btn btn-falcon-primary btn-sm\" type=\"submit\"><span class=\"fas fa-calculator mr-1\"></span>Agregar calculo</button>");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws three summary cards and a table with one row per result, plus a second row for any
        /// result whose MostrarDetalle is set. The totals add up figures that were already rounded
        /// per employee, so they match the sum of the column values shown.
        /// </summary>
        private void RenderResultados(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            // For a single 15,000 salary over 30 days with nothing else, the three cards read
            // 15,000, 1,785.40 and 13,214.60.
            TarjetaTotal(builder, 2, "Total percepciones", "text-primary mb-0", resultados.Sum(x => x.Detalle.TotalPercepciones));
            TarjetaTotal(builder, 3, "Total deducciones", "text-danger mb-0", resultados.Sum(x => x.Detalle.TotalDeducciones));
            TarjetaTotal(builder, 4, "Neto a pagar", "text-success mb-0", resultados.Sum(x => x.Detalle.NetoAPagar));
            builder.CloseElement();

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card mb-3");
            builder.AddMarkupContent(7,
                "<div class=\"card-header\"><div class=\"row align-items-center\"><div class=\"col\"><h5 class=\"mb-0\">Detalle de nomina calculada</h5></div></div></div>");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "card-body p-0");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "table-responsive");
            builder.OpenElement(12, "table");
            builder.AddAttribute(13, "class", "table table-striped table-sm mb-0");
            builder.AddMarkupContent(14,
                "<thead class=\"bg-200 text-900\"><tr><th>Empleado</th><th>Percepciones</th><th>Deducciones</th>" +
                "<th>ISR</th><th>Subsidio</th><th>Neto</th><th></th></tr></thead>");
            builder.OpenElement(15, "tbody");

            // Reusing the same sequence numbers on every iteration is permitted; rows are matched
            // by position since no keys are set.
            foreach (var item in resultados)
            {
                builder.OpenElement(16, "tr");
                builder.OpenElement(17, "td");
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "font-weight-semi-bold");
                builder.AddContent(20, item.Nombre);
                builder.CloseElement();
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "fs--2 text-600");
                // A blank or whitespace RFC or department prints nothing instead of an empty
                // label.
                if (!string.IsNullOrWhiteSpace(item.Rfc))
                {
                    builder.OpenElement(23, "span");
                    builder.AddAttribute(24, "class", "mr-2");
                    builder.AddContent(25, "RFC: ");
                    builder.AddContent(26, item.Rfc);
                    builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(item.Departamento))
                {
                    builder.OpenElement(27, "span");
                    builder.AddContent(28, "Depto: ");
                    builder.AddContent(29, item.Departamento);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(30, "td");
                builder.AddContent(31, FormatoMoneda(item.Detalle.TotalPercepciones));
                builder.CloseElement();
                builder.OpenElement(32, "td");
                builder.AddContent(33, FormatoMoneda(item.Detalle.TotalDeducciones));
                builder.CloseElement();
                builder.OpenElement(34, "td");
                // This column shows the ISR retained after the subsidy, not the calculated ISR
                // listed in the detail row.
                builder.AddContent(35, FormatoMoneda(item.Detalle.IsrRetenido));
                builder.CloseElement();
                builder.OpenElement(36, "td");
                builder.AddContent(37, FormatoMoneda(item.Detalle.SubsidioAplicado));
                builder.CloseElement();
                builder.OpenElement(38, "td");
                builder.AddAttribute(39, "class", "font-weight-semi-bold text-success");
                builder.AddContent(40, FormatoMoneda(item.Detalle.NetoAPagar));
                builder.CloseElement();
                builder.OpenElement(41, "td");
                builder.AddAttribute(42, "class", "text-right");
                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "class", "btn btn-link btn-sm");
                // The lambda captures this iteration's item, so each chevron flips only its own
                // row; the receiver then re-renders and the detail row appears or disappears.
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    item.MostrarDetalle = !item.MostrarDetalle;
                }));
                builder.AddMarkupContent(46, "<span class=\"fas fa-chevron-down\"></span>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The detail row spans all seven header columns and splits into earnings,
                // deductions and totals lists.
                if (item.MostrarDetalle)
                {
                    builder.OpenElement(47, "tr");
                    builder.AddAttribute(48, "class", "bg-100");
                    builder.OpenElement(49, "td");
                    builder.AddAttribute(50, "colspan", "7");
                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "row");

                    builder.OpenElement(53, "div");
                    builder.AddAttribute(54, "class", "col-md-4");
                    builder.AddMarkupContent(55, "<h6 class=\"text-600\">Percepciones</h6>");
                    builder.OpenElement(56, "ul");
                    builder.AddAttribute(57, "class", "list-unstyled fs--2 mb-0");
                    ElementoLista(builder, 58, "Sueldo base: ", FormatoMoneda(item.Detalle.SueldoBase));
                    ElementoLista(builder, 59, "Horas extras dobles: ", FormatoMoneda(item.Detalle.HorasExtrasDobles));
                    ElementoLista(builder, 60, "Horas extras triples: ", FormatoMoneda(item.Detalle.HorasExtrasTriples));
                    ElementoLista(builder, 61, "Comisiones: ", FormatoMoneda(item.Detalle.Comisiones));
                    ElementoLista(builder, 62, "Bonos: ", FormatoMoneda(item.Detalle.Bonos));
                    ElementoLista(builder, 63, "Prima vacacional: ", FormatoMoneda(item.Detalle.PrimaVacacional));
                    ElementoLista(builder, 64, "Aguinaldo proporcional: ", FormatoMoneda(item.Detalle.AguinaldoProporcional));
                    ElementoLista(builder, 65, "Vales de despensa: ", FormatoMoneda(item.Detalle.ValesDespensa));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(66, "div");
                    builder.AddAttribute(67, "class", "col-md-4");
                    builder.AddMarkupContent(68, "<h6 class=\"text-600\">Deducciones</h6>");
                    builder.OpenElement(69, "ul");
                    builder.AddAttribute(70, "class", "list-unstyled fs--2 mb-0");
                    ElementoLista(builder, 71, "IMSS: ", FormatoMoneda(item.Detalle.Imss));
                    ElementoLista(builder, 72, "Infonavit: ", FormatoMoneda(item.Detalle.Infonavit));
                    ElementoLista(builder, 73, "Fondo de ahorro: ", FormatoMoneda(item.Detalle.FondoAhorro));
                    ElementoLista(builder, 74, "Prestamos / adelantos: ", FormatoMoneda(item.Detalle.Prestamos));
                    ElementoLista(builder, 75, "Otros descuentos: ", FormatoMoneda(item.Detalle.OtrosDescuentos));
                    // Listed before the subsidy so it can be compared with the ISR column, which
                    // shows the retained amount.
                    ElementoLista(builder, 76, "ISR calculado: ", FormatoMoneda(item.Detalle.IsrCalculado));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "class", "col-md-4");
                    builder.AddMarkupContent(79, "<h6 class=\"text-600\">Totales</h6>");
                    builder.OpenElement(80, "ul");
                    builder.AddAttribute(81, "class", "list-unstyled fs--2 mb-0");
                    ElementoLista(builder, 82, "Base gravable: ", FormatoMoneda(item.Detalle.BaseGravable));
                    ElementoLista(builder, 83, "Salario diario: ", FormatoMoneda(item.Detalle.SalarioDiario));
                    ElementoLista(builder, 84, "Percepciones gravables: ", FormatoMoneda(item.Detalle.PercepcionesGravables));
                    ElementoLista(builder, 85, "Percepciones exentas: ", FormatoMoneda(item.Detalle.PercepcionesExentas));
                    ElementoLista(builder, 86, "Subsidio aplicado: ", FormatoMoneda(item.Detalle.SubsidioAplicado));
                    ElementoLista(builder, 87, "Neto a pagar: ", FormatoMoneda(item.Detalle.NetoAPagar));
                    // Notes are optional; empty or whitespace notes add no list line.
                    if (!string.IsNullOrWhiteSpace(item.Notas))
                    {
                        ElementoLista(builder, 88, "Notas: ", item.Notas);
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one labelled InputText inside a region, so numbers 0 to 9 are private to each
        /// call and the caller spends one sequence number per field.
        /// </summary>
        private void CampoTexto(RenderTreeBuilder builder, int secuencia, string columna, string etiqueta,
            string valor, Action<string> asignar, Expression<Func<string>> expresion, bool validar = false)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", columna);
            builder.AddMarkupContent(2, $"<label>{etiqueta}</label>");
            builder.OpenComponent<InputText>(3);
            builder.AddAttribute(4, "class", "form-control");
            builder.AddAttribute(5, "Value", valor);
            builder.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<string>(this, asignar));
            builder.AddAttribute(7, "ValueExpression", expresion);
            builder.CloseComponent();
            if (validar)
            {
                // Uses 8 and 9 for the message, after the input's attributes at 3 to 7.
                MensajeValidacion(builder, 8, expresion);
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Same layout as CampoTexto for any type InputNumber supports; a null paso omits the step
        /// attribute, which the integer day fields use.
        /// </summary>
        private void CampoNumero<T>(RenderTreeBuilder builder, int secuencia, string columna, string etiqueta,
            T valor, Action<T> asignar, Expression<Func<T>> expresion, string? paso, bool validar = false)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", columna);
            builder.AddMarkupContent(2, $"<label>{etiqueta}</label>");
            builder.OpenComponent<InputNumber<T>>(3);
            builder.AddAttribute(4, "class", "form-control");
            // Sequence 5 is skipped when there is no step; gaps in sequence numbers are allowed.
            if (paso != null)
            {
                builder.AddAttribute(5, "step", paso);
            }
            builder.AddAttribute(6, "Value", valor);
            builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<T>(this, asignar));
            builder.AddAttribute(8, "ValueExpression", expresion);
            builder.CloseComponent();
            if (validar)
            {
                // Takes 9 and 10, after the attributes that end at 8.
                MensajeValidacion(builder, 9, expresion);
            }
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Attaches a ValidationMessage to the field the expression names; it uses secuencia and
        /// secuencia + 1, so callers must leave both free.
        /// </summary>
        private static void MensajeValidacion<T>(RenderTreeBuilder builder, int secuencia, Expression<Func<T>> expresion)
        {
            builder.OpenComponent<ValidationMessage<T>>(secuencia);
            builder.AddAttribute(secuencia + 1, "For", expresion);
            builder.CloseComponent();
        }

        /// <summary>
        /// One summary card whose CSS class sets the text color; the region lets the caller spend
        /// one number per card.
        /// </summary>
        private static void TarjetaTotal(RenderTreeBuilder builder, int secuencia, string titulo, string clase, decimal total)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-4");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card mb-3");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card-body");
            builder.AddMarkupContent(6, $"<h6 class=\"text-500 mb-1\">{titulo}</h6>");
            builder.OpenElement(7, "h4");
            builder.AddAttribute(8, "class", clase);
            builder.AddContent(9, FormatoMoneda(total));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Both parts are added as text content, so a value such as the free-form notes is
        /// displayed as text and not parsed as markup.
        /// </summary>
        private static void ElementoLista(RenderTreeBuilder builder, int secuencia, string etiqueta, string valor)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "li");
            builder.AddContent(1, etiqueta);
            builder.AddContent(2, valor);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Only reached through OnValidSubmit; copies the identity strings and the computed detail
        /// into a new row before the model is swapped.
        /// </summary>
        private void AgregarEmpleado()
        {
            var detalle = CalcularNominaEmpleado(formulario);
            resultados.Insert(0, new NominaCalculada
            {
                Nombre = formulario.Nombre,
                Rfc = formulario.Rfc,
                Departamento = formulario.Departamento,
                Puesto = formulario.Puesto,
                Notas = formulario.Notas,
                Nss = formulario.Nss,
                Detalle = detalle
            });

            // Must run after the copy above; running it first would store a freshly reset, empty
            // form.
            LimpiarFormulario();
        }

        /// <summary>
        /// The explicit 25 percent premium and 30 days match the property initializers, and the
        /// salary falls back to its 0.01 default, which passes its Range rule. Because EditForm
        /// receives a different Model object, it builds a new EditContext and earlier validation
        /// messages disappear.
        /// </summary>
        private void LimpiarFormulario()
        {
            formulario = new FormularioNomina
            {
                PrimaVacacionalPorcentaje = 25m,
                DiasTrabajados = 30
            };
        }

        /// <summary>
        /// Passes the container id and a suggested file name to the nominaExport.exportToPdf
        /// JavaScript function.
        /// </summary>
        private async Task ExportarPdfAsync()
        {
            // Ignores clicks while an export is still running.
            if (exportandoPdf) return;
            exportandoPdf = true;
            try
            {
                // Local time to the minute, so an export started at 14:05 gets a name ending in
                // _1405, and two exports in the same minute share a name.
                var nombreSugerido = $"Calculo Nomina {DateTime.Now:yyyyMMdd_HHmm}";
                await JS.InvokeVoidAsync("nominaExport.exportToPdf", "calculo-nomina-contenido", nombreSugerido);
            }
            finally
            {
                // Re-enables the button and restores the PDF icon even when the JavaScript call
                // throws; the exception still propagates after this block.
                exportandoPdf = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Derives every figure from one form. The monthly salary becomes a daily rate over a fixed
        /// 30 days, and that rate prices worked days, overtime on an 8-hour day and premium
        /// vacation days. With 15,000 for 30 days and nothing else, the daily rate is 500 and base
        /// pay 15,000. IMSS is 283.41, the taxable base 14,716.59 and ISR 1,501.99, with no
        /// subsidy. Deductions total 1,785.40 and net pay is 13,214.60.
        /// </summary>
        private NominaDetalle CalcularNominaEmpleado(FormularioNomina datos)
        {
            // The divisor stays 30 even for a 31-day period, so 31 days of a 15,000 salary give
            // 15,500 base pay.
            decimal salarioDiario = datos.SalarioMensual / 30m;
            decimal sueldoBase = salarioDiario * datos.DiasTrabajados;

            // The hourly rate is the daily rate over 8, paid twice for double hours and three
            // times for triple hours; at 500 a day that is 62.50 an hour, so 4 double hours add
            // 500 and 2 triple hours add 375.
            decimal horasDobles = (salarioDiario / 8m) * 2m * datos.HorasExtrasDobles;
            decimal horasTriples = (salarioDiario / 8m) * 3m * datos.HorasExtrasTriples;
            // The percentage is entered as 0 to 100, so 25 becomes 0.25, and 6 days at 500 a day
            // give a premium of 750.
            decimal primaVacacional = salarioDiario * datos.DiasVacacionesPagados * (datos.PrimaVacacionalPorcentaje / 100m);
            // Only a twelfth of the yearly bonus enters this period; 12,000 adds 1,000.
            decimal aguinaldoProporcional = datos.AguinaldoAnual / 12m;

            // Every earning except vouchers counts as taxable; vouchers are added only to total
            // earnings, so they raise net pay but never feed IMSS, ISR or the subsidy.
            decimal percepcionesGravables = sueldoBase + horasDobles + horasTriples + datos.Bonos
                                            + datos.Comisiones + primaVacacional + aguinaldoProporcional;
            decimal valesExentos = datos.ValesDespensa;
            decimal totalPercepciones = percepcionesGravables + valesExentos;


//  cálculo de IMSS para trabajador

            decimal deduccionExcedente = Math.Max(0m, sueldoBase - 325.71m * datos.DiasTrabajados) * 0.004m;
            // Like the excess term, these shares use base pay only; overtime, bonuses, commissions
            // and the other taxable items do not affect IMSS.
            decimal deduccionPCDP = sueldoBase * 0.00625m;
            decimal deduccionGMP = sueldoBase * 0.01125m;

            // Rounded once here and reused as is. For 15,000 over 30 days the excess is 15,000
            // minus 9,771.30, times 0.004, giving 20.91; adding 93.75 and 168.75 gives 283.41.
            // When base pay does not exceed the per-day threshold times the days, Math.Max makes
            // the excess term zero.
            decimal imss = RoundCurrency(deduccionExcedente + deduccionPCDP + deduccionGMP);

            // Taxable earnings less IMSS, clamped at zero so CalcularIsr never receives a negative
            // base.
            decimal baseGravable = Math.Max(0m, percepcionesGravables - imss);
            decimal isrCalculado = RoundCurrency(CalcularIsr(baseGravable));
            // The subsidy is looked up on taxable earnings before IMSS, while ISR uses the base
            // after IMSS.
            decimal subsidioRaw = RoundCurrency(CalcularSubsidioEmpleo(percepcionesGravables));
            // The subsidy can cancel ISR but never exceed it, so any surplus is dropped rather
            // than paid. With 5,000 taxable over 30 days, IMSS is 87.50, the base 4,912.50, ISR
            // 280.97 and the raw subsidy 324.87. Only 280.97 is applied and retained ISR is 0.
            decimal subsidioAplicado = Math.Min(isrCalculado, subsidioRaw);
            // The applied subsidy is at most the calculated ISR, so this difference is never
            // negative; the Max only guards it again.
            decimal isrRetenido = Math.Max(0m, isrCalculado - subsidioAplicado);

            // Infonavit, savings fund, loans and other discounts are taken as entered, with no
            // limit relative to earnings.
            decimal totalDeducciones = RoundCurrency(imss + datos.Infonavit + datos.FondoAhorro +
                                                     datos.Prestamos + datos.OtrosDescuentos + isrRetenido);
            // Nothing clamps this, so entered deductions larger than earnings produce a negative
            // net pay.
            decimal netoAPagar = RoundCurrency(totalPercepciones - totalDeducciones);

            // Amounts not yet rounded are rounded to cents here; parts rounded one by one can
            // differ by a cent from a total rounded as a sum.
            return new NominaDetalle
            {
                SalarioDiario = RoundCurrency(salarioDiario),
                SueldoBase = RoundCurrency(sueldoBase),
                HorasExtrasDobles = RoundCurrency(horasDobles),
                HorasExtrasTriples = RoundCurrency(horasTriples),
                Comisiones = RoundCurrency(datos.Comisiones),
                Bonos = RoundCurrency(datos.Bonos),
                PrimaVacacional = RoundCurrency(primaVacacional),
                AguinaldoProporcional = RoundCurrency(aguinaldoProporcional),
                ValesDespensa = RoundCurrency(datos.ValesDespensa),
                PercepcionesGravables = RoundCurrency(percepcionesGravables),
                PercepcionesExentas = RoundCurrency(valesExentos),
                TotalPercepciones = RoundCurrency(totalPercepciones),
                Imss = imss,
                Infonavit = RoundCurrency(datos.Infonavit),
                FondoAhorro = RoundCurrency(datos.FondoAhorro),
                Prestamos = RoundCurrency(datos.Prestamos),
                OtrosDescuentos = RoundCurrency(datos.OtrosDescuentos),
                IsrCalculado = isrCalculado,
                SubsidioAplicado = subsidioAplicado,
                IsrRetenido = RoundCurrency(isrRetenido),
                BaseGravable = RoundCurrency(baseGravable),
                TotalDeducciones = totalDeducciones,
                NetoAPagar = netoAPagar
            };
        }

        /// <summary>
        /// Finds the first bracket whose upper limit is at or above the base, then adds its fixed
        /// fee to its rate times the amount over its lower limit. A base of 10,000 falls in the
        /// bracket starting at 6,332.06, so the result is 371.83 plus 3,667.94 times 0.1088. That
        /// gives 770.90 once the caller rounds.
        /// </summary>
        private static decimal CalcularIsr(decimal baseGravable)
        {
            // Tabla de ISR
            var rangos = new[]
            {
                new TablaIsr(0.01m, 746.04m, 0.00m, 0.0192m),
                new TablaIsr(746.05m, 6332.05m, 14.32m, 0.0640m),
                new TablaIsr(6332.06m, 11128.01m, 371.83m, 0.1088m),
                new TablaIsr(11128.02m, 12935.82m, 893.63m, 0.1600m),
                new TablaIsr(12935.83m, 15487.71m, 1182.88m, 0.1792m),
                new TablaIsr(15487.72m, 31236.49m, 1640.18m, 0.2136m),
                new TablaIsr(31236.50m, 49233.00m, 5004.12m, 0.2352m),
                new TablaIsr(49233.01m, 93993.90m, 9236.89m, 0.3000m),
                new TablaIsr(93993.91m, 125325.20m, 22665.17m, 0.3200m),
                new TablaIsr(125325.21m, 375975.61m, 32691.18m, 0.3400m),
                new TablaIsr(375975.62m, decimal.MaxValue, 117912.32m, 0.3500m)
            };

            // Without this guard a zero base would match the first bracket and yield a small
            // negative amount, minus 0.01 times 0.0192.
            if (baseGravable <= 0m)
            {
                return 0m;
            }

            // Brackets must stay in ascending order because only upper limits are compared; the
            // open-ended last bracket lets First find a match for any positive base.
            var tramo = rangos.First(r => baseGravable <= r.LimiteSuperior);
            var excedente = baseGravable - tramo.LimiteInferior;
            return tramo.CuotaFija + (excedente * tramo.Porcentaje);
        }

        /// <summary>
        /// Returns the flat amount of the first bracket whose upper limit covers the earnings;
        /// anything above 7,113.90 lands in the last bracket and gets zero. For 5,000 the bracket
        /// running from 4,717.20 to 5,335.42 returns 324.87.
        /// </summary>
        private static decimal CalcularSubsidioEmpleo(decimal percepcionesGravables)
        {
            // Tabla de subsidio
            var subsidios = new[]
            {
                new Subsidio(0.01m, 1768.96m, 407.02m),
                new Subsidio(1768.97m, 2653.38m, 406.83m),
                new Subsidio(2653.39m, 3472.84m, 406.62m),
                new Subsidio(3472.85m, 3537.87m, 392.77m),
                new Subsidio(3537.88m, 4446.15m, 382.46m),
                new Subsidio(4446.16m, 4717.19m, 354.23m),
                new Subsidio(4717.20m, 5335.42m, 324.87m),
                new Subsidio(5335.43m, 6224.67m, 294.63m),
                new Subsidio(6224.68m, 7113.90m, 253.54m),
                new Subsidio(7113.91m, decimal.MaxValue, 0m),
            };

            // Zero earnings get no subsidy rather than the first bracket's amount.
            if (percepcionesGravables <= 0m)
            {
                return 0m;
            }

            // As in CalcularIsr, order matters and only upper limits are compared; the lower
            // limits are not read.
            var tramo = subsidios.First(r => percepcionesGravables <= r.LimiteSuperior);
            return tramo.Cuota;
        }

        /// <summary>
        /// Rounds halves away from zero, so 0.005 becomes 0.01, where the default to-even rounding
        /// would give 0.00.
        /// </summary>
        private static decimal RoundCurrency(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Currency format of the shared es-MX culture, so 1501.99 is shown as $1,501.99.
        /// </summary>
        private static string FormatoMoneda(decimal valor) => valor.ToString("C", Cultura);

        /// <summary>
        /// Validated by DataAnnotations on submit; with its defaults a fresh form passes as soon as
        /// a name is entered.
        /// </summary>
        private class FormularioNomina
        {
            [Required(ErrorMessage = "El nombre es obligatorio.")]
            public string Nombre { get; set; } = string.Empty;

            /// <summary>
            /// A decimal is never null, so Required cannot fail here; the Range rule is what
            /// rejects zero and negative salaries.
            /// </summary>
            [Required(ErrorMessage = "El salario mensual es obligatorio.")]
            [Range(0.01, double.MaxValue, ErrorMessage = "Capture un salario mayor a cero.")]
            public decimal SalarioMensual { get; set; } = 0.01m;

            /// <summary>
            /// The day count multiplies the 30-day daily rate, so base pay ranges from 1/30 to
            /// 31/30 of the monthly salary.
            /// </summary>
            [Required(ErrorMessage = "Capture los dias trabajados.")]
            [Range(1, 31, ErrorMessage = "Los dias deben estar entre 1 y 31.")]
            public int DiasTrabajados { get; set; } = 30;

            /// <summary>
            /// Allows 0 to 200 hours per period.
            /// </summary>
            [Range(0, 200, ErrorMessage = "Las horas extras deben ser positivas.")]
            public decimal HorasExtrasDobles { get; set; }

            [Range(0, 200, ErrorMessage = "Las horas extras deben ser positivas.")]
            public decimal HorasExtrasTriples { get; set; }

            /// <summary>
            /// Money fields only forbid negatives; without an ErrorMessage the validator's default
            /// message is shown.
            /// </summary>
            [Range(0d, double.MaxValue)]
            public decimal Bonos { get; set; }

            [Range(0d, double.MaxValue)]
            public decimal Comisiones { get; set; }

            [Range(0d, double.MaxValue)]
            public decimal ValesDespensa { get; set; }

            [Range(0, 30, ErrorMessage = "Los dias de vacaciones deben estar entre 0 y 30.")]
            public int DiasVacacionesPagados { get; set; }

            [Range(0, 100, ErrorMessage = "La prima vacacional debe estar entre 0% y 100%.")]
            public decimal PrimaVacacionalPorcentaje { get; set; } = 25m;

            [Range(0d, double.MaxValue)]
            public decimal AguinaldoAnual { get; set; }

            [Range(0d, double.MaxValue)]
            public decimal Prestamos { get; set; }

            [Range(0d, double.MaxValue)]
            public decimal FondoAhorro { get; set; }

            [Range(0d, double.MaxValue)]
            public decimal Infonavit { get; set; }

            [Range(0d, double.MaxValue)]
            public decimal OtrosDescuentos { get; set; }

            /// <summary>
            /// These strings carry no rules and are only copied into each stored result.
            /// </summary>
            public string Rfc { get; set; } = string.Empty;
            public string Departamento { get; set; } = string.Empty;
            public string Puesto { get; set; } = string.Empty;
            public string Notas { get; set; } = string.Empty;
            public string Nss { get; set; } = string.Empty;
            
        }

        /// <summary>
        /// One stored row: the identity strings captured at submit time, the computed detail and a
        /// display-only flag for the expanded view.
        /// </summary>
        private class NominaCalculada
        {
            public string Nombre { get; set; } = string.Empty;
            public string Rfc { get; set; } = string.Empty;
            public string Departamento { get; set; } = string.Empty;
            public string Puesto { get; set; } = string.Empty;
            public string Nss { get; set; } = string.Empty;
            public string Notas { get; set; } = string.Empty;
            /// <summary>
            /// Starts false, so new rows appear collapsed; the row's chevron button toggles it.
            /// </summary>
            public bool MostrarDetalle { get; set; }
            public NominaDetalle Detalle { get; set; } = new();
        }

        /// <summary>
        /// Results of one calculation, already rounded to cents, read only by the render methods
        /// and the summary cards.
        /// </summary>
        private class NominaDetalle
        {
            public decimal SalarioDiario { get; set; }
            public decimal SueldoBase { get; set; }
            public decimal HorasExtrasDobles { get; set; }
            public decimal HorasExtrasTriples { get; set; }
            public decimal Comisiones { get; set; }
            public decimal Bonos { get; set; }
            public decimal PrimaVacacional { get; set; }
            public decimal AguinaldoProporcional { get; set; }
            public decimal ValesDespensa { get; set; }
            public decimal PercepcionesGravables { get; set; }
            public decimal PercepcionesExentas { get; set; }
            public decimal TotalPercepciones { get; set; }
            public decimal Imss { get; set; }
            public decimal Infonavit { get; set; }
            public decimal FondoAhorro { get; set; }
            public decimal Prestamos { get; set; }
            public decimal OtrosDescuentos { get; set; }
            /// <summary>
            /// Holds the ISR before the subsidy; IsrRetenido holds it after, and only IsrRetenido
            /// enters TotalDeducciones.
            /// </summary>
            public decimal IsrCalculado { get; set; }
            public decimal IsrRetenido { get; set; }
            public decimal SubsidioAplicado { get; set; }
            public decimal BaseGravable { get; set; }
            public decimal TotalDeducciones { get; set; }
            public decimal NetoAPagar { get; set; }
        }

        /// <summary>
        /// One ISR bracket: its lower and upper limits, its fixed fee, and its rate as a fraction
        /// applied to the amount above the lower limit.
        /// </summary>
        private readonly record struct TablaIsr(
            decimal LimiteInferior,
            decimal LimiteSuperior,
            decimal CuotaFija,
            decimal Porcentaje);

        /// <summary>
        /// One subsidy bracket paying a flat amount; only LimiteSuperior is used when selecting a
        /// bracket.
        /// </summary>
        private readonly record struct Subsidio(
            decimal LimiteInferior,
            decimal LimiteSuperior,
            decimal Cuota);
    }
}
