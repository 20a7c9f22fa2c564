/*
 * Renders a payment audit page by building its render tree directly in code instead of from
 * markup. The page shows date and search filters, then an error banner if there is one, then
 * summary cards and a payments table once a result has loaded. Cargar asks the repository for the
 * audit of the chosen date range and stores the reply in Resultado. The table reads
 * PagosFiltrados, which is derived on every access from Resultado, SoloAlertas and Busqueda, so
 * typing or ticking the checkbox re-filters the loaded data without a new request. Cargar runs
 * once on initialization and again each time the button is clicked.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using System.Globalization;
using System.Linq.Expressions;

namespace Brimezo.Client.Pages.CuentasXCobrar
{
    /// <summary>
    /// The component has no markup file, so every element, attribute and child fragment comes from
    /// BuildRenderTree and its helpers below.
    /// </summary>
    [Route("/auditoria-pagos")]
    public class AuditoriaPagos : ComponentBase
    {
        [Inject]
        private NavigationManager navigationManager { get; set; } = null!;
        [Inject]
        private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Moneda always formats with this culture, so amounts look the same whatever culture the
        /// browser uses.
        /// </summary>
        private readonly CultureInfo CulturaMx = new("es-MX");

        /// <summary>
        /// With this default and FechaFin set to today, the first load in OnInitializedAsync covers
        /// the current month up to today.
        /// </summary>
        private DateTime FechaInicio = new(DateTime.Today.Year, DateTime.Today.Month, 1);
        private DateTime FechaFin = DateTime.Today;
        /// <summary>
        /// Updated on every keystroke by the oninput binder. It only filters payments that are
        /// already loaded and never triggers a request.
        /// </summary>
        private string Busqueda = string.Empty;
        private bool SoloAlertas;
        /// <summary>
        /// True while Cargar is waiting for the server. It disables the button and shows the
        /// spinner.
        /// </summary>
        private bool Cargando;
        /// <summary>
        /// Cleared at the start of every Cargar. It is set either by the date check or by a failed
        /// request, and it renders as a red alert above the results.
        /// </summary>
        private string? Error;
        /// <summary>
        /// Stays null until the first successful load, and is set back to null after any failed
        /// request, which hides the summary and the table.
        /// </summary>
        private AuditoriaPagosRespuestaDTO? Resultado;

        /// <summary>
        /// Null Resultado yields an empty sequence. The sequence is lazy, so each enumeration in
        /// RenderCabecera and RenderPagos runs both filters again over all loaded payments. The
        /// alerts filter comes first, then the text match.
        /// </summary>
        private IEnumerable<PagoFacturaAuditoriaDTO> PagosFiltrados =>
            (Resultado?.Pagos ?? [])
                .Where(p => !SoloAlertas || p.Alertas.Any())
                .Where(CoincideBusqueda);

        /// <summary>
        /// Sequence numbers are fixed constants, and each helper uses its own hundred-block: 100s
        /// filters, 200s date fields, 300s summary, and so on. Keep them stable and unique within a
        /// block when editing so the renderer's diffing keeps matching elements.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0,
                "<div class=\"d-flex flex-wrap align-items-center justify-content-between mb-3\">" +
                "<div><h4 class=\"mb-1\">Auditoría de pagos recibidos</h4>" +
                "<p class=\"text-600 mb-0\">Cruza cada pago con sus facturas de Brimezo y con el REP timbrado.</p></div>" +
                "<a class=\"btn btn-falcon-default btn-sm mt-2 mt-sm-0\" href=\"cuentasxcobrar\"><i class=\"fas fa-arrow-left mr-1\"></i>Cuentas por cobrar</a></div>");

            builder.OpenComponent<Card>(1);
            builder.AddAttribute(2, "Class", "card mb-3");
            // The Card's ChildContent is a fragment lambda that wraps the filter row in a
            // CardContenido body.
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<CardContenido>(4);
                contenido.AddAttribute(5, "Class", "card-body");
                contenido.AddAttribute(6, "ChildContent", (RenderFragment)RenderFiltros);
                contenido.CloseComponent();
            }));
            builder.CloseComponent();

            // A failed date check returns before touching Resultado, so the previous results stay
            // visible under the message. A failed request clears them.
            if (!string.IsNullOrWhiteSpace(Error))
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "alert alert-danger");
                builder.AddAttribute(9, "role", "alert");
                builder.AddContent(10, Error);
                builder.CloseElement();
            }

            // Resultado is read once so the null check and both render calls use the same
            // instance.
            var resultado = Resultado;
            if (resultado != null)
            {
                RenderResumen(builder, resultado);
                RenderTabla(builder, resultado);
            }
        }

        private void RenderFiltros(RenderTreeBuilder builder)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "form-row align-items-end");

            // Each date field gets its current value, a setter that writes straight back to the
            // field, and an expression naming that field for the input component.
            RenderCampoFecha(builder, "Desde", FechaInicio, valor => FechaInicio = valor, () => FechaInicio);
            RenderCampoFecha(builder, "Hasta", FechaFin, valor => FechaFin = valor, () => FechaFin);

            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "col-sm-6 col-lg-4");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "form-group mb-sm-0");
            builder.AddMarkupContent(106, "<label>Buscar</label>");
            builder.OpenElement(107, "input");
            builder.AddAttribute(108, "class", "form-control form-control-sm");
            builder.AddAttribute(109, "placeholder", "Cliente, RFC, folio o UUID");
            // The next three lines do by hand what an oninput-event binding would generate. The
            // value is formatted by BindConverter, the binder assigns Busqueda on each input
            // event, and SetUpdatesAttributeName marks "value" as changed by that event.
            builder.AddAttribute(110, "value", BindConverter.FormatValue(Busqueda));
            builder.AddAttribute(111, "oninput", EventCallback.Factory.CreateBinder(this, (string valor) => Busqueda = valor, Busqueda));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "col-sm-6 col-lg-2");
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "custom-control custom-checkbox mt-3 mb-2");
            // Value, ValueChanged and ValueExpression are the three parameters a two-way bind on
            // an input component supplies. The ValueChanged callback only assigns SoloAlertas, and
            // the re-render that follows re-filters the table.
            builder.OpenComponent<InputCheckbox>(116);
            builder.AddAttribute(117, "id", "solo-alertas");
            builder.AddAttribute(118, "class", "custom-control-input");
            builder.AddAttribute(119, "Value", SoloAlertas);
            builder.AddAttribute(120, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => SoloAlertas = valor));
            builder.AddAttribute(121, "ValueExpression", (Expression<Func<bool>>)(() => SoloAlertas));
            builder.CloseComponent();
            builder.AddMarkupContent(122, "<label class=\"custom-control-label\" for=\"solo-alertas\">Solo con alertas</label>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "col-sm-6 col-lg-2 text-right");
            builder.OpenElement(125, "button");
            builder.AddAttribute(126, "class", "btn btn-primary btn-sm btn-block");
            // Because the callback targets this component, Blazor renders once when Cargar first
            // awaits, which shows the spinner, and again when it completes.
            builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cargar));
            // A false boolean makes the renderer leave the disabled attribute out entirely.
            builder.AddAttribute(128, "disabled", Cargando);
            if (Cargando)
            {
                builder.AddMarkupContent(129, "<span class=\"spinner-border spinner-border-sm mr-1\" role=\"status\"></span>");
            }
            builder.AddMarkupContent(130, "<span>Revisar pagos</span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Builds one labelled InputDate column. EventCallback.Factory.Create turns the
        /// Action&lt;DateTime&gt; setter into the EventCallback&lt;DateTime&gt; that ValueChanged
        /// expects.
        /// </summary>
        private void RenderCampoFecha(RenderTreeBuilder builder, string etiqueta, DateTime valor,
            Action<DateTime> asignar, Expression<Func<DateTime>> expresion)
        {
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "col-sm-3 col-lg-2");
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "form-group mb-sm-0");
            builder.OpenElement(204, "label");
            builder.AddContent(205, etiqueta);
            builder.CloseElement();
            builder.OpenComponent<InputDate<DateTime>>(206);
            builder.AddAttribute(207, "class", "form-control form-control-sm");
            builder.AddAttribute(208, "Value", valor);
            builder.AddAttribute(209, "ValueChanged", EventCallback.Factory.Create(this, asignar));
            builder.AddAttribute(210, "ValueExpression", expresion);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// These counts come from the server totals in the result, not from PagosFiltrados, so
        /// search and the alerts checkbox never change them. Each risk indicator gets a danger or
        /// warning border only when its count is above zero.
        /// </summary>
        private void RenderResumen(RenderTreeBuilder builder, AuditoriaPagosRespuestaDTO resultado)
        {
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "row mb-3");

            RenderIndicador(builder, "col-6 col-xl", "border-left-primary", "Pagos", resultado.TotalPagos);
            RenderIndicador(builder, "col-6 col-xl", "border-left-success", "Recibido", Moneda(resultado.ImporteRecibido));
            RenderIndicador(builder, "col-6 col-xl mt-3 mt-xl-0",
                resultado.PosiblesDuplicados > 0 ? "border-left-danger" : "border-left-success",
                "Posibles duplicados", resultado.PosiblesDuplicados);
            RenderIndicador(builder, "col-6 col-xl mt-3 mt-xl-0",
                resultado.PagosSinFactura > 0 ? "border-left-warning" : "border-left-success",
                "Sin factura", resultado.PagosSinFactura);
            RenderIndicador(builder, "col-6 col-xl mt-3 mt-xl-0",
                resultado.FacturasSobrepagadas > 0 ? "border-left-danger" : "border-left-success",
                "Facturas sobrepagadas", resultado.FacturasSobrepagadas);

            builder.CloseElement();
        }

        /// <summary>
        /// valor is typed object so counts and already formatted currency strings can share one
        /// helper. AddContent renders it as text.
        /// </summary>
        private static void RenderIndicador(RenderTreeBuilder builder, string columna, string borde, string titulo, object valor)
        {
            builder.OpenElement(400, "div");
            builder.AddAttribute(401, "class", columna);
            builder.OpenElement(402, "div");
            builder.AddAttribute(403, "class", "card h-100 " + borde);
            builder.OpenElement(404, "div");
            builder.AddAttribute(405, "class", "card-body py-3");
            builder.OpenElement(406, "div");
            builder.AddAttribute(407, "class", "text-600 text-uppercase fs--2");
            builder.AddContent(408, titulo);
            builder.CloseElement();
            builder.OpenElement(409, "div");
            builder.AddAttribute(410, "class", "h4 mb-0");
            builder.AddContent(411, valor);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The body fragment is the RenderPagos method group, so the table rows always reflect the
        /// current filters.
        /// </summary>
        private void RenderTabla(RenderTreeBuilder builder, AuditoriaPagosRespuestaDTO resultado)
        {
            builder.OpenComponent<Card>(500);
            builder.AddAttribute(501, "Class", "card mb-3");
            builder.AddAttribute(502, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(503);
                tarjeta.AddAttribute(504, "Class", "card-header d-flex flex-wrap justify-content-between align-items-center");
                tarjeta.AddAttribute(505, "ChildContent", (RenderFragment)(cabecera => RenderCabecera(cabecera, resultado)));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(506);
                tarjeta.AddAttribute(507, "Class", "card-body p-0");
                tarjeta.AddAttribute(508, "ChildContent", (RenderFragment)RenderPagos);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderCabecera(RenderTreeBuilder builder, AuditoriaPagosRespuestaDTO resultado)
        {
            builder.OpenElement(600, "div");
            builder.OpenComponent<Texto>(601);
            builder.AddAttribute(602, "Typo", Typo.h5);
            builder.AddAttribute(603, "Class", "mb-0");
            builder.AddAttribute(604, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(605, "Pagos y facturas")));
            builder.CloseComponent();
            builder.OpenElement(606, "small");
            builder.AddAttribute(607, "class", "text-600");
            // Shows the filtered count beside the server's TotalPagos. For example, with "Solo con
            // alertas" ticked and 7 loaded payments carrying alerts, it reads "7 de " followed by
            // TotalPagos.
            builder.AddContent(608, PagosFiltrados.Count());
            builder.AddContent(609, " de ");
            builder.AddContent(610, resultado.TotalPagos);
            builder.AddContent(611, " pagos visibles");
            builder.CloseElement();
            builder.CloseElement();

            // A static legend for the colors used by the row and badge classes below.
            builder.AddMarkupContent(612,
                "<div class=\"mt-2 mt-sm-0\"><span class=\"badge badge-soft-success mr-1\">Correcto</span>" +
                "<span class=\"badge badge-soft-warning mr-1\">Revisar</span>" +
                "<span class=\"badge badge-soft-danger\">Duplicado / sobrepago</span></div>");
        }

        private void RenderPagos(RenderTreeBuilder builder)
        {
            // One empty state covers both an empty period and filters that exclude every payment.
            if (!PagosFiltrados.Any())
            {
                builder.AddMarkupContent(700,
                    "<div class=\"text-center text-600 py-5\"><i class=\"fas fa-check-circle fa-2x mb-2\"></i>" +
                    "<div>No hay pagos que coincidan con los filtros.</div></div>");
                return;
            }

            builder.OpenElement(701, "div");
            builder.AddAttribute(702, "class", "table-responsive");
            builder.OpenElement(703, "table");
            builder.AddAttribute(704, "class", "table table-hover mb-0 auditoria-table");
            builder.AddMarkupContent(705,
                "<thead class=\"bg-200 text-900\"><tr><th>Pago</th><th>Cliente</th>" +
                "<th class=\"text-right\">Importe</th><th>Facturas aplicadas</th>" +
                "<th>REP</th><th>Resultado</th><th></th></tr></thead>");
            builder.OpenElement(706, "tbody");
            foreach (var pago in PagosFiltrados)
            {
                RenderFilaPago(builder, pago);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderFilaPago(RenderTreeBuilder builder, PagoFacturaAuditoriaDTO pago)
        {
            // A possible duplicate always gets the red row class, even when it has other alerts.
            // Otherwise any alert gives amber, and null leaves the class attribute off.
            builder.OpenElement(800, "tr");
            builder.AddAttribute(801, "class",
                pago.PosibleDuplicado ? "table-danger-soft" : pago.Alertas.Any() ? "table-warning-soft" : null);

            builder.OpenElement(802, "td");
            builder.AddAttribute(803, "class", "text-nowrap align-top");
            builder.OpenElement(804, "strong");
            builder.AddContent(805, "#");
            builder.AddContent(806, pago.FolioPago);
            builder.CloseElement();
            builder.OpenElement(807, "div");
            builder.AddAttribute(808, "class", "text-600 fs--1");
            builder.AddContent(809, pago.FechaPago?.ToString("dd/MM/yyyy HH:mm"));
            builder.CloseElement();
            builder.OpenElement(810, "div");
            builder.AddAttribute(811, "class", "text-600 fs--1");
            builder.AddContent(812, pago.FormaPago);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(813, "td");
            builder.AddAttribute(814, "class", "align-top");
            builder.OpenElement(815, "strong");
            builder.AddContent(816, pago.ClienteNombre);
            builder.CloseElement();
            builder.OpenElement(817, "div");
            builder.AddAttribute(818, "class", "text-600 fs--1");
            builder.AddContent(819, pago.ClienteRfc);
            builder.CloseElement();
            // The bank account line is rendered only when there is a non-blank account.
            if (!string.IsNullOrWhiteSpace(pago.CuentaBancaria))
            {
                builder.OpenElement(820, "div");
                builder.AddAttribute(821, "class", "text-600 fs--1");
                builder.AddContent(822, pago.CuentaBancaria);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(823, "td");
            builder.AddAttribute(824, "class", "text-right text-nowrap align-top font-weight-semi-bold");
            builder.AddContent(825, Moneda(pago.TotalPagado));
            builder.CloseElement();

            builder.OpenElement(826, "td");
            builder.AddAttribute(827, "class", "align-top factura-cell");
            // The "Sin factura" badge appears when no invoice comes from Brimezo's own detail,
            // which includes an empty list. Any REP-only invoices are still listed after it.
            if (!pago.Facturas.Any(f => f.EnDetalleBrimezo))
            {
                builder.AddMarkupContent(828, "<span class=\"badge badge-soft-warning\">Sin factura</span>");
            }
            foreach (var factura in pago.Facturas)
            {
                RenderFactura(builder, pago, factura);
            }
            builder.CloseElement();

            builder.OpenElement(829, "td");
            builder.AddAttribute(830, "class", "align-top rep-cell");
            // Without a REP UUID the column shows Pendiente. With one, it shows Coincide only if
            // every invoice matches the REP. All on an empty invoice list is true, so a REP with
            // no invoices shows Coincide.
            if (!pago.ComplementoPagoUuid.HasValue)
            {
                builder.AddMarkupContent(831, "<span class=\"badge badge-soft-secondary\">Pendiente</span>");
            }
            else
            {
                var coincide = pago.Facturas.All(f => f.CoincideConRep);
                builder.OpenElement(832, "span");
                builder.AddAttribute(833, "class", "badge " + (coincide ? "badge-soft-success" : "badge-soft-warning"));
                builder.AddContent(834, coincide ? "Coincide" : "Diferencia");
                builder.CloseElement();
                builder.OpenElement(835, "div");
                builder.AddAttribute(836, "class", "text-600 fs--1 text-monospace uuid-corto");
                // The tooltip carries the full UUID, while the cell shows only the shortened form
                // from CortarUuid.
                builder.AddAttribute(837, "title", (object?)pago.ComplementoPagoUuid);
                builder.AddContent(838, CortarUuid(pago.ComplementoPagoUuid.Value));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(839, "td");
            builder.AddAttribute(840, "class", "align-top resultado-cell");
            // Every alert line of a payment gets the same icon: a red copy icon when the payment
            // is a possible duplicate, an amber triangle otherwise.
            if (!pago.Alertas.Any())
            {
                builder.AddMarkupContent(841, "<span class=\"badge badge-soft-success\"><i class=\"fas fa-check mr-1\"></i>Correcto</span>");
            }
            else
            {
                foreach (var alerta in pago.Alertas)
                {
                    builder.OpenElement(842, "div");
                    builder.AddAttribute(843, "class", "alerta-linea");
                    builder.OpenElement(844, "i");
                    builder.AddAttribute(845, "class",
                        "fas " + (pago.PosibleDuplicado ? "fa-copy text-danger" : "fa-exclamation-triangle text-warning") + " mr-1");
                    builder.CloseElement();
                    builder.AddContent(846, alerta);
                    builder.CloseElement();
                }
                // The duplicate folios appear only inside the alerts branch, so DuplicadoCon is
                // not shown for a payment with no alerts.
                if (pago.DuplicadoCon.Any())
                {
                    builder.OpenElement(847, "div");
                    builder.AddAttribute(848, "class", "text-danger fs--1 mt-1");
                    builder.AddContent(849, "Coincide con: ");
                    builder.AddContent(850, FoliosDuplicados(pago));
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.OpenElement(851, "td");
            builder.AddAttribute(852, "class", "align-top text-right text-nowrap");
            builder.OpenElement(853, "button");
            builder.AddAttribute(854, "class", "btn btn-falcon-default btn-sm");
            builder.AddAttribute(855, "title", "Abrir pago");
            // The lambda captures this iteration's pago, so each row's button opens its own
            // payment.
            builder.AddAttribute(856, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirPago(pago.PagoId)));
            builder.AddMarkupContent(857, "<i class=\"fas fa-external-link-alt\"></i>");
            builder.CloseElement();
            // The PDF link appears only when a REP exists. Its href is relative, so it resolves
            // against the app's base address and opens in a new tab.
            if (pago.ComplementoPagoUuid.HasValue)
            {
                builder.OpenElement(858, "a");
                builder.AddAttribute(859, "class", "btn btn-falcon-default btn-sm");
                builder.AddAttribute(860, "target", "_blank");
                builder.AddAttribute(861, "href", $"api/PDF/Pago/{pago.PagoId}");
                builder.AddAttribute(862, "title", "Abrir PDF del REP");
                builder.AddContent(863, "PDF");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The invoice block is highlighted when the invoice is overpaid or its amount differs from
        /// the REP. When neither holds, the class is "factura-item " with a trailing space.
        /// </summary>
        private void RenderFactura(RenderTreeBuilder builder, PagoFacturaAuditoriaDTO pago, PagoFacturaAuditoriaDetalleDTO factura)
        {
            builder.OpenElement(900, "div");
            builder.AddAttribute(901, "class",
                "factura-item " + (factura.Sobrepagada || !factura.CoincideConRep ? "factura-alerta" : null));

            builder.OpenElement(902, "div");
            builder.AddAttribute(903, "class", "d-flex flex-wrap align-items-center");
            builder.OpenElement(904, "strong");
            builder.AddContent(905, EtiquetaFactura(factura));
            builder.CloseElement();
            if (!factura.EnDetalleBrimezo)
            {
                builder.AddMarkupContent(906, "<span class=\"badge badge-soft-warning ml-1\">solo REP</span>");
            }
            if (factura.Sobrepagada)
            {
                builder.AddMarkupContent(907, "<span class=\"badge badge-soft-danger ml-1\">sobrepagada</span>");
            }
            builder.CloseElement();

            builder.OpenElement(908, "div");
            builder.AddAttribute(909, "class", "text-600 fs--1 text-monospace");
            builder.AddContent(910, factura.FacturaUuid);
            builder.CloseElement();

            builder.OpenElement(911, "div");
            builder.AddAttribute(912, "class", "fs--1");
            builder.AddContent(913, "Aplicado: ");
            builder.OpenElement(914, "strong");
            builder.AddContent(915, Moneda(factura.ImporteEnBrimezo));
            builder.CloseElement();
            // The REP amount appears only when the payment has a REP, so invoices of payments
            // still pending show just the Brimezo amount.
            if (pago.ComplementoPagoUuid.HasValue)
            {
                builder.OpenElement(916, "span");
                builder.AddAttribute(917, "class", "text-600");
                builder.AddContent(918, " · REP: ");
                builder.AddContent(919, Moneda(factura.ImporteEnRep));
                builder.CloseElement();
            }
            // The invoice total, total applied and balance are shown only when the invoice total
            // is known. A missing SaldoCalculado shows as $0.00 through GetValueOrDefault.
            if (factura.TotalFactura.HasValue)
            {
                builder.OpenElement(920, "span");
                builder.AddAttribute(921, "class", "text-600");
                builder.AddContent(922, " · Factura: ");
                builder.AddContent(923, Moneda(factura.TotalFactura.Value));
                builder.AddContent(924, " · Aplicado total: ");
                builder.AddContent(925, Moneda(factura.TotalAplicado));
                builder.AddContent(926, " · Saldo: ");
                builder.AddContent(927, Moneda(factura.SaldoCalculado.GetValueOrDefault()));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Loads the default month-to-date range as soon as the page opens.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Cargar();
        }

        /// <summary>
        /// Validates the range, fetches the audit and sets either Resultado or Error. Cargando goes
        /// back to false on every path that reaches the try block.
        /// </summary>
        private async Task Cargar()
        {
            Error = null;

            // Equal dates are allowed, giving a single day. For example, Desde 10/03 with Hasta
            // 09/03 sets the message and sends no request.
            if (FechaFin < FechaInicio)
            {
                Error = "La fecha final no puede ser anterior a la fecha inicial.";
                return;
            }

            // Set before the first await so the intermediate render shows the spinner and a
            // disabled button. The finally block clears it even after the early return inside try.
            Cargando = true;
            try
            {
                // Only the date part goes into the query, as yyyy-MM-dd. The range sent is the two
                // calendar days as picked.
                var url = $"api/Pagos/auditoria-facturas?fechaInicio={FechaInicio:yyyy-MM-dd}&fechaFin={FechaFin:yyyy-MM-dd}";
                var respuesta = await repositorio.Get<AuditoriaPagosRespuestaDTO>(url);

                // The response body, if it has text, becomes the message, and a generic session
                // hint is used otherwise. Resultado is cleared so an old table doesn't sit under a
                // new error.
                if (respuesta.Error)
                {
                    var mensaje = await respuesta.GetBody();
                    Error = string.IsNullOrWhiteSpace(mensaje)
                        ? "No fue posible consultar los pagos. Verifica tu sesión e intenta de nuevo."
                        : mensaje;
                    Resultado = null;
                    return;
                }

                Resultado = respuesta.Response;
            }
            catch (Exception ex)
            {
                // Any exception during the request or deserialization is shown with its message,
                // and the table is cleared.
                Error = "No fue posible cargar la auditoría: " + ex.Message;
                Resultado = null;
            }
            finally
            {
                Cargando = false;
            }
        }

        /// <summary>
        /// Blank search matches everything. Otherwise the trimmed text is matched as a
        /// case-insensitive substring of the folio, client name, RFC, REP UUID, or any invoice's
        /// UUID or SerieFolio. Guid.ToString gives lowercase hex with hyphens, so a pasted
        /// uppercase or hyphenated UUID fragment still matches.
        /// </summary>
        private bool CoincideBusqueda(PagoFacturaAuditoriaDTO pago)
        {
            if (string.IsNullOrWhiteSpace(Busqueda))
                return true;

            var texto = Busqueda.Trim();

            return pago.FolioPago.ToString().Contains(texto, StringComparison.OrdinalIgnoreCase)
                || (pago.ClienteNombre?.Contains(texto, StringComparison.OrdinalIgnoreCase) ?? false)
                || (pago.ClienteRfc?.Contains(texto, StringComparison.OrdinalIgnoreCase) ?? false)
                || (pago.ComplementoPagoUuid?.ToString().Contains(texto, StringComparison.OrdinalIgnoreCase) ?? false)
                || pago.Facturas.Any(f =>
                    f.FacturaUuid.ToString().Contains(texto, StringComparison.OrdinalIgnoreCase)
                    || f.SerieFolio.Contains(texto, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// For example, 1234.5 becomes "$1,234.50" under es-MX.
        /// </summary>
        private string Moneda(decimal importe) => importe.ToString("C2", CulturaMx);

        /// <summary>
        /// Uses SerieFolio when it has text and falls back to the generic word "Factura".
        /// </summary>
        private static string EtiquetaFactura(PagoFacturaAuditoriaDetalleDTO factura)
        {
            if (!string.IsNullOrWhiteSpace(factura.SerieFolio))
                return factura.SerieFolio;

            return "Factura";
        }

        /// <summary>
        /// Keeps the first eight hex digits, the group before the first hyphen, and adds an
        /// ellipsis.
        /// </summary>
        private static string CortarUuid(Guid uuid) => uuid.ToString()[..8] + "…";

        /// <summary>
        /// Only called while rendering a row, which happens only when Resultado is set. The lookup
        /// covers all loaded payments, not just the filtered ones, so a duplicate hidden by the
        /// filters still shows as "pago #folio". IDs not in the result fall back to their first
        /// eight characters.
        /// </summary>
        private string FoliosDuplicados(PagoFacturaAuditoriaDTO pago)
        {
            var porId = Resultado!.Pagos.ToDictionary(x => x.PagoId);
            return string.Join(", ", pago.DuplicadoCon
                .Select(id => porId.TryGetValue(id, out var otro) ? $"pago #{otro.FolioPago}" : id.ToString()[..8]));
        }

        /// <summary>
        /// Navigates within the app to that payment's form page.
        /// </summary>
        private void AbrirPago(Guid pagoId)
        {
            navigationManager.NavigateTo($"/formulario-metodopago/{pagoId}");
        }
    }
}
