/*
 * Lists journal entries in a card holding a header with a "new" link and a table, and lets each
 * row be viewed, edited or deleted. The whole render tree is built by hand: BuildRenderTree nests
 * RenderCabecera and RenderTabla inside the card, and the table calls RenderEncabezados for the
 * header and RenderFila for each entry. A row's "Borrar" menu item runs BorrarPoliza for that
 * row's entry. BorrarPoliza asks for confirmation, sends a DELETE request, and on success uses the
 * table reference captured during rendering to refresh the table.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;
using Componentes = Brimezo.Client.BrimezoBlazor.Componentes;

namespace Brimezo.Client.Pages.polizas
{
    /// <summary>
    /// Only users in the admin role can open this page, which the router serves at /indice-polizas.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/indice-polizas")]
    public class Indice_Polizas : ComponentBase
    {
        /// <summary>
        /// The header texts appear in this order and must line up with the six data cells that
        /// RenderFila emits in the same order; the seventh cell, for row actions, has no header.
        /// </summary>
        private static readonly string[] Encabezados =
        {
            "Concepto", "Folio", "Fecha", "Total 1", "Total 2", "Diferencia"
        };

        /// <summary>
        /// The table receives whatever list this property holds each time RenderTabla runs.
        /// </summary>
        public List<PolizaContable> ListaPolizas { get; set; }

        /// <summary>
        /// Assigned by the reference capture in RenderTabla once the table has rendered.
        /// BorrarPoliza uses it to refresh the rows after a delete.
        /// </summary>
        private Componentes.Tabla.TablaDiseño<PolizaContable> TablaPoliza { get; set; }

        [Inject] private IJSRuntime JS { get; set; }

        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Sequence numbers are fixed literals so Blazor's diff can match frames between renders.
        /// Each nested RenderFragment lambda starts its own numbering again, which is why low
        /// numbers repeat inside them.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var respuesta = await repositorio.Get<List<PolizaContable>>("api/PolizaContable");
            if (respuesta.Error)
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            else
                ListaPolizas = respuesta.Response;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Componentes.Card.Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<Componentes.Card.CardCabecera>(3);
                card.AddAttribute(4, "Class", "card-header");
                card.AddAttribute(5, "ChildContent", (RenderFragment)RenderCabecera);
                card.CloseComponent();
                card.AddMarkupContent(6, "\n    ");
                card.OpenComponent<Componentes.Card.CardContenido>(7);
                card.AddAttribute(8, "Class", "card-body p-0");
                card.AddAttribute(9, "ChildContent", (RenderFragment)RenderTabla);
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Header row with two columns: a title column and an auto-width column holding the link to
        /// crear-poliza.
        /// </summary>
        private void RenderCabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            builder.OpenComponent<Componentes.Tipografia.Texto>(4);
            builder.AddAttribute(5, "Typo", Typo.h5);
            builder.AddAttribute(6, "Class", "mb-2");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(titulo => titulo.AddMarkupContent(8, "Pólizas")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n            ");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col-auto d-sm-block");
            builder.OpenComponent<Componentes.Enlace.Enlace>(12);
            builder.AddAttribute(13, "Class", "btn btn-falcon-default btn-sm");
            builder.AddAttribute(14, "Href", "crear-poliza");
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenComponent<Componentes.Icono.Icono>(16);
                enlace.AddAttribute(17, "Icon", "fas fa-plus");
                enlace.AddAttribute(18, "data-fa-transform", "shrink-3 down-2");
                enlace.CloseComponent();
                enlace.AddMarkupContent(19, "\n                    ");
                enlace.OpenComponent<Componentes.Tipografia.Texto>(20);
                enlace.AddAttribute(21, "Typo", Typo.normal);
                enlace.AddAttribute(22, "Class", "d-none d-sm-inline-block ml-1");
                enlace.AddAttribute(23, "ChildContent", (RenderFragment)(texto => texto.AddContent(24, " Nueva")));
                enlace.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Hands the table its data, its header fragment and a per-entry row template. The table
        /// supplies each PolizaContable to RenderFila.
        /// </summary>
        private void RenderTabla(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Componentes.Tabla.TablaDiseño<PolizaContable>>(0);
            builder.AddAttribute(1, "Items", ListaPolizas);
            builder.AddAttribute(2, "Cabecera", (RenderFragment)RenderEncabezados);
            builder.AddAttribute(3, "Filas", (RenderFragment<PolizaContable>)RenderFila);
            // Stores the table component instance after it renders, so TablaPoliza stays unset
            // until the first render has finished.
            builder.AddComponentReferenceCapture(4, referencia => TablaPoliza = (Componentes.Tabla.TablaDiseño<PolizaContable>)referencia);
            builder.CloseComponent();
        }

        /// <summary>
        /// Every loop pass reuses sequence numbers 0 to 2, which Blazor accepts inside a loop; the
        /// headers are matched by their position.
        /// </summary>
        private void RenderEncabezados(RenderTreeBuilder builder)
        {
            foreach (var encabezado in Encabezados)
            {
                builder.OpenElement(0, "th");
                builder.AddAttribute(1, "class", "sort pr-1 align-middle");
                builder.AddContent(2, encabezado);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Returns a fragment that closes over poliza, so the links and the delete callback in this
        /// row refer to that row's entry.
        /// </summary>
        private RenderFragment RenderFila(PolizaContable poliza) => fila =>
        {
            // Currency cells always use en-US number formatting, whatever the browser culture. For
            // example, 1234.5 renders as $1,234.50.
            var formato = new CultureInfo("en-US").NumberFormat;

            fila.OpenElement(0, "td");
            fila.AddAttribute(1, "class", "align-middle");
            fila.OpenComponent<Componentes.Enlace.Enlace>(2);
            // This link is absolute, while the dropdown links further down are relative and
            // resolve against the app's base URI.
            fila.AddAttribute(3, "Href", "/poliza-detalles/" + poliza.PolizaContableId.ToString());
            fila.AddAttribute(4, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(5, poliza.Concepto)));
            fila.CloseComponent();
            fila.CloseElement();

            fila.OpenElement(6, "td");
            fila.AddAttribute(7, "class", "align-middle");
            fila.AddContent(8, poliza.NumeroPoliza);
            fila.CloseElement();

            fila.OpenElement(9, "td");
            fila.AddAttribute(10, "class", "align-middle");
            // Formats as a two-digit day, abbreviated month and four-digit year. No culture is
            // passed here, so the month name follows the current culture.
            fila.AddContent(11, poliza.Fecha.Value.ToString("dd MMM yyyy"));
            fila.CloseElement();

            fila.OpenElement(12, "td");
            fila.AddAttribute(13, "class", "align-middle");
            fila.AddContent(14, poliza.Total1.ToString("C", formato));
            fila.CloseElement();

            fila.OpenElement(15, "td");
            fila.AddAttribute(16, "class", "align-middle");
            fila.AddContent(17, poliza.Total2.ToString("C", formato));
            fila.CloseElement();

            fila.OpenElement(18, "td");
            fila.AddAttribute(19, "class", "align-middle");
            // The difference is shown exactly as the model supplies it; this page does not compute
            // it.
            fila.AddContent(20, poliza.Diferencia.ToString("C", formato));
            fila.CloseElement();

            fila.OpenElement(21, "td");
            fila.AddAttribute(22, "class", "py-2 align-middle white-space-nowrap");
            // The actions cell holds a dropdown whose trigger is an ellipsis icon.
            fila.OpenComponent<Componentes.Desplegable.Desplegable<string>>(23);
            fila.AddAttribute(24, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
            fila.AddAttribute(25, "ClassDropdown", "dropdown text-sans-serif");
            fila.AddAttribute(26, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            fila.AddAttribute(27, "InitialTip", (RenderFragment)(tip =>
            {
                tip.OpenComponent<Componentes.Icono.Icono>(28);
                tip.AddAttribute(29, "Icon", "fas fa-ellipsis-h fs--1");
                tip.CloseComponent();
            }));
            fila.AddAttribute(30, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<Componentes.Desplegable.DesplegableLink>(31);
                menu.AddAttribute(32, "Href", "poliza-detalles/" + poliza.PolizaContableId.ToString());
                menu.AddAttribute(33, "ChildContent", (RenderFragment)(texto => texto.AddContent(34, "Ver Detalles")));
                menu.CloseComponent();

                menu.OpenComponent<Componentes.Desplegable.DesplegableLink>(35);
                menu.AddAttribute(36, "Href", "editar-poliza/" + poliza.PolizaContableId.ToString());
                menu.AddAttribute(37, "ChildContent", (RenderFragment)(texto => texto.AddContent(38, "Editar")));
                menu.CloseComponent();

                menu.OpenComponent<Componentes.Desplegable.DesplegableLink>(39);
                // The callback uses this component as its receiver, so the page re-renders once
                // BorrarPoliza finishes. The lambda captures this row's poliza.
                menu.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarPoliza(poliza)));
                menu.AddAttribute(41, "ChildContent", (RenderFragment)(texto => texto.AddContent(42, "Borrar")));
                menu.CloseComponent();
            }));
            fila.CloseComponent();
            fila.CloseElement();
        };

        /// <summary>
        /// Confirms with the user, deletes through the repository, and then either reports the
        /// failure or refreshes the table.
        /// </summary>
        private async Task BorrarPoliza(PolizaContable poliza)
        {
            string mensaje = "¿Desea borrar este cliente:" + poliza.Concepto + "?";
            // Awaits the user's choice as a bool. Declining ends the method without a request.
            var confirmar = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);

            if (confirmar)
            {
                // Sends a DELETE request addressed by the entry's id.
                var httpResponse = await repositorio.Delete($"/api/PolizaContable/{poliza.PolizaContableId}");
                // Every error response, whatever its cause, produces the same related-movements
                // message; the response body is not read.
                if (httpResponse.Error)
                {
                    await mostrarMensajes.MostrarMensajeError("Si desea borrar esta póliza, primero elimine sus movimientos relacionados!!");
                }
                else
                {
                    ListaPolizas.Remove(poliza);
                    await TablaPoliza.RefrescarAlBorrar();
                }
            }
        }
    }
}
