/*
 * Renders the reports page entirely in C# through a hand-built render tree: a card of colored
 * buttons, two modals that each host an iframe, and an optional monthly-report form. Button clicks
 * only set fields: Id, TipoDeReporte and the visibility flags Ticket, ReporteDelMes and
 * VerFormulario. The re-render that follows each event callback rebuilds the tree and reads those
 * fields to decide what is visible and which backend URL each iframe loads. After the first render
 * the component fetches a customer from the backend and adds it to ListaClientes, which feeds the
 * form's customer selector.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.IFrame;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Reporteador;
using Brimezo.Shared.Models.ClienteModel;
using Microsoft.AspNetCore.WebUtilities;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.Services;
namespace Brimezo.Client.Pages.reportes
{
    [Route("/indice-reportes")]
    public class Indice_Reportes : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Shared by both modals, since the ticket URL and the monthly-report URL each append its
        /// enum name, so each opener sets it before raising its own visibility flag.
        /// </summary>
        private TipoReporte TipoDeReporte;
        private bool VerFormulario = false;
        private bool Ticket = false;
        private bool ReporteDelMes = false;
        /// <summary>
        /// Document id placed in the ticket iframe URL; verTicket sets it right before Ticket
        /// becomes true.
        /// </summary>
        private Guid Id;

        /// <summary>
        /// Fixed ids passed by the panel buttons: IdEmpleado only by the payroll button, IdVenta by
        /// every other ticket button.
        /// </summary>
        Guid IdVenta = Guid.Parse("4996BFE9-EB14-4D10-55A2-08D96F147872");
        Guid IdEmpleado = Guid.Parse("787E12DA-07EF-4E80-DF8F-08D8CC8591CB");
        /// <summary>
        /// The same list instance is handed to Select2 as Data, so entries added after the first
        /// render show up on the next render.
        /// </summary>
        private List<Cliente> ListaClientes { get; set; } = new List<Cliente>();

        /// <summary>
        /// Only stores its arguments and raises Ticket; the modal opens on the re-render Blazor
        /// performs after the button's EventCallback completes. It contains no await, so it
        /// finishes synchronously.
        /// </summary>
        public async Task verTicket(TipoReporte tipoReporte, Guid id)
        {
            Id = id;
            TipoDeReporte = tipoReporte;
            Ticket = true;
        }
        /// <summary>
        /// Bound to the ticket modal's OnClose; the bool that callback carries is ignored and only
        /// the flag is cleared.
        /// </summary>
        private void closeModalTicket()
        {
            Ticket = false;
        }
        /// <summary>
        /// PDF title typed in the form, appended as the last segment of the monthly-report URL;
        /// with an empty title that URL ends in a slash.
        /// </summary>
        string titulo = "";
        public Cliente? ClienteSeleccionado { get; set; }
        /// <summary>
        /// Toggles rather than opens, so a second click on the Formulario button hides the form
        /// again.
        /// </summary>
        public async Task AbrirFormulario()
        {
            VerFormulario = !VerFormulario;
        }
        /// <summary>
        /// Reached from the form's button, so the form is visible here and the toggle hides it
        /// while the monthly-report modal opens. Example: VerFormulario true and ReporteDelMes
        /// false become VerFormulario false, ReporteDelMes true and TipoDeReporte ReporMes.
        /// </summary>
        public async Task GenerarReporte()
        {
            VerFormulario = !VerFormulario;
            TipoDeReporte = TipoReporte.ReporteMensual;
            ReporteDelMes = true;
        }
        private void closeModalReporteDelMes()
        {
            ReporteDelMes = false;
        }


        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                // Runs once, after the first render, so the first frame shows an empty selector.
                HttpResponseWrapper<Cliente> rs = await repositorio.Get<Cliente>("api/Ticket/RfcCliente");
                ListaClientes.Add(rs.Response);
                // OnAfterRender does not trigger another render on its own, so StateHasChanged is
                // needed for the selector to receive the added customer.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Sequence numbers stay fixed per source position so the diff can match frames between
        /// renders. Helpers that emit several frames wrap them in a region, which lets their own
        /// numbering restart at 0 without clashing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderPanelReportes);
            builder.CloseComponent();

            builder.OpenComponent<ModalContent>(3);
            builder.AddAttribute(4, "EsVisible", Ticket);
            builder.AddAttribute(5, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
            builder.AddAttribute(6, "OnClose", EventCallback.Factory.Create<bool>(this, closeModalTicket));
            // The URL is built inside the fragment, so it reflects Id and TipoDeReporte at render
            // time. For example, the payroll button yields /api/Ticket/iframe/{IdEmpleado}/TicketNomina,
            // because enum ToString gives the member name.
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(modal =>
                RenderIFrame(modal, "/api/Ticket/iframe/" + Id.ToString() + "/" + TipoDeReporte.ToString())));
            builder.CloseComponent();

            builder.OpenComponent<ModalContent>(8);
            builder.AddAttribute(9, "EsVisible", ReporteDelMes);
            builder.AddAttribute(10, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
            builder.AddAttribute(11, "OnClose", EventCallback.Factory.Create<bool>(this, closeModalReporteDelMes));
            // Example: a selected customer with Rfc ABC and title Enero gives
            // /api/ticket/RepMes/ABC/ReporteMensual/Enero. ClienteSeleccionado.Rfc is read when this
            // fragment is rendered.
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(modal =>
                RenderIFrame(modal, "/api/ticket/RepMes/" + ClienteSeleccionado?.Rfc + "/" + TipoDeReporte.ToString() + "/" + titulo)));
            builder.CloseComponent();

            // The form card is emitted after both modals and only while VerFormulario is true.
            if (VerFormulario)
            {
                builder.OpenComponent<Card>(13);
                builder.AddAttribute(14, "Class", "card");
                builder.AddAttribute(15, "ChildContent", (RenderFragment)RenderFormulario);
                builder.CloseComponent();
            }
        }

        private void RenderPanelReportes(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(0);
            builder.AddAttribute(1, "Class", "card-header bg-light");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenComponent<Texto>(0);
                cabecera.AddAttribute(1, "Typo", Typo.h5);
                cabecera.AddAttribute(2, "Class", "mb-0");
                cabecera.AddAttribute(3, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, "Reportes & Tickets")));
                cabecera.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<CardContenido>(3);
            builder.AddAttribute(4, "Class", "card-body fs--1");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenElement(0, "div");
                contenido.AddAttribute(1, "class", "row");
                // Each button gets its own region sequence, 2 through 7, so the buttons stay
                // distinct in the diff.
                RenderBoton(contenido, 2, "#3498DB", "fas fa-receipt", " Ticket de Venta", () => verTicket(TipoReporte.TicketVenta, IdVenta));
                RenderBoton(contenido, 3, "#1ABC9C", "fas fa-file-invoice-dollar", " Nomina", () => verTicket(TipoReporte.TicketNomina, IdEmpleado));
                // The two label buttons share a caption and differ only in the report type sent,
                // Etiqueta versus EtiquetaProducto; both pass IdVenta.
                RenderBoton(contenido, 4, "#D4AC0D", "fa fa-barcode", " Ver Ejemplo Etiqueta", () => verTicket(TipoReporte.Etiqueta30_20, IdVenta));
                RenderBoton(contenido, 5, "#BA4A00", "fa fa-barcode", " Ver Ejemplo Etiqueta", () => verTicket(TipoReporte.Etiqueta30_30, IdVenta));
                RenderBoton(contenido, 6, "#717D7E", "fas fa-receipt", " Transacción de Almacen", () => verTicket(TipoReporte.TransaccionAlmacen, IdVenta));
                RenderBoton(contenido, 7, "#F08080", "fab fa-wpforms", " Formulario", AbrirFormulario);
                contenido.CloseElement();
            }));
            builder.CloseComponent();
        }

        private void RenderBoton(RenderTreeBuilder builder, int sequence, string color, string icono, string texto, Func<Task> accion)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-sm-6 col-md-4 mb-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "media position-relative align-items-center mb-2");
            builder.OpenComponent<Boton>(4);
            builder.AddAttribute(5, "Class", "btn btn-sm");
            builder.AddAttribute(6, "Style", "background-color:" + color + "; color:white");
            // Creating the callback with this as receiver makes Blazor re-render this component
            // after accion's task completes. That re-render is what shows the modal or form whose
            // flag accion set.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, accion));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(0);
                contenido.AddAttribute(1, "Icon", icono);
                contenido.CloseComponent();
                contenido.AddContent(2, texto);
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Static and stateless; both modals use it, so both iframes carry the same element id.
        /// </summary>
        private static void RenderIFrame(RenderTreeBuilder builder, string src)
        {
            builder.OpenComponent<IFrame>(0);
            builder.AddAttribute(1, "Id", "ticket");
            builder.AddAttribute(2, "Src", src);
            builder.AddAttribute(3, "Style", "width:100%; height:500px;");
            builder.CloseComponent();
        }

        private void RenderFormulario(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(0);
            builder.AddAttribute(1, "Class", "card-header");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenComponent<Texto>(0);
                cabecera.AddAttribute(1, "Typo", Typo.h5);
                cabecera.AddAttribute(2, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, "Reporte Mensual")));
                cabecera.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<CardContenido>(3);
            builder.AddAttribute(4, "Class", "card-body");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderCamposFormulario);
            builder.CloseComponent();
        }

        private void RenderCamposFormulario(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-4");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group");
            RenderEtiqueta(builder, 6, "titulo", "Título del PDF");
            builder.OpenComponent<CampoTexto<string>>(7);
            builder.AddAttribute(8, "InputType", InputType.Text);
            builder.AddAttribute(9, "Placeholder", "título");
            builder.AddAttribute(10, "Value", titulo);
            // Two-way binding done by hand: Value pushes titulo in, and ValueChanged writes the
            // edited text back.
            builder.AddAttribute(11, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => titulo = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "col-sm-4");
            RenderEtiqueta(builder, 14, "refc", "Rfc");
            builder.OpenComponent<Select2<Cliente>>(15);
            builder.AddAttribute(16, "Placeholder", "Seleccionar");
            builder.AddAttribute(17, "Id", "simple-cliente");
            builder.AddAttribute(18, "Data", ListaClientes);
            // Each customer is displayed by its Rfc.
            builder.AddAttribute(19, "TextExpression", new Func<Cliente, string>(item => item.Rfc));
            builder.AddAttribute(20, "Value", ClienteSeleccionado);
            builder.AddAttribute(21, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, cliente => ClienteSeleccionado = cliente));
            // Tells the component which property is bound, completing the Value/ValueChanged pair
            // the way a bind directive would.
            builder.AddAttribute(22, "ValueExpression", (Expression<Func<Cliente>>)(() => ClienteSeleccionado));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "col-sm-4");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "form-group");
            // Passing null skips the for attribute, since this label sits over a button rather
            // than an input.
            RenderEtiqueta(builder, 27, null, "Generar Reporte");
            builder.AddMarkupContent(28, "<br>");
            builder.OpenComponent<BotonIcono>(29);
            builder.AddAttribute(30, "Class", "btn btn-sm btn-falcon-default");
            builder.AddAttribute(31, "Icon", "fas fa-file");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerarReporte));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Wraps the label in a region so callers can place it at any sequence number. The for
        /// attribute is added only when para is non-null.
        /// </summary>
        private static void RenderEtiqueta(RenderTreeBuilder builder, int sequence, string? para, string texto)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<InputLabel>(0);
            if (para != null)
                builder.AddAttribute(1, "for", para);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

    }
}
