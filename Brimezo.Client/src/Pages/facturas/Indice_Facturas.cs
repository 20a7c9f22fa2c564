/*
 * Shows the user's electronic invoices page by page in a card with search, an issued/received
 * switch, upload and monthly zip export, plus a second card driven by the Facturas metadata list.
 * All loading goes through the injected repository against the api/Xml endpoints, and the three
 * list loaders write the same fields (Comprobantes40, paginaActual, paginasTotales) that both
 * cards' paginators read. Row menus start chains of calls that fetch an invoice, open it in a PDF
 * modal, download its files, create or find its order and hand that order to the cascading
 * ProveedorEstado before navigating, or open an admin-only cancellation modal. The markup is built
 * by hand in BuildRenderTree and helper methods that share one sequence-number space.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.IFrame;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Ordenes;
using System.Globalization;
using System.Net;
using System.Net.Http;
using CFDI4 = Brimezo.Shared.Models.CFDI4;
using CFDI33 = Brimezo.Shared.Models.CFDI33;

namespace Brimezo.Client.Pages.facturas
{

    /// <summary>
    /// The first route leaves Filtro at its default of false; the second takes it from a boolean
    /// URL segment, so a segment such as true starts the page on issued invoices from the first
    /// load.
    /// </summary>
    [Route("/indice-facturas")]
    [Route("/indice-facturas/{Filtro:bool}")]
    public class Indice_Facturas : ComponentBase
    {
        [Inject] private HttpClient http { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private IModalService modal { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }
        /// <summary>
        /// Metadata rows for the second card; TablaFacturas renders an empty table body while this
        /// is null.
        /// </summary>
        public List<Brimezo.Shared.Models.CFDI.CFDImetadata> Facturas;
        [Parameter] public bool Filtro { get; set; }
        [Parameter] public int PaginaURL { get; set; }
        /// <summary>
        /// Shared state supplied by an ancestor component; the order actions store the loaded Orden
        /// here just before navigating to the order detail page, which can then read it.
        /// </summary>
        [CascadingParameter] private ProveedorEstado ProveedorEstado { get; set; }
        /// <summary>
        /// The invoice shown in the PDF modal; VerDetalles replaces it, and EnviarMail and
        /// RegistrarPago read the UUID of its first complement.
        /// </summary>
        CFDI4.Comprobante com = new CFDI4.Comprobante();
        /// <summary>
        /// The invoice fetched by ObtenerComprobante and then posted by GenerarOrden; it must be
        /// set before GenerarOrden runs.
        /// </summary>
        CFDI4.Comprobante comprobante = new CFDI4.Comprobante();
        /// <summary>
        /// The order returned by GenerarOrden; CargarDetalledeOrdenGenerada uses its OrdenId to
        /// reload the full order.
        /// </summary>
        Orden orden = new Orden();
        /// <summary>
        /// Stays null until the first list response arrives; BuildRenderTree shows a progress
        /// spinner instead of the first card while it is null.
        /// </summary>
        public List<CFDI4.Comprobante> Comprobantes40 { get; set; }
        public List<CFDI33.Comprobante> Comprobantes33 { get; set; }
        /// <summary>
        /// Passed to the spinner as IsLoading; GetXml clears it after the first page has been
        /// stored.
        /// </summary>
        private bool Procesando = true;
        /// <summary>
        /// Both paginators read these two values, and every list load overwrites them from the
        /// server's response, not from the requested page.
        /// </summary>
        private int paginaActual { get; set; }
        private int paginasTotales { get; set; }
        /// <summary>
        /// Starts at the current month in yyyy-MM form, the value format an HTML month input
        /// expects, so the picker opens on this month.
        /// </summary>
        private string exportMonthValue = DateTime.Now.ToString("yyyy-MM");
        /// <summary>
        /// True while an export request is running; it disables the export button, swaps its icon
        /// for a spinner and makes extra clicks return at once.
        /// </summary>
        private bool exportandoFacturas;

        /// <summary>
        /// True asks the server for issued invoices and false for received ones; it is sent as the
        /// filtro query value on every list load and on export.
        /// </summary>
        private bool checkbox_emisor = true;

        /// <summary>
        /// The route's Filtro is copied in before the first page is requested, so the first page,
        /// later paging, searches and exports all use the route value.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {

            checkbox_emisor = Filtro;
            // Forces a render before the first await, so the spinner shows while the list request
            // is pending.
            StateHasChanged();
            await GetXml();

            checkbox_emisor = Filtro;
            StateHasChanged();
        }
        /// <summary>
        /// Callback for both paginators: it records the chosen page and reloads it with the current
        /// search text and switch value.
        /// </summary>
        private async Task paginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            await GetXml(pagina);
        }

        /// <summary>
        /// A cleared or blank picker value is ignored, so exportMonthValue keeps the last valid
        /// month and the export never receives an empty period.
        /// </summary>
        private void OnExportMonthChanged(ChangeEventArgs args)
        {
            var value = args?.Value?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                exportMonthValue = value;
            }
        }

        /// <summary>
        /// Downloads one month of invoices, in the current issued/received mode, as a zip. The
        /// outcome is always shown to the user as a message: a file download on success, the
        /// server's text or a default on failure, or the exception text. The busy flag is always
        /// reset in finally.
        /// </summary>
        private async Task ExportarFacturasMensuales()
        {
            // Re-entry guard: a second click that arrives while a request is running returns
            // without starting another request.
            if (exportandoFacturas)
            {
                return;
            }

            // The month input yields yyyy-MM, so appending -01 makes a full date that must parse
            // exactly. A malformed or partial value stops here with an error message and never
            // reaches the server.
            if (string.IsNullOrWhiteSpace(exportMonthValue)
                || !DateTime.TryParseExact($"{exportMonthValue}-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var periodo))
            {
                await mostrarMensajes.MostrarMensajeError("Seleccione un mes válido antes de exportar.");
                return;
            }

            // The flag is set and rendered before the request starts, so the button is already
            // disabled and showing a spinner while the request is awaited.
            exportandoFacturas = true;
            StateHasChanged();

            try
            {
                var month = periodo.Month;
                var year = periodo.Year;
                var emitidas = checkbox_emisor;
                // The export endpoint takes month and year separately. The boolean is lowercased
                // here, so the value is true or false, unlike the list queries, which interpolate
                // the boolean as True or False.
                var endpoint = $"api/Xml/export-mensual?month={month}&year={year}&filtro={emitidas.ToString().ToLowerInvariant()}";

                var response = await http.GetAsync(endpoint);

                if (response.IsSuccessStatusCode)
                {
                    var fileBytes = await response.Content.ReadAsByteArrayAsync();
                    // A successful status with no body is treated as a failure, so no empty zip is
                    // saved.
                    if (fileBytes == null || fileBytes.Length == 0)
                    {
                        await mostrarMensajes.MostrarMensajeError("El archivo exportado está vacío.");
                        return;
                    }

                    // The bytes are passed to the JavaScript download helper as a base64 string
                    // together with the file name and the zip MIME type.
                    var fileBase64 = Convert.ToBase64String(fileBytes);
                    var tipo = emitidas ? "emitidas" : "recibidas";
                    // D2 pads the month to two digits, so month 3 gives
                    // facturas-emitidas-{year}-03.zip in issued mode and
                    // facturas-recibidas-{year}-03.zip in received mode.
                    var fileName = $"facturas-{tipo}-{year}-{month:D2}.zip";

                    await JS.InvokeVoidAsync("mudWindow.downloadFile", fileName, "application/zip", fileBase64);
                    await mostrarMensajes.MostrarMensajeExitoso($"Descarga generada correctamente.");
                    return;
                }

                // A 404 means there are no invoices for the period. The server's body text is
                // shown if it has any, and otherwise a fixed message.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    var message = await response.Content.ReadAsStringAsync();
                    message = string.IsNullOrWhiteSpace(message) ? "No se encontraron facturas para el periodo seleccionado." : message;
                    await mostrarMensajes.MostrarMensajeError(message);
                    return;
                }

                // Any other failure status shows the server's text, or a message that ends with
                // the numeric status code, such as 500.
                var errorMessage = await response.Content.ReadAsStringAsync();
                errorMessage = string.IsNullOrWhiteSpace(errorMessage)
                    ? $"La exportación no se pudo completar. Código: {(int)response.StatusCode}"
                    : errorMessage;

                await mostrarMensajes.MostrarMensajeError(errorMessage);
            }
            catch (Exception ex)
            {
                await mostrarMensajes.MostrarMensajeError($"Ocurrió un error al descargar las facturas: {ex.Message}");
            }
            finally
            {
                // Runs on every path, including the early returns inside try, so the button is
                // always enabled again and re-rendered.
                exportandoFacturas = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Fetches two stored files for the same id, first the .pdf and then the .xml, and passes
        /// each file's name and base64 bytes to the saveAsFile JavaScript function. This produces
        /// two browser downloads, one after the other; a file that is missing or fails to load is
        /// skipped, so the other one still downloads.
        /// </summary>
        public async Task DescargarArchivo(Guid id, string ext)
        {
            var responseHttp = await repositorio.Get<ArchivoMongo>("api/Archivos/" + id.ToString() + ".pdf");

            ArchivoMongo A = responseHttp.Response;

            if (A != null)
                await JS.InvokeAsync<object>("saveAsFile", A.NombreArchivo, Convert.ToBase64String(responseHttp.Response.ArchivoEnBytes));

            responseHttp = await repositorio.Get<ArchivoMongo>("api/Archivos/" + id.ToString() + ".xml");

            A = responseHttp.Response;

            if (A != null)
                await JS.InvokeAsync<object>("saveAsFile", A.NombreArchivo, Convert.ToBase64String(responseHttp.Response.ArchivoEnBytes));
        }

        /// <summary>
        /// Loads one page of invoices for the current switch value and search text and stores the
        /// page data the server reports. Page 1 is the default, so calls with no argument, such as
        /// after a cancellation, return the list to the first page.
        /// </summary>
        protected async Task GetXml(int pagina = 1)
        {

            // An empty search is sent as buscar= instead of being left out. EscapeDataString keeps
            // spaces, ampersands and similar characters in the search text from breaking the
            // query.
            var responseHttp = await repositorio.Get<PaginadorGenerico<CFDI4.Comprobante>>($"api/Xml?pagina={pagina}&filtro={checkbox_emisor}&buscar={Uri.EscapeDataString(TextoBusqueda ?? string.Empty)}");
            var C = responseHttp.Response.Resultado;

            paginaActual = responseHttp.Response.PaginaActual;
            paginasTotales = responseHttp.Response.TotalPaginas;

            // The result is cast rather than converted, so the repository must return a List
            // instance in Resultado.
            Comprobantes40 = (List<CFDI4.Comprobante>)C;

            Procesando = false;
        }

        /// <summary>
        /// Controls the PDF modal; VerDetalles opens it and CerrarPantalla closes it.
        /// </summary>
        public bool VerPdf { get; set; } = false;

        /// <summary>
        /// Loads the full invoice into com for the PDF modal. On a 404 the server's message is
        /// shown. On any other error no message is shown and com keeps its previous value.
        /// </summary>
        private async Task VerDetalles(string UUID)
        {
            var responseHttp = await repositorio.Get<CFDI4.Comprobante>($"api/Xml/{UUID}");

            if (responseHttp.Error)
            {
                if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    await mostrarMensajes.MostrarMensajeError(await responseHttp.GetBody());
                }
            }
            else
            {
                com = responseHttp.Response;
            }
            // The modal opens whatever the outcome, so after a failed fetch it shows the
            // previously loaded invoice, or an empty one if none was loaded.
            VerPdf = true;
        }

        public async Task CerrarPantalla()
        {
            VerPdf = false;
        }

        /// <summary>
        /// Null until the user first types in the search box. Buscar does nothing while it is null,
        /// and the list loaders send it as empty.
        /// </summary>
        string TextoBusqueda;
        /// <summary>
        /// Opens the upload dialog and subscribes to its close event. The handler unsubscribes
        /// itself, so each upload triggers exactly one reload.
        /// </summary>
        private void SubirArchivo()
        {
            modal.Show<SubirArchivoDragDrop>("Subir Archivo");
            modal.OnClose += ModalClosed;
        }
        /// <summary>
        /// This is an event handler rather than an EventCallback, so Blazor does not re-render
        /// afterwards by itself and StateHasChanged is called once page 1 has reloaded.
        /// </summary>
        private async void ModalClosed(ModalResult modalResult)
        {
            modal.OnClose -= ModalClosed;
            await paginaSeleccionada(1);
            StateHasChanged();
        }

        /// <summary>
        /// Runs a search from page 1 with the current switch value. The form submit and the search
        /// button both call it, and it does nothing before any text has been typed.
        /// </summary>
        private async Task Buscar()
        {

            if (TextoBusqueda != null)
            {
                var responseHttp = await repositorio
                    .Get<PaginadorGenerico<CFDI4.Comprobante>>($"api/Xml?buscar={Uri.EscapeDataString(TextoBusqueda)}&filtro={checkbox_emisor}&pagina=1");
                var C = responseHttp.Response.Resultado;

                paginaActual = responseHttp.Response.PaginaActual;
                paginasTotales = responseHttp.Response.TotalPaginas;

                Comprobantes40 = (List<CFDI4.Comprobante>)C;
            }
        }
        /// <summary>
        /// Runs on every keystroke. It only stores the text; no request is sent until Buscar runs.
        /// </summary>
        private async Task ActualizarBusqueda(ChangeEventArgs eventArgs)
        {
            TextoBusqueda = (string)eventArgs.Value;
        }

        /// <summary>
        /// The checkbox change event carries a boolean value. The new mode is copied into Filtro so
        /// the parameter matches the switch, and then the requested page, always 1 from the switch
        /// handler, is loaded.
        /// </summary>
        private async Task CheckChanged(ChangeEventArgs ev,int pagina=1)
        {
            checkbox_emisor = (bool)ev.Value;
            Filtro = checkbox_emisor;
            var responseHttp = await repositorio
                .Get<PaginadorGenerico<CFDI4.Comprobante>>($"api/Xml?pagina={pagina}&filtro={checkbox_emisor}&buscar={Uri.EscapeDataString(TextoBusqueda ?? string.Empty)}");
            var C = responseHttp.Response.Resultado;

            paginaActual = responseHttp.Response.PaginaActual;
            paginasTotales = responseHttp.Response.TotalPaginas;

            Comprobantes40 = (List<CFDI4.Comprobante>)C;
        }

        /// <summary>
        /// First step of order creation: it loads the full invoice by UUID and, on success, passes
        /// it to GenerarOrden.
        /// </summary>
        private async Task ObtenerComprobante(string UUID)
        {
            var responseHttp = await repositorio.Get<CFDI4.Comprobante>($"api/Xml/{UUID}");

            if (responseHttp.Error)
            {
                if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    // On a 404 the user is sent to the detalles-xml route. Other errors show the
                    // server's message.
                    navigationManager.NavigateTo("detalles-xml");
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeError(await responseHttp.GetBody());
                }
            }
            else
            {
                comprobante = responseHttp.Response;
                await GenerarOrden();
            }
        }

        /// <summary>
        /// Posts the loaded invoice to the server, which returns the new order. On success it
        /// reloads that order and navigates to it. On failure only the server's error body is
        /// shown.
        /// </summary>
        private async Task GenerarOrden()
        {
            var httpResponse = await repositorio.Post<CFDI4.Comprobante, Orden>("api/Xml/GenerarOrden", comprobante);

            if (httpResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Orden Creada");
                orden = httpResponse.Response;


                await CargarDetalledeOrdenGenerada();
            }
        }

        /// <summary>
        /// Fetches the created order by id, stores it in the shared ProveedorEstado and opens its
        /// detail page. On a 404 the user goes to the order list instead.
        /// </summary>
        private async Task CargarDetalledeOrdenGenerada()
        {
            var responseHttp = await repositorio.Get<Orden>($"api/Orden/{orden.OrdenId}");
            if (responseHttp.Error)
            {
                if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("/indice-ordenes");
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeError(await responseHttp.GetBody());
                }
            }
            else
            {
                // The order is stored in shared state before navigation, so it is already there
                // when the detail page loads.
                ProveedorEstado.Orden = responseHttp.Response;
                navigationManager.NavigateTo($"/orden-detalles/{ProveedorEstado.Orden.OrdenId}");
            }
        }

        /// <summary>
        /// Looks up the existing order linked to this invoice's UUID. On success it stores the
        /// order in the shared state and navigates to its detail page; on a 404 it shows a fixed
        /// message.
        /// </summary>
        private async Task VerOrdenesdelaFactura(string UUID)
        {
            var responseHttp = await repositorio.Get<Orden>($"api/Orden/OrdenDesdeFolioFactura/{UUID}");
            if (responseHttp.Error)
            {
                if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    await mostrarMensajes.MostrarMensajeError("No se encontró una orden relacionada con esta factura.");
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeError(await responseHttp.GetBody());
                }
            }
            else
            {
                ProveedorEstado.Orden = responseHttp.Response;
                navigationManager.NavigateTo($"/orden-detalles/{ProveedorEstado.Orden.OrdenId}");
            }
        }


        /// <summary>
        /// State for the cancellation modal. The DTO is rebuilt each time the modal opens, so
        /// values from a previous attempt do not carry over.
        /// </summary>
        private bool VerModalCancelarCFDI = false;
        private CancelarCFDIDTO cancelarDTO = new CancelarCFDIDTO();
        /// <summary>
        /// Raw text of the replacement UUID. It is parsed only when the request is submitted, so
        /// partial input is allowed while typing.
        /// </summary>
        private string folioSustitucionStr = string.Empty;
        private bool cancelando = false;

        /// <summary>
        /// The row's UUID must be a valid Guid, or Guid.Parse throws before the modal opens. Motivo
        /// 0 is the placeholder option, which CancelarCFDI rejects until a real reason is chosen.
        /// </summary>
        private void AbrirModalCancelar(string uuid)
        {
            cancelarDTO = new CancelarCFDIDTO { ComprobanteId = Guid.Parse(uuid), Motivo = 0 };
            folioSustitucionStr = string.Empty;
            VerModalCancelarCFDI = true;
        }
        private void CerrarModalCancelar() { VerModalCancelarCFDI = false; }

        /// <summary>
        /// Checks the chosen reason and the replacement UUID, then sends the cancellation with PUT.
        /// On success it closes the modal and reloads page 1 of the list. Exceptions are not caught
        /// here; the busy flag is still reset before they propagate.
        /// </summary>
        private async Task CancelarCFDI()
        {
            // Only values 1 to 4 match the options in the select, so 0, the placeholder, is
            // rejected here.
            if (cancelarDTO.Motivo < 1 || cancelarDTO.Motivo > 4)
            {
                await mostrarMensajes.MostrarMensajeError("Seleccione un motivo de cancelación.");
                return;
            }

            // Reason 1 is the only one that needs a replacement UUID. It must parse as a Guid and
            // must differ from the invoice being cancelled.
            if (cancelarDTO.Motivo == 1)
            {
                if (!Guid.TryParse(folioSustitucionStr, out var sustitucion))
                {
                    await mostrarMensajes.MostrarMensajeError("El UUID del comprobante de sustitución no es válido.");
                    return;
                }

                if (sustitucion == cancelarDTO.ComprobanteId)
                {
                    await mostrarMensajes.MostrarMensajeError("El UUID de sustitución debe ser diferente al CFDI que se cancela.");
                    return;
                }

                cancelarDTO.FolioSustitucion = sustitucion;
            }
            else
            {
                // For every other reason the replacement is cleared, so a UUID typed while reason
                // 1 was selected is never sent.
                cancelarDTO.FolioSustitucion = null;
            }

            // Disables the submit button and shows its spinner before the request is awaited.
            cancelando = true;
            StateHasChanged();
            try
            {
                var httpResponse = await repositorio.Put<CancelarCFDIDTO, CancelarCFDIResultadoDTO>("api/Factura/CancelarCFDI", cancelarDTO);
                if (httpResponse.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
                    return;
                }

                // The server's result message is shown if the response has one, and otherwise a
                // generic confirmation.
                await mostrarMensajes.MostrarMensajeExitoso(httpResponse.Response?.Mensaje ?? "Solicitud de cancelación procesada.");
                VerModalCancelarCFDI = false;
                // Reloads page 1 so the list reflects the cancellation.
                await GetXml();
            }
            finally
            {
                cancelando = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Both navigations take the UUID of the first complement in com, so they rely on
        /// VerDetalles having loaded an invoice. Passing false keeps navigation inside the app
        /// without a full page reload.
        /// </summary>
        private async Task EnviarMail()
        {
            navigationManager.NavigateTo("crearCorreoFactura" + "/" + com.Complemento.FirstOrDefault().TimbreFiscalDigital.UUID, false);

        }

        private async Task RegistrarPago()
        {
            navigationManager.NavigateTo("RegistrarPago" + "/" + com.Complemento.FirstOrDefault().TimbreFiscalDigital.UUID, false);

        }

        /// <summary>
        /// Shared by both tables so they look the same.
        /// </summary>
        private const string ClaseTabla = "table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200";

        /// <summary>
        /// Both tables use this header, so each row must produce exactly ten cells in this order.
        /// </summary>
        private const string EncabezadoTabla = "<thead class=\"bg-200 text-900\"><tr><th class=\"align-middle sort\">Fecha</th>\n                            <th class=\"align-middle sort\">Total</th>\n                            <th class=\"align-middle sort\">Emisor RFC</th>\n                            <th class=\"align-middle sort\">Emisor Nombre</th>\n                            <th class=\"align-middle sort\">Receptor RFC</th>\n                            <th class=\"align-middle sort\">Receptor Nombre</th>\n                            <th class=\"align-middle sort\">Serie</th>\n                            <th class=\"align-middle sort\">Folio</th>\n                            <th class=\"align-middle sort\">Efecto Comprobante</th>\n                            <th class=\"align-middle sort\">Estado Comprobante</th></tr></thead>\n                    ";

        /// <summary>
        /// Whitespace markup placed between the dropdown links.
        /// </summary>
        private const string SeparadorLinks = "\n                                            ";

        /// <summary>
        /// Renders the invoice card, or a spinner while Comprobantes40 is null, then the
        /// cancellation modal, the metadata card and the PDF modal. Every sequence number is a
        /// literal, and the helpers take a base number and use fixed offsets from it, so the
        /// numbers stay stable across renders and never collide.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Comprobantes40 == null)
            {
                builder.OpenComponent<BarraProgresivaCircular>(0);
                builder.AddComponentParameter(1, "IsLoading", Procesando);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<Card>(2);
                builder.AddComponentParameter(3, "Class", "card");
                builder.AddAttribute(4, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(5);
                    tarjeta.AddComponentParameter(6, "Class", "card-header");
                    tarjeta.AddAttribute(7, "ChildContent", (RenderFragment)EncabezadoFacturas);
                    tarjeta.CloseComponent();
                    // Sequence 92 follows the range 5 to 91 used by the header fragment, and the
                    // table fragment uses 96 to 192, so these numbers must stay outside both
                    // ranges.
                    tarjeta.AddMarkupContent(92, "\n        ");
                    tarjeta.OpenComponent<CardContenido>(93);
                    tarjeta.AddComponentParameter(94, "Class", "card-body p-0");
                    tarjeta.AddAttribute(95, "ChildContent", (RenderFragment)TablaComprobantes);
                    tarjeta.CloseComponent();
                    tarjeta.AddMarkupContent(193, "\n        ");
                    // The paginator uses 194 to 200, just before the 201 that follows.
                    AgregarPaginacion(tarjeta, 194);
                }));
                builder.CloseComponent();
            }

            builder.AddMarkupContent(201, "<br>\n\n");

            // The modal is always in the tree, and EsVisible decides whether it is shown. Its
            // content reads cancelarDTO on each render, so changing the reason in the select shows
            // or hides the replacement field.
            builder.OpenComponent<ModalContent>(202);
            builder.AddComponentParameter(203, "EsVisible", VerModalCancelarCFDI);
            builder.AddComponentParameter(204, "Titulo", "Cancelar CFDI");
            builder.AddComponentParameter(205, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
            builder.AddComponentParameter(206, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalCancelar));
            builder.AddAttribute(207, "ChildContent", (RenderFragment)ContenidoModalCancelar);
            builder.CloseComponent();

            builder.AddMarkupContent(258, "\n");

            // The second card shows the Facturas metadata rows and a second paginator bound to the
            // same page fields as the first.
            builder.OpenComponent<Card>(259);
            builder.AddAttribute(260, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(261);
                tarjeta.AddComponentParameter(262, "Class", "card-header");
                // The title helper uses 264 to 268, which is why the next literal is 269.
                tarjeta.AddAttribute(263, "ChildContent", (RenderFragment)(cabecera => AgregarTitulo(cabecera, 264)));
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(269, "\n    ");
                tarjeta.OpenComponent<CardContenido>(270);
                tarjeta.AddComponentParameter(271, "Class", "card-body p-0");
                tarjeta.AddAttribute(272, "ChildContent", (RenderFragment)TablaFacturas);
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(350, "\n        ");
                // This paginator uses 351 to 357, before the 358 that follows.
                AgregarPaginacion(tarjeta, 351);
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(358, "\n\n");

            // The iframe source is built from com.UUID when this renders, so it follows whichever
            // invoice VerDetalles last loaded.
            builder.OpenComponent<ModalContent>(359);
            builder.AddComponentParameter(360, "EsVisible", VerPdf);
            builder.AddComponentParameter(361, "Titulo", "Factura");
            builder.AddComponentParameter(362, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
            builder.AddComponentParameter(363, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarPantalla));
            builder.AddAttribute(364, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<IFrame>(365);
                contenido.AddComponentParameter(366, "Id", "pdfdoc");
                contenido.AddComponentParameter(367, "Src", new Uri(http.BaseAddress, "api/PDF/" + com.UUID.ToString()).ToString());
                contenido.AddComponentParameter(368, "Style", "width:100%; height:500px;");
                contenido.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits an h5 title. It uses sequence numbers from secuencia to secuencia + 4, so a caller
        /// must leave five free numbers, for example 8 to 12 when called with 8.
        /// </summary>
        private void AgregarTitulo(RenderTreeBuilder builder, int secuencia)
        {
            builder.OpenComponent<Texto>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "Typo", Typo.h5);
            builder.AddComponentParameter(secuencia + 2, "Class", "mb-0");
            builder.AddAttribute(secuencia + 3, "ChildContent", (RenderFragment)(texto => texto.AddContent(secuencia + 4, "Facturas")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits the card footer with a paginator wired to paginaSeleccionada. It uses numbers from
        /// secuencia to secuencia + 6, so a base of 194 takes 194 to 200.
        /// </summary>
        private void AgregarPaginacion(RenderTreeBuilder builder, int secuencia)
        {
            builder.OpenComponent<CardAcciones>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "Class", "card-footer border-top d-flex justify-content-center");
            builder.AddAttribute(secuencia + 2, "ChildContent", (RenderFragment)(acciones =>
            {
                acciones.OpenComponent<Paginacion>(secuencia + 3);
                acciones.AddComponentParameter(secuencia + 4, "PaginaActual", paginaActual);
                acciones.AddComponentParameter(secuencia + 5, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, paginaSeleccionada));
                acciones.AddComponentParameter(secuencia + 6, "PaginasTotales", paginasTotales);
                acciones.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits one table cell using three sequence numbers: for example, base 105 takes 105 to
        /// 107, and the next literal in the row is 108.
        /// </summary>
        private static void AgregarCelda(RenderTreeBuilder builder, int secuencia, object contenido)
        {
            builder.OpenElement(secuencia, "td");
            builder.AddAttribute(secuencia + 1, "class", "py-2 align-middle");
            builder.AddContent(secuencia + 2, contenido);
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the header controls: a search form, an upload button, a month picker with an
        /// export button, and the issued/received switch. The numbers 8 to 91 are reserved for this
        /// fragment.
        /// </summary>
        private void EncabezadoFacturas(RenderTreeBuilder builder)
        {
            AgregarTitulo(builder, 8);
            builder.AddMarkupContent(13, "\n            <br>\n            ");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "form-row");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-sm-4");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "form-group");
            builder.OpenElement(20, "form");
            // Submitting the form (pressing Enter in the search box) and clicking the search
            // button both run Buscar.
            builder.AddAttribute(21, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Buscar));
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "input-group mb-3");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "input-group-prepend");
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "btn btn-falcon-default btn-sm");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Buscar));
            builder.AddMarkupContent(29, "<span class=\"fa fa-search\" data-fa-transform=\"shrink-3 down-2\"></span>");
            builder.AddMarkupContent(30, "<span class=\"d-none d-sm-inline-block ml-1\">Buscar</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n                                \n                                ");
            builder.OpenElement(32, "input");
            builder.AddAttribute(33, "type", "search");
            builder.AddAttribute(34, "class", "form-control form-control-sm");
            builder.AddAttribute(35, "value", TextoBusqueda);
            // oninput updates TextoBusqueda on each keystroke, and the value attribute writes it
            // back on re-render.
            builder.AddAttribute(36, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ActualizarBusqueda));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(37, "\n                ");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "col-sm-3");
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "form-group");
            builder.OpenComponent<Boton>(42);
            builder.AddComponentParameter(43, "Class", "btn btn-falcon-default btn-sm mx-2");
            builder.AddComponentParameter(44, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SubirArchivo()));
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(47);
                boton.AddComponentParameter(48, "Icon", "fas fa-upload");
                boton.AddComponentParameter(49, "data-fa-transform", "shrink-3 down-2");
                boton.CloseComponent();
                boton.OpenComponent<Texto>(50);
                boton.AddComponentParameter(51, "Typo", Typo.normal);
                boton.AddComponentParameter(52, "Class", "d-none d-sm-inline-block ml-1");
                boton.AddAttribute(53, "ChildContent", (RenderFragment)(texto => texto.AddContent(54, "Subir Archivo")));
                boton.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(55, "\n                ");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "col-sm-4 col-md-3");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "form-group");
            builder.AddMarkupContent(60, "<label class=\"form-label d-block\">Exportar facturas del mes</label>\n                        ");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "input-group input-group-sm");
            builder.OpenElement(63, "input");
            builder.AddAttribute(64, "type", "month");
            builder.AddAttribute(65, "class", "form-control");
            builder.AddAttribute(66, "value", exportMonthValue);
            // onchange fires only when a month is committed, and OnExportMonthChanged ignores
            // blank values.
            builder.AddAttribute(67, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnExportMonthChanged));
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n                            ");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "input-group-append");
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "class", "btn btn-falcon-default");
            builder.AddAttribute(73, "type", "button");
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportarFacturasMensuales));
            // Rendered as a boolean attribute, so the button has the disabled attribute only while
            // an export is running.
            builder.AddAttribute(75, "disabled", exportandoFacturas);
            if (exportandoFacturas)
            {
                builder.AddMarkupContent(76, "<span class=\"fas fa-spinner fa-spin\"></span>");
            }
            else
            {
                builder.AddMarkupContent(77, "<span class=\"fas fa-file-export\"></span>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(78, "\n                ");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "col-sm-3");
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "form-group");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "custom-control custom-switch");
            builder.OpenElement(85, "input");
            builder.AddAttribute(86, "type", "checkbox");
            builder.AddAttribute(87, "class", "custom-control-input");
            builder.AddAttribute(88, "id", "customSwitch1");
            // The switch always reloads from page 1, whatever page the user is on.
            builder.AddAttribute(89, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CheckChanged(e, 1)));
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n                            ");
            builder.AddMarkupContent(91, "<label class=\"custom-control-label\" for=\"customSwitch1\">Emitidas</label>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders one row per loaded invoice with ten cells and an action menu. Because the
        /// sequence numbers are literals inside the loop, each iteration reuses the same numbers,
        /// which is how Blazor expects repeated content to be built.
        /// </summary>
        private void TablaComprobantes(RenderTreeBuilder builder)
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "falcon-data-table table-responsive");
            builder.OpenElement(98, "table");
            builder.AddAttribute(99, "class", ClaseTabla);
            builder.AddMarkupContent(100, EncabezadoTabla);
            builder.OpenElement(101, "tbody");
            builder.AddAttribute(102, "id", "facturas");
            foreach (var item in Comprobantes40)
            {
                builder.OpenElement(103, "tr");
                builder.AddAttribute(104, "class", "btn-reveal-trigger");
                // The pattern uses the current culture, so month names and the AM/PM designator
                // follow the browser's culture.
                AgregarCelda(builder, 105, item.Fecha.ToString("dd-MMM-yyyy HH:mm:ss tt"));
                builder.AddMarkupContent(108, "\n                                ");
                // The en-US number format fixes the currency output, so 1234.5 renders as
                // $1,234.50 whatever the browser's culture.
                AgregarCelda(builder, 109, item.Total.ToString("C", new CultureInfo("en-US").NumberFormat));
                builder.AddMarkupContent(112, "\n                                ");
                AgregarCelda(builder, 113, item.Emisor.Rfc);
                builder.AddMarkupContent(116, "\n                                ");
                AgregarCelda(builder, 117, item.Emisor.Nombre);
                builder.AddMarkupContent(120, "\n                                ");
                AgregarCelda(builder, 121, item.Receptor.Rfc);
                builder.AddMarkupContent(124, "\n                                ");
                AgregarCelda(builder, 125, item.Receptor.Nombre);
                builder.AddMarkupContent(128, "\n                                ");
                AgregarCelda(builder, 129, item.Serie);
                builder.AddMarkupContent(132, "\n                                ");
                AgregarCelda(builder, 133, item.Folio);
                builder.AddMarkupContent(136, "\n                                ");
                // This ninth cell sits under the Efecto Comprobante heading, and the action menu
                // fills the tenth column, Estado Comprobante.
                AgregarCelda(builder, 137, item.TipoDeComprobante);
                builder.AddMarkupContent(140, "\n                                ");

                builder.OpenElement(141, "td");
                builder.AddAttribute(142, "class", "py-2 align-middle white-space-nowrap");
                builder.OpenComponent<Desplegable<string>>(143);
                builder.AddComponentParameter(144, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
                builder.AddComponentParameter(145, "ClassDropdown", "dropdown text-sans-serif");
                builder.AddComponentParameter(146, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                builder.AddAttribute(147, "InitialTip", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<Icono>(148);
                    tip.AddComponentParameter(149, "Icon", "fas fa-ellipsis-h fs--1");
                    tip.CloseComponent();
                }));
                builder.AddAttribute(150, "ChildContent", (RenderFragment)(menu =>
                {
                    // The UUID comes from the first complement's fiscal stamp and is read when the
                    // menu content renders; each closure below captures the value for its own row.
                    var uuid = item.Complemento.FirstOrDefault().TimbreFiscalDigital.UUID;

                    menu.OpenComponent<DesplegableLink>(151);
                    menu.AddComponentParameter(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalles(uuid.ToString())));
                    menu.AddAttribute(153, "ChildContent", (RenderFragment)(link =>
                    {
                        link.OpenComponent<Imagen>(154);
                        link.AddComponentParameter(155, "Src", "/Img/pdf.png");
                        link.CloseComponent();
                    }));
                    menu.CloseComponent();
                    menu.AddMarkupContent(156, SeparadorLinks);

                    menu.OpenComponent<DesplegableLink>(157);
                    menu.AddComponentParameter(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DescargarArchivo(Guid.Parse(uuid), "")));
                    menu.AddAttribute(159, "ChildContent", (RenderFragment)(link =>
                    {
                        link.OpenComponent<Imagen>(160);
                        link.AddComponentParameter(161, "Src", "/Img/xml.png");
                        link.CloseComponent();
                    }));
                    menu.CloseComponent();
                    menu.AddMarkupContent(162, SeparadorLinks);

                    menu.OpenComponent<DesplegableLink>(163);
                    // Parsing and re-formatting the UUID gives the link the standard hyphenated
                    // lowercase form.
                    menu.AddComponentParameter(164, "Href", "factura-detalle/" + Guid.Parse(uuid).ToString());
                    menu.AddAttribute(165, "ChildContent", (RenderFragment)(link =>
                    {
                        link.OpenComponent<Icono>(166);
                        link.AddComponentParameter(167, "Icon", "fas fa-eye");
                        link.CloseComponent();
                        link.AddContent(168, " Detalle de Factura ");
                    }));
                    menu.CloseComponent();
                    menu.AddMarkupContent(169, SeparadorLinks);

                    menu.OpenComponent<DesplegableLink>(170);
                    menu.AddComponentParameter(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ObtenerComprobante(uuid.ToString())));
                    menu.AddAttribute(172, "ChildContent", (RenderFragment)(link =>
                    {
                        link.OpenComponent<Icono>(173);
                        link.AddComponentParameter(174, "Icon", "fas fa-file-signature");
                        link.CloseComponent();
                        link.AddContent(175, " Generar Orden");
                    }));
                    menu.CloseComponent();
                    menu.AddMarkupContent(176, SeparadorLinks);

                    menu.OpenComponent<DesplegableLink>(177);
                    menu.AddComponentParameter(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerOrdenesdelaFactura(uuid.ToString())));
                    menu.AddAttribute(179, "ChildContent", (RenderFragment)(link =>
                    {
                        link.OpenComponent<Icono>(180);
                        link.AddComponentParameter(181, "Icon", "fas fa-eye");
                        link.CloseComponent();
                        link.AddContent(182, " Ver Orden");
                    }));
                    menu.CloseComponent();
                    menu.AddMarkupContent(183, SeparadorLinks);

                    // The cancel link is shown only to users in the admin role; the authentication
                    // state passed in is not used.
                    menu.OpenComponent<AuthorizeView>(184);
                    menu.AddComponentParameter(185, "Roles", "admin");
                    menu.AddAttribute(186, "Authorized", (RenderFragment<AuthenticationState>)(context => autorizado =>
                    {
                        autorizado.OpenComponent<DesplegableLink>(187);
                        autorizado.AddComponentParameter(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalCancelar(uuid)));
                        autorizado.AddAttribute(189, "ChildContent", (RenderFragment)(link =>
                        {
                            link.OpenComponent<Icono>(190);
                            link.AddComponentParameter(191, "Icon", "fas fa-ban text-danger");
                            link.CloseComponent();
                            link.AddContent(192, " Cancelar CFDI");
                        }));
                        autorizado.CloseComponent();
                    }));
                    menu.CloseComponent();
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
        /// Renders the Facturas metadata rows with the same header as the first table. The literal
        /// empty cells fill the Total, Emisor Nombre and Receptor Nombre columns, so each row still
        /// has ten cells.
        /// </summary>
        private void TablaFacturas(RenderTreeBuilder builder)
        {
            builder.OpenElement(273, "div");
            builder.AddAttribute(274, "class", "falcon-data-table table-responsive");
            builder.OpenElement(275, "table");
            builder.AddAttribute(276, "class", ClaseTabla);
            builder.AddMarkupContent(277, EncabezadoTabla);
            builder.OpenElement(278, "tbody");
            builder.AddAttribute(279, "id", "facturas");
            // When Facturas is null the body stays empty, but the header still renders.
            if (Facturas != null)
            {
                foreach (var item in Facturas)
                {
                    builder.OpenElement(280, "tr");
                    builder.AddAttribute(281, "class", "btn-reveal-trigger");
                    AgregarCelda(builder, 282, item.FechaEmision.ToString("dd-MMM-yyyy HH:mm:ss tt"));
                    builder.AddMarkupContent(285, "\n                                <td class=\"py-2 align-middle\"></td>\n                                ");
                    AgregarCelda(builder, 286, item.RFCEmisor);
                    builder.AddMarkupContent(289, "\n                                <td class=\"py-2 align-middle\"></td>\n                                ");
                    AgregarCelda(builder, 290, item.RFCReceptor);
                    builder.AddMarkupContent(293, "\n                                <td class=\"py-2 align-middle\"></td>\n                                ");

                    builder.OpenElement(294, "td");
                    builder.AddAttribute(295, "class", "py-2 align-middle");
                    builder.AddContent(296, item.Serie);
                    builder.AddContent(297, "?");
                    builder.CloseElement();
                    builder.AddMarkupContent(298, "\n                                ");

                    builder.OpenElement(299, "td");
                    builder.AddAttribute(300, "class", "py-2 align-middle");
                    builder.AddContent(301, item.Folio);
                    builder.AddContent(302, "?");
                    builder.CloseElement();
                    builder.AddMarkupContent(303, "\n                                ");

                    AgregarCelda(builder, 304, item.TipoDeComprobante);
                    builder.AddMarkupContent(307, "\n                                ");

                    builder.OpenElement(308, "td");
                    builder.AddAttribute(309, "class", "py-2 align-middle white-space-nowrap");
                    builder.OpenComponent<Desplegable<string>>(310);
                    builder.AddComponentParameter(311, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
                    builder.AddComponentParameter(312, "ClassDropdown", "dropdown text-sans-serif");
                    builder.AddComponentParameter(313, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                    builder.AddAttribute(314, "InitialTip", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<Icono>(315);
                        tip.AddComponentParameter(316, "Icon", "fas fa-ellipsis-h fs--1");
                        tip.CloseComponent();
                    }));
                    builder.AddAttribute(317, "ChildContent", (RenderFragment)(menu =>
                    {
                        menu.OpenComponent<DesplegableLink>(318);
                        // These actions use ComprobanteId as the UUID, where the first table uses
                        // the fiscal stamp UUID.
                        menu.AddComponentParameter(319, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalles(item.ComprobanteId.ToString())));
                        menu.AddAttribute(320, "ChildContent", (RenderFragment)(link =>
                        {
                            link.OpenComponent<Imagen>(321);
                            link.AddComponentParameter(322, "Src", "/Img/pdf.png");
                            link.CloseComponent();
                        }));
                        menu.CloseComponent();
                        menu.AddMarkupContent(323, SeparadorLinks);

                        menu.OpenComponent<DesplegableLink>(324);
                        menu.AddComponentParameter(325, "Href", "#!");
                        menu.AddAttribute(326, "ChildContent", (RenderFragment)(link =>
                        {
                            link.OpenComponent<Imagen>(327);
                            link.AddComponentParameter(328, "Src", "/Img/xml.png");
                            link.CloseComponent();
                        }));
                        menu.CloseComponent();
                        menu.AddMarkupContent(329, SeparadorLinks);

                        menu.OpenComponent<DesplegableLink>(330);
                        menu.AddComponentParameter(331, "Href", "factura-detalle/" + item.ComprobanteId.ToString());
                        menu.AddAttribute(332, "ChildContent", (RenderFragment)(link =>
                        {
                            link.OpenComponent<Icono>(333);
                            link.AddComponentParameter(334, "Icon", "fas fa-eye");
                            link.CloseComponent();
                            link.AddContent(335, " Detalle de Factura ");
                        }));
                        menu.CloseComponent();
                        menu.AddMarkupContent(336, SeparadorLinks);

                        menu.OpenComponent<DesplegableLink>(337);
                        menu.AddComponentParameter(338, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ObtenerComprobante(item.ComprobanteId.ToString())));
                        menu.AddAttribute(339, "ChildContent", (RenderFragment)(link =>
                        {
                            link.OpenComponent<Icono>(340);
                            link.AddComponentParameter(341, "Icon", "fas fa-file-signature");
                            link.CloseComponent();
                            link.AddContent(342, " Generar Orden");
                        }));
                        menu.CloseComponent();
                        menu.AddMarkupContent(343, SeparadorLinks);

                        menu.OpenComponent<DesplegableLink>(344);
                        menu.AddComponentParameter(345, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerOrdenesdelaFactura(item.ComprobanteId.ToString())));
                        menu.AddAttribute(346, "ChildContent", (RenderFragment)(link =>
                        {
                            link.OpenComponent<Icono>(347);
                            link.AddComponentParameter(348, "Icon", "fas fa-eye");
                            link.CloseComponent();
                            link.AddContent(349, " Ver Orden");
                        }));
                        menu.CloseComponent();
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the cancellation form. The reason select is bound two ways to
        /// cancelarDTO.Motivo, the replacement UUID field appears only for reason 1, and the submit
        /// button runs CancelarCFDI.
        /// </summary>
        private void ContenidoModalCancelar(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(208, "<div class=\"alert alert-warning py-2\">\n        La cancelación se envía únicamente a MultiFacturas. El SAT se consulta después,\n        en modo de solo lectura, para confirmar el estado fiscal.\n    </div>\n    ");

            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "class", "form-group");
            builder.AddMarkupContent(211, "<label class=\"form-label\">UUID a cancelar</label>\n        ");
            builder.OpenElement(212, "input");
            builder.AddAttribute(213, "class", "form-control");
            // Read-only display of the Guid that will be cancelled; the user cannot edit it.
            builder.AddAttribute(214, "value", (object)cancelarDTO.ComprobanteId);
            builder.AddAttribute(215, "readonly");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(216, "\n    ");

            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "form-group mt-3");
            builder.AddMarkupContent(219, "<label class=\"form-label\">Motivo de cancelación</label>\n        ");
            builder.OpenElement(220, "select");
            builder.AddAttribute(221, "class", "form-control");
            // These three calls produce the same binding as @bind: the value is formatted out,
            // onchange parses the selected option back into an int and assigns it, and
            // SetUpdatesAttributeName tells the renderer that the browser changes value itself.
            builder.AddAttribute(222, "value", BindConverter.FormatValue(cancelarDTO.Motivo, culture: null));
            builder.AddAttribute(223, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => cancelarDTO.Motivo = valor, cancelarDTO.Motivo, culture: null));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(224, "option");
            builder.AddAttribute(225, "value", "0");
            builder.AddContent(226, "-- Seleccione --");
            builder.CloseElement();
            builder.AddMarkupContent(227, "\n            ");
            builder.OpenElement(228, "option");
            builder.AddAttribute(229, "value", "1");
            builder.AddMarkupContent(230, "01 - Comprobante emitido con errores con relación");
            builder.CloseElement();
            builder.AddMarkupContent(231, "\n            ");
            builder.OpenElement(232, "option");
            builder.AddAttribute(233, "value", "2");
            builder.AddMarkupContent(234, "02 - Comprobante emitido con errores sin relación");
            builder.CloseElement();
            builder.AddMarkupContent(235, "\n            ");
            builder.OpenElement(236, "option");
            builder.AddAttribute(237, "value", "3");
            builder.AddMarkupContent(238, "03 - No se llevó a cabo la operación");
            builder.CloseElement();
            builder.AddMarkupContent(239, "\n            ");
            builder.OpenElement(240, "option");
            builder.AddAttribute(241, "value", "4");
            builder.AddMarkupContent(242, "04 - Operación nominativa relacionada en la factura global");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Rendered only for reason 1, matching the check in CancelarCFDI that requires a
            // valid, different replacement UUID.
            if (cancelarDTO.Motivo == 1)
            {
                builder.OpenElement(243, "div");
                builder.AddAttribute(244, "class", "form-group mt-3");
                builder.AddMarkupContent(245, "<label class=\"form-label\">UUID del comprobante de sustitución (requerido para Motivo 01)</label>\n            ");
                builder.OpenElement(246, "input");
                builder.AddAttribute(247, "class", "form-control");
                builder.AddAttribute(248, "placeholder", "Ej: 550e8400-e29b-41d4-a716-446655440000");
                builder.AddAttribute(249, "value", BindConverter.FormatValue(folioSustitucionStr, culture: null));
                // The text is stored as typed; CancelarCFDI checks it only when the request is
                // submitted.
                builder.AddAttribute(250, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => folioSustitucionStr = valor, folioSustitucionStr, culture: null));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(251, "<small class=\"form-text text-muted mt-3\">\n        El servidor usará automáticamente el ambiente en el que fue emitido el CFDI.\n    </small>\n    ");
            builder.OpenElement(252, "button");
            builder.AddAttribute(253, "class", "btn btn-danger mt-3 w-100");
            // The disabled attribute and the spinner both follow cancelando, which blocks double
            // submission while the request is running.
            builder.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelarCFDI));
            builder.AddAttribute(255, "disabled", cancelando);
            if (cancelando)
            {
                builder.AddMarkupContent(256, "<span class=\"fas fa-spinner fa-spin mr-1\"></span>");
            }
            builder.AddMarkupContent(257, "        Cancelar CFDI\n    ");
            builder.CloseElement();
        }
    }
}
