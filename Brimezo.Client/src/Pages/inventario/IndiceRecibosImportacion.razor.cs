/*
 * Renders an admin-only list of import receipts and reloads it from the API when filters are
 * applied. The render tree is built by hand: a card holds a header with the title, a "new" button,
 * a status select and a search box, and a body that shows a spinner, an empty message or a table.
 * OnInitializedAsync and the search button both go through Cargar. Cargar turns the current
 * EstadoFiltro and Busqueda into query parameters and replaces Recibos. Changing the select or the
 * text box only updates those fields; nothing is fetched until Buscar runs. Row buttons and the
 * "new" button navigate to the receipt's own page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.CampoTexto;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.inventario
{
    /// <summary>
    /// Access needs the "admin" role, and the page is reachable at /recibos-importacion.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/recibos-importacion")]
    public class IndiceRecibosImportacion : ComponentBase
    {
        [Inject] NavigationManager navigationManager { get; set; }
        [Inject] IRepositorio repositorio { get; set; }

        /// <summary>
        /// Starts true so the first render, which happens before the initial load finishes, shows
        /// the spinner instead of the empty-list message.
        /// </summary>
        private bool Cargando = true;
        private string EstadoFiltro { get; set; } = "";
        /// <summary>
        /// Starts null; Cargar treats null, empty and whitespace alike and adds no buscar parameter
        /// for them.
        /// </summary>
        private string Busqueda { get; set; }
        /// <summary>
        /// Starts as an empty list so RenderContenido can read Count before any response arrives.
        /// </summary>
        private List<ReciboImportacionResumenDTO> Recibos { get; set; } = new();

        /// <summary>
        /// Header and body are passed to the card as separate RenderFragments, so each method
        /// numbers its own frames. The numbers only need to stay fixed and rise in source order
        /// within a single builder.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)RenderCabecera);
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(80);
                tarjeta.AddComponentParameter(81, "Class", "card-body p-0");
                tarjeta.AddAttribute(82, "ChildContent", (RenderFragment)RenderContenido);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Only writes EstadoFiltro and Busqueda through the bindings; the list does not change
        /// until the search button calls Buscar.
        /// </summary>
        private void RenderCabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "row align-items-center");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col");
            builder.OpenComponent<Texto>(10);
            builder.AddComponentParameter(11, "Typo", Typo.h5);
            builder.AddComponentParameter(12, "Class", "mb-0");
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(t => t.AddContent(14, "Recibos de Importación")));
            builder.CloseComponent();
            builder.OpenComponent<Texto>(16);
            builder.AddComponentParameter(17, "Typo", Typo.normal);
            builder.AddComponentParameter(18, "Class", "fs--1 text-500 mb-0");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(t => t.AddContent(20, "Paquetería registrada en almacén antes de la recepción formal")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "col-auto");
            builder.OpenComponent<Boton>(24);
            builder.AddComponentParameter(25, "Class", "btn btn-primary btn-sm");
            builder.AddComponentParameter(26, "ButtonType", ButtonType.Button);
            // Clicking runs Nuevo, which only navigates and sends no data.
            builder.AddComponentParameter(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Nuevo));
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<Icono>(29);
                b.AddComponentParameter(30, "Icon", "fa fa-plus mr-1");
                b.CloseComponent();
                b.AddContent(31, "Nuevo recibo");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "form-row mt-3 align-items-center");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "col-6 col-sm-3 col-md-2");
            builder.OpenElement(37, "select");
            builder.AddAttribute(38, "class", "form-control form-control-sm");
            // FormatValue gives the select its current value, so a re-render keeps the chosen
            // option.
            builder.AddAttribute(39, "value", BindConverter.FormatValue(EstadoFiltro));
            // The binder writes the option's value string straight into EstadoFiltro.
            // SetUpdatesAttributeName tells the renderer that this event updates "value", which
            // keeps the DOM and the field in sync.
            builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, valor => EstadoFiltro = valor, EstadoFiltro));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value");
            builder.AddContent(43, "Todos");
            builder.CloseElement();
            builder.OpenElement(45, "option");
            // These strings are sent to the API unchanged as the estado parameter, for example
            // "&estado=0".
            builder.AddAttribute(46, "value", "0");
            builder.AddContent(47, "Pendiente");
            builder.CloseElement();
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value", "1");
            builder.AddContent(51, "En revisión");
            builder.CloseElement();
            builder.OpenElement(53, "option");
            builder.AddAttribute(54, "value", "2");
            builder.AddContent(55, "Procesado");
            builder.CloseElement();
            builder.OpenElement(57, "option");
            builder.AddAttribute(58, "value", "3");
            builder.AddContent(59, "Rechazado");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "col-12 col-sm-5 col-md-4");
            builder.OpenComponent<CampoTexto<string>>(63);
            builder.AddComponentParameter(64, "Placeholder", "Buscar por guía o transportista");
            // Inmediato is passed as true, and ValueChanged writes each new value into Busqueda,
            // but no request is made until Buscar runs.
            builder.AddComponentParameter(65, "Inmediato", true);
            builder.AddComponentParameter(66, "Value", Busqueda);
            builder.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Busqueda = valor));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "col-auto");
            builder.OpenComponent<Boton>(71);
            builder.AddComponentParameter(72, "Class", "btn btn-falcon-default btn-sm");
            builder.AddComponentParameter(73, "ButtonType", ButtonType.Button);
            // Triggers Cargar with whatever filter and search text are held at that moment.
            builder.AddComponentParameter(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Buscar));
            builder.AddAttribute(75, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<Icono>(76);
                b.AddComponentParameter(77, "Icon", "fas fa-search mr-1");
                b.CloseComponent();
                b.AddContent(78, "Buscar");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Chooses one of three views in order: spinner while Cargando, an empty-state message when
        /// Recibos has no items, otherwise the table. Each early return keeps the views exclusive.
        /// </summary>
        private void RenderContenido(RenderTreeBuilder builder)
        {
            if (Cargando)
            {
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "p-3");
                builder.OpenComponent<BarraProgresivaCircular>(85);
                builder.AddComponentParameter(86, "IsLoading", true);
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            // After a failed first load, Recibos is still the initial empty list, so a failure
            // also shows this message.
            if (Recibos.Count == 0)
            {
                builder.AddMarkupContent(87, "<div class=\"p-3 text-500 fs--1\">Aún no hay recibos de importación registrados.</div>");
                return;
            }

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "table-responsive");
            builder.OpenElement(90, "table");
            builder.AddAttribute(91, "class", "table table-sm table-striped table-hover mb-0");
            // The header lists nine columns, the last one empty for the action button; each row
            // below must emit exactly nine cells to match.
            builder.AddMarkupContent(92, "<thead class=\"thead-dark\"><tr><th>Folio</th><th>Fecha</th><th>Guía</th><th>Transportista</th><th class=\"text-right\">Bultos</th><th class=\"text-right\">Paquetes</th><th class=\"text-right\">Fotos</th><th class=\"text-center\">Estado</th><th></th></tr></thead>");
            builder.OpenElement(93, "tbody");
            // No key is set on the rows, so on re-render they are matched by position and reuse
            // the same sequence numbers each time round the loop.
            foreach (var r in Recibos)
            {
                builder.OpenElement(94, "tr");

                builder.OpenElement(95, "td");
                builder.AddContent(96, r.Folio);
                builder.CloseElement();

                builder.OpenElement(98, "td");
                // A custom format string: "/" becomes the current culture's date separator, and HH
                // gives a 24-hour time, for example "05/03/2024 14:30".
                builder.AddContent(99, r.FechaRecepcion.ToString("dd/MM/yyyy HH:mm"));
                builder.CloseElement();

                builder.OpenElement(101, "td");
                // A null, empty or whitespace-only guide number is shown as an em dash rather than
                // a blank cell.
                builder.AddContent(102, string.IsNullOrWhiteSpace(r.NumeroGuia) ? "—" : r.NumeroGuia);
                builder.CloseElement();

                builder.OpenElement(104, "td");
                builder.AddContent(105, string.IsNullOrWhiteSpace(r.Transportista) ? "—" : r.Transportista);
                builder.CloseElement();

                builder.OpenElement(107, "td");
                builder.AddAttribute(108, "class", "text-right");
                builder.AddContent(109, r.Bultos);
                builder.CloseElement();

                builder.OpenElement(111, "td");
                builder.AddAttribute(112, "class", "text-right");
                builder.AddContent(113, r.CantidadPaquetes);
                builder.CloseElement();

                builder.OpenElement(115, "td");
                builder.AddAttribute(116, "class", "text-right");
                builder.AddContent(117, r.CantidadFotos);
                builder.CloseElement();

                builder.OpenElement(119, "td");
                builder.AddAttribute(120, "class", "text-center");
                // Writes into this same builder, which is why RenderEstado uses numbers 121–136,
                // between this cell's 120 and the next cell's 138.
                RenderEstado(builder, r.Estado);
                builder.CloseElement();

                builder.OpenElement(138, "td");
                builder.AddAttribute(139, "class", "text-right");
                builder.OpenComponent<Boton>(140);
                builder.AddComponentParameter(141, "Class", "btn btn-falcon-default btn-sm");
                builder.AddComponentParameter(142, "ButtonType", ButtonType.Button);
                // The foreach variable is a fresh variable for each pass, so each lambda keeps its
                // own row's ReciboImportacionId.
                builder.AddComponentParameter(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ver(r.ReciboImportacionId)));
                builder.AddAttribute(144, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenComponent<Icono>(145);
                    b.AddComponentParameter(146, "Icon", "fas fa-eye mr-1");
                    b.CloseComponent();
                    b.AddContent(147, "Ver");
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Maps each of the four statuses to a chip with its own colour class and label. A value
        /// outside these cases writes nothing, leaving the status cell empty.
        /// </summary>
        private static void RenderEstado(RenderTreeBuilder builder, EstadoReciboImportacion estado)
        {
            switch (estado)
            {
                case EstadoReciboImportacion.Pendiente:
                    builder.OpenComponent<Chips>(121);
                    builder.AddComponentParameter(122, "Class", "badge badge rounded-capsule d-block badge-soft-warning");
                    builder.AddAttribute(123, "ChildContent", (RenderFragment)(c => c.AddContent(124, "Pendiente")));
                    builder.CloseComponent();
                    break;
                case EstadoReciboImportacion.EnRevision:
                    builder.OpenComponent<Chips>(125);
                    builder.AddComponentParameter(126, "Class", "badge badge rounded-capsule d-block badge-soft-primary");
                    builder.AddAttribute(127, "ChildContent", (RenderFragment)(c => c.AddContent(128, "En revisión")));
                    builder.CloseComponent();
                    break;
                case EstadoReciboImportacion.Procesado:
                    builder.OpenComponent<Chips>(129);
                    builder.AddComponentParameter(130, "Class", "badge badge rounded-capsule d-block badge-soft-success");
                    builder.AddAttribute(131, "ChildContent", (RenderFragment)(c => c.AddContent(132, "Procesado")));
                    builder.CloseComponent();
                    break;
                case EstadoReciboImportacion.Rechazado:
                    builder.OpenComponent<Chips>(133);
                    builder.AddComponentParameter(134, "Class", "badge badge rounded-capsule d-block badge-soft-danger");
                    builder.AddAttribute(135, "ChildContent", (RenderFragment)(c => c.AddContent(136, "Rechazado")));
                    builder.CloseComponent();
                    break;
            }
        }

        /// <summary>
        /// The first render happens when this await yields, and Cargando is still true then; a
        /// second render follows when the load completes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Cargar();
        }

        /// <summary>
        /// Builds the query from the current fields. For example, EstadoFiltro "1" and Busqueda "
        /// ABC 12 " give "api/ReciboImportacion?top=50&amp;estado=1&amp;buscar=ABC%2012". It then
        /// replaces Recibos only on a successful, non-null response.
        /// </summary>
        private async Task Cargar()
        {
            // Matters on later calls from Buscar: the event handler renders once the handler first
            // yields, so the spinner shows while the request is pending.
            Cargando = true;
            var url = "api/ReciboImportacion?top=50";
            if (!string.IsNullOrEmpty(EstadoFiltro))
                url += $"&estado={EstadoFiltro}";
            if (!string.IsNullOrWhiteSpace(Busqueda))
                url += $"&buscar={Uri.EscapeDataString(Busqueda.Trim())}";
            var result = await repositorio.Get<List<ReciboImportacionResumenDTO>>(url);
            // On error, or with no body, the previous Recibos is kept, so the table keeps showing
            // the last successful result.
            if (!result.Error && result.Response != null)
                Recibos = result.Response;
            // Reset even when the response was an error, so the page leaves the spinner state
            // either way.
            Cargando = false;
        }

        /// <summary>
        /// Reloads with the current filters; the event callback triggers the render once this
        /// completes.
        /// </summary>
        private async Task Buscar()
        {
            await Cargar();
        }

        private void Nuevo()
        {
            // A relative path, resolved against the app's base URI.
            navigationManager.NavigateTo("recibo-importacion/nuevo");
        }

        /// <summary>
        /// Opens one receipt's page, using the Guid taken from the row's DTO.
        /// </summary>
        private void Ver(Guid id)
        {
            navigationManager.NavigateTo($"recibo-importacion/{id}");
        }
    }
}
