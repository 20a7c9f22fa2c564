/*
 * Shows one journal entry read-only. OnInitializedAsync loads a PolizaContableDetallesDTO for the
 * route id, and BuildRenderTree shows loading text until that model is set. After that it renders
 * two cards: a header with the entry's number, date, type and concept, and a table of movement
 * lines followed by totals. The small static helpers AgregarColumna, AgregarTexto and AgregarCelda
 * emit the repeated column, text and cell markup. A NotFound response redirects to the creation
 * page; any other error shows the response body and leaves the loading text in place.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;
using System.Globalization;
using System.Net;

namespace Brimezo.Client.Pages.polizas
{
    /// <summary>
    /// The :guid constraint means a URL whose last segment is not a Guid never reaches this page.
    /// </summary>
    [Route("/poliza-detalles/{PolizaContableId:guid}")]
    public class DetallePoliza : ComponentBase
    {
        /// <summary>
        /// Stays null until a load succeeds; BuildRenderTree treats null as "still loading".
        /// </summary>
        private PolizaContableDetallesDTO model;

        [Parameter] public Guid PolizaContableId { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The first render runs while the awaited fetch is still pending, so model is null
            // here; if the load fails it stays null and the page keeps showing this text.
            if (model == null)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }

            builder.OpenComponent<Card>(1);
            builder.AddComponentParameter(2, "Class", "card mb-3");
            // Casting the method group yields a RenderFragment that the Card invokes with its own
            // builder, so the sequence numbers inside RenderEncabezado start again at 0.
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderEncabezado);
            builder.CloseComponent();

            builder.OpenComponent<Card>(4);
            builder.AddComponentParameter(5, "Class", "card mb-3");
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)RenderMovimientos);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the header card: a decorative background image, then a form-row of three columns
        /// holding number and date, type, and concept.
        /// </summary>
        private void RenderEncabezado(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardMedia>(0);
            builder.AddComponentParameter(1, "Class", "bg-holder d-none d-lg-block bg-card");
            builder.AddComponentParameter(2, "Image", "../assets/img/illustrations/corner-4.png");
            builder.AddComponentParameter(3, "Style", "opacity: 0.7;");
            builder.CloseComponent();

            builder.OpenComponent<CardCabecera>(4);
            builder.AddComponentParameter(5, "Class", "card-header");
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(0, "div");
                cabecera.AddAttribute(1, "class", "form-row");

                AgregarColumna(cabecera, columna =>
                {
                    // A null class leaves the heading without a Class parameter; see AgregarTexto.
                    AgregarTexto(columna, Typo.h5, null, texto =>
                    {
                        texto.AddMarkupContent(0, "Detalle de Póliza: #");
                        texto.AddContent(1, model.PolizaContable.NumeroPoliza);
                    });
                    // Fecha is read through .Value, so a date must be present; the pattern gives
                    // month/day/year, then a 12-hour clock with the current culture's AM/PM
                    // designator.
                    AgregarTexto(columna, Typo.body2, "fs--1",
                        texto => texto.AddContent(0, model.PolizaContable.Fecha.Value.ToString("MM/dd/yyyy h:mm tt")));
                });

                AgregarColumna(cabecera, columna =>
                {
                    AgregarTexto(columna, Typo.normal, "text-primary", texto => texto.AddContent(0, "Tipo:"));
                    AgregarTexto(columna, Typo.body2, "fs--1",
                        texto => texto.AddContent(0, model.PolizaContable.Tipodepoliza.ToString()));
                });

                AgregarColumna(cabecera, columna =>
                {
                    AgregarTexto(columna, Typo.normal, "text-primary", texto => texto.AddContent(0, "Concepto:"));
                    AgregarTexto(columna, Typo.body2, "fs--1",
                        texto => texto.AddContent(0, model.PolizaContable.Concepto));
                });

                cabecera.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the body card: one table row per movement, then a small right-aligned table with
        /// the two sums.
        /// </summary>
        private void RenderMovimientos(RenderTreeBuilder builder)
        {
            // A fixed en-US format makes "C" render the same in every browser culture, e.g. 1234.5
            // becomes $1,234.50.
            var formato = new CultureInfo("en-US").NumberFormat;

            builder.OpenComponent<CardContenido>(0);
            builder.AddComponentParameter(1, "Class", "card-body");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenElement(0, "div");
                contenido.AddAttribute(1, "class", "table-responsive fs--1");
                contenido.OpenElement(2, "table");
                contenido.AddAttribute(3, "class", "table table-striped border-bottom");
                // The static header goes in as one markup block; its seven columns match, in
                // order, the seven cells each row adds below.
                contenido.AddMarkupContent(4,
                    "<thead class=\"bg-200 text-900\"><tr>" +
                    "<th class=\"border-0 text-center\">#</th>" +
                    "<th class=\"border-0\">Cuenta</th>" +
                    "<th class=\"border-0 text-center\">Nombre</th>" +
                    "<th class=\"border-0 text-right\">Cargo</th>" +
                    "<th class=\"border-0 text-right\">Abono</th>" +
                    "<th class=\"border-0 text-right\">Referencia</th>" +
                    "<th class=\"border-0 text-right\">Concepto</th>" +
                    "</tr></thead>");
                contenido.OpenElement(5, "tbody");
                // Every iteration reuses the same sequence numbers, which the renderer allows for
                // loops; rows are matched by position when the list changes.
                foreach (PolizaconMovimiento movimiento in model.PolizaContable.Movimientos)
                {
                    // Here poliza is the movement's MovimientoPoliza, not the entry itself; all
                    // cell values come from it.
                    var poliza = movimiento.MovimientoPoliza;
                    contenido.OpenElement(6, "tr");
                    AgregarCelda(contenido, "align-middle text-center", poliza.NumeroMoviemiento);

                    // The account number is written inline rather than through AgregarCelda
                    // because it sits inside an h6 within the cell.
                    contenido.OpenElement(7, "td");
                    contenido.AddAttribute(8, "class", "align-middle");
                    contenido.OpenElement(9, "h6");
                    contenido.AddAttribute(10, "class", "mb-0 text-nowrap");
                    contenido.AddContent(11, poliza.CuentasContables.Numero);
                    contenido.CloseElement();
                    contenido.CloseElement();

                    AgregarCelda(contenido, "align-middle text-center", poliza.CuentasContables.Nombre);
                    AgregarCelda(contenido, "align-middle text-right", poliza.Cargo.ToString("C", formato));
                    AgregarCelda(contenido, "align-middle text-right", poliza.Abono.ToString("C", formato));
                    AgregarCelda(contenido, "align-middle text-right", poliza.Referencia);
                    AgregarCelda(contenido, "align-middle text-right", poliza.Concepto);
                    contenido.CloseElement();
                }
                // These three closes end tbody, table and the responsive div, in that order.
                contenido.CloseElement();
                contenido.CloseElement();
                contenido.CloseElement();

                // The totals block is a separate table pushed to the right edge by
                // justify-content-end.
                contenido.OpenElement(12, "div");
                contenido.AddAttribute(13, "class", "row no-gutters justify-content-end");
                contenido.OpenElement(14, "div");
                contenido.AddAttribute(15, "class", "col-auto");
                contenido.OpenElement(16, "table");
                contenido.AddAttribute(17, "class", "table table-sm table-borderless fs--1 text-right");

                contenido.OpenElement(18, "tr");
                contenido.AddMarkupContent(19, "<th class=\"text-900\">Subtotal:</th>");
                contenido.OpenElement(20, "td");
                contenido.AddAttribute(21, "class", "font-weight-semi-bold");
                // Subtotal sums Abono over all movements, e.g. credits of 100 and 50 give $150.00;
                // an empty list sums to 0 and shows $0.00.
                contenido.AddContent(22, model.PolizaContable.Movimientos.Sum(x => x.MovimientoPoliza.Abono).ToString("C", formato));
                contenido.CloseElement();
                contenido.CloseElement();

                contenido.OpenElement(23, "tr");
                contenido.AddAttribute(24, "class", "border-top");
                contenido.AddMarkupContent(25, "<th class=\"text-900\">Total:</th>");
                contenido.OpenElement(26, "td");
                contenido.AddAttribute(27, "class", "font-weight-semi-bold");
                // Total sums Cargo over the same movements, with the same formatting and the same
                // zero result for an empty list.
                contenido.AddContent(28, model.PolizaContable.Movimientos.Sum(x => x.MovimientoPoliza.Cargo).ToString("C", formato));
                contenido.CloseElement();
                contenido.CloseElement();

                contenido.CloseElement();
                contenido.CloseElement();
                contenido.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps a fragment in col-sm-4 and form-group divs; three such columns fill the 12-unit
        /// grid row from the sm breakpoint up.
        /// </summary>
        private static void AgregarColumna(RenderTreeBuilder builder, RenderFragment contenido)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-sm-4");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-group");
            builder.AddContent(4, contenido);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Class is passed only when clase is not null, so for null the Texto component receives no
        /// Class parameter at all rather than a null one.
        /// </summary>
        private static void AgregarTexto(RenderTreeBuilder builder, Typo typo, string clase, RenderFragment contenido)
        {
            builder.OpenComponent<Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            if (clase != null)
            {
                builder.AddComponentParameter(2, "Class", clase);
            }
            builder.AddComponentParameter(3, "ChildContent", contenido);
            builder.CloseComponent();
        }

        /// <summary>
        /// AddContent with an object renders its string form as text, so values such as Referencia
        /// are escaped and never parsed as markup.
        /// </summary>
        private static void AgregarCelda(RenderTreeBuilder builder, string clase, object valor)
        {
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", clase);
            builder.AddContent(2, valor);
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            await CargarDetallePoliza();
        }

        /// <summary>
        /// Both outcomes end with model either set or still null; the framework renders again after
        /// OnInitializedAsync completes either way.
        /// </summary>
        private async Task CargarDetallePoliza()
        {
            var httpResponse = await repositorio.Get<PolizaContableDetallesDTO>($"api/PolizaContable/{PolizaContableId}");
            if (httpResponse.Error)
            {
                // A missing entry sends the user to the creation page, and model stays null.
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("/crear-poliza");
                }
                else
                {
                    var mensajeError = await httpResponse.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                model = httpResponse.Response;
            }
        }
    }
}
