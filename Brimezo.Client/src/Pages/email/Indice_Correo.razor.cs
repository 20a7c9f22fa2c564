/*
 * Renders an admin-only table of the company's e-mails (api/Correo, which refreshes their delivery state) inside a card. The card header offers a "new" action that
 * points to crear-correo. The card body hands ListadeCorreos to a generic table component, along
 * with a header fragment and a per-row template. ConstruirCabecera supplies the column titles.
 * ConstruirFila builds each row from one Correo and picks the event-time and status cells from the
 * message's status text. Every row ends with a dropdown whose only entry links to that mail's
 * details page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Correos;

namespace Brimezo.Client.Pages.email
{
    /// <summary>
    /// The Authorize attribute limits this routed page to users in the admin role.
    /// </summary>
    [Route("/indice-correo")]
    [Authorize(Roles = "admin")]
    public class Indice_Correo : ComponentBase
    {
        [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }
        /// <summary>
        /// Passed as it stands to the table's Items parameter on every render, so a list assigned
        /// here appears after the next render.
        /// </summary>
        public List<Correo>? ListadeCorreos { get; set; }

        protected override async Task OnInitializedAsync()
        {
            var respuesta = await repositorio.Get<List<Correo>>("api/Correo");
            if (respuesta.Error) await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            else ListadeCorreos = respuesta.Response;
        }

        /// <summary>
        /// Sequence numbers are fixed constants for each call site, not counters. The renderer
        /// matches frames between renders by them, so they must stay the same when the code is
        /// edited and stay distinct within one builder scope.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cardBuilder =>
            {
                cardBuilder.OpenComponent<CardCabeceraAcciones>(3);
                cardBuilder.AddComponentParameter(4, "Titulo", "Correos");
                cardBuilder.AddComponentParameter(5, "AccionesTablaBtn", CardCabeceraAcciones.AccionesTabla.Nuevo);
                cardBuilder.AddComponentParameter(6, "Url", "crear-correo");
                cardBuilder.CloseComponent();

                cardBuilder.OpenComponent<CardContenido>(7);
                cardBuilder.AddComponentParameter(8, "Class", "card-body p-0");
                cardBuilder.AddAttribute(9, "ChildContent", (RenderFragment)(contenidoBuilder =>
                {
                    contenidoBuilder.OpenComponent<TablaDiseño<Correo>>(10);
                    contenidoBuilder.AddComponentParameter(11, "Items", ListadeCorreos);
                    contenidoBuilder.AddComponentParameter(12, "TableHeader", (RenderFragment)ConstruirCabecera);
                    contenidoBuilder.AddComponentParameter(13, "RowTemplate", (RenderFragment<Correo>)ConstruirFila);
                    // An empty fragment gives the table a footer template that renders nothing.
                    contenidoBuilder.AddComponentParameter(14, "TableFooter", (RenderFragment)(pieBuilder => { }));
                    contenidoBuilder.CloseComponent();
                }));
                cardBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Each title goes in as a raw markup frame, so the renderer treats each header cell as
        /// static HTML and does not diff its contents.
        /// </summary>
        private static void ConstruirCabecera(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<th class=\"align-middle sort\">Fecha de Envio</th>");
            builder.AddMarkupContent(1, "<th class=\"align-middle sort\">Asunto</th>");
            builder.AddMarkupContent(2, "<th class=\"align-middle sort\">Destinatario</th>");
            builder.AddMarkupContent(3, "<th class=\"align-middle sort\">Hora de Recibido</th>");
            builder.AddMarkupContent(4, "<th class=\"align-middle sort text-center\">Estado</th>");
        }

        /// <summary>
        /// Returns a fragment that closes over item. The table invokes it once per Correo with its
        /// own builder scope, so numbering inside it starts again at 0.
        /// </summary>
        private static RenderFragment ConstruirFila(Correo item) => builder =>
        {
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "py-2 align-middle");
            // Fecha_envio must have a value here, because .Value on an empty nullable throws
            // InvalidOperationException while the row renders.
            builder.AddContent(2, item.Fecha_envio.Value.ToString("dd-MMM-yyyy"));
            builder.CloseElement();

            builder.OpenElement(3, "td");
            builder.AddAttribute(4, "class", "py-2 align-middle");
            builder.AddContent(5, item.Asunto);
            builder.CloseElement();

            builder.OpenElement(6, "td");
            builder.AddAttribute(7, "class", "py-2 align-middle text-primary");
            builder.AddContent(8, item.Destinatario);
            builder.CloseElement();

            // Status checks are exact, case-sensitive string matches. A value matching none of the
            // three adds neither a time cell nor a status chip. Each branch uses its own sequence
            // range (9–15, 16–23, 24–31), so frames from different branches never share numbers.
            if (item.Estado_Mensajes == "OK")
            {
                // Hora_evento is not read for this status; an empty cell takes the time column's
                // place before the chip.
                builder.AddMarkupContent(9, "<td></td>");
                builder.OpenElement(10, "td");
                builder.AddAttribute(11, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
                builder.OpenComponent<Chips>(12);
                builder.AddComponentParameter(13, "Class", "badge badge rounded-capsule d-block badge-soft-warning");
                builder.AddComponentParameter(14, "Icon", "ml-1 fa fa-arrow-right");
                builder.AddComponentParameter(15, "Text", "Enviado");
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (item.Estado_Mensajes == "delivered")
            {
                // Hora_evento is read as seconds since the Unix epoch, and the result is moved
                // back five hours. For example, 86400 gives 1970-01-02 00:00, which is shown as
                // 01-Jan-1970 19:00:00 plus the current culture's month name and AM/PM designator.
                var horaEntrega = DateTime.UnixEpoch.AddSeconds(item.Hora_evento).AddHours(-5);
                builder.OpenElement(16, "td");
                builder.AddContent(17, horaEntrega.ToString("dd-MMM-yyyy HH:mm:ss tt"));
                builder.CloseElement();
                builder.OpenElement(18, "td");
                builder.AddAttribute(19, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
                builder.OpenComponent<Chips>(20);
                builder.AddComponentParameter(21, "Class", "badge badge rounded-capsule d-block badge-soft-success");
                builder.AddComponentParameter(22, "Icon", "ml-1 fas fa-check");
                builder.AddComponentParameter(23, "Text", "Entregado");
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (item.Estado_Mensajes == "opened")
            {
                // Same time conversion as the delivered branch; only the chip style, icon and text
                // differ.
                var horaApertura = DateTime.UnixEpoch.AddSeconds(item.Hora_evento).AddHours(-5);
                builder.OpenElement(24, "td");
                builder.AddContent(25, horaApertura.ToString("dd-MMM-yyyy HH:mm:ss tt"));
                builder.CloseElement();
                builder.OpenElement(26, "td");
                builder.AddAttribute(27, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
                builder.OpenComponent<Chips>(28);
                builder.AddComponentParameter(29, "Class", "badge badge rounded-capsule d-block badge-soft-info");
                builder.AddComponentParameter(30, "Icon", "ml-1 fa fa-check-circle");
                builder.AddComponentParameter(31, "Text", "Visto");
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Added after the status branches for every row, so each row ends with the actions
            // cell whatever its status.
            builder.OpenElement(32, "td");
            builder.AddAttribute(33, "class", "py-2 align-middle white-space-nowrap");
            builder.OpenComponent<Desplegable<string>>(34);
            builder.AddComponentParameter(35, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
            builder.AddComponentParameter(36, "ClassDropdown", "dropdown text-sans-serif");
            builder.AddComponentParameter(37, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            builder.AddAttribute(38, "InitialTip", (RenderFragment)(tipBuilder =>
            {
                tipBuilder.OpenComponent<Icono>(0);
                tipBuilder.AddComponentParameter(1, "Icon", "fas fa-ellipsis-h fs--1");
                tipBuilder.CloseComponent();
            }));
            builder.AddAttribute(39, "ChildContent", (RenderFragment)(menuBuilder =>
            {
                menuBuilder.OpenComponent<DesplegableLink>(0);
                // Builds the details route from the id; for example, CorreoId 42 gives
                // /detalles-correo/42.
                menuBuilder.AddComponentParameter(1, "Href", "/detalles-correo/" + item.CorreoId.ToString());
                menuBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(linkBuilder =>
                {
                    linkBuilder.AddContent(0, "Ver Detalles");
                }));
                menuBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        };
    }
}
