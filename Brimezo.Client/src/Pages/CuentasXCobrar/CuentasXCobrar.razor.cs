/*
 * Drives the receivables page. First load fetches a page of invoices, the monthly payment summary
 * and the customer list through the shared repository. Paging, the search box and the
 * issued/received switch all build the same api/Xml query (pagina, filtro, buscar), and each fetch
 * replaces Comprobantes40 together with the current and total page numbers. Row actions fetch one
 * invoice by UUID to show its PDF in a modal, download its files, post it to create an order, or
 * find its existing order. The order actions store the order in the cascading ProveedorEstado
 * before navigating to its detail page.
 */
using System.Globalization;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.IFrame;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.CuentasXCobrar;

[Route("/cuentasXcobrar")]
public partial class CuentasXCobrar
{
    /// <summary>
    /// Copied into checkbox_emisor before the first invoice load, and written back by CheckChanged
    /// when the switch moves.
    /// </summary>
    [Parameter]
    public bool Filtro { get; set; }
    [Parameter]
    public int PaginaURL { get; set; }
    [CascadingParameter]
    private ProveedorEstado ProveedorEstado { get; set; } = null!;
    [Inject]
    private IJSRuntime JS { get; set; } = null!;
    [Inject]
    private IModalService modal { get; set; } = null!;
    [Inject]
    private NavigationManager navigationManager { get; set; } = null!;
    [Inject]
    private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject]
    private IRepositorio repositorio { get; set; } = null!;
    /// <summary>
    /// Null until the first GetXml finishes, and the markup shows a spinner while it is null; a
    /// failed fetch leaves an empty list, so the table then renders with no rows.
    /// </summary>
    public List<Comprobante> Comprobantes40 { get; set; }
    public List<Brimezo.Shared.Models.CFDI33.Comprobante> Comprobantes33 { get; set; }
    /// <summary>
    /// Invoice the PDF modal points at; starting as an empty instance lets the iframe source be
    /// built before any row is picked.
    /// </summary>
    Comprobante com = new();
    Comprobante comprobante = new();
    Orden orden = new();
    bool Procesando = true;
    private List<Cliente> ListaClientes { get; set; } = new List<Cliente>();
    public Cliente ClienteSeleccionado { get; set; }
    public List<Brimezo.Shared.Models.CFDI.CFDImetadata> Facturas;

    /// <summary>
    /// Used by the markup for month names: a summary entry with Month 3 renders as the Spanish name
    /// of that month followed by its year.
    /// </summary>
    private readonly CultureInfo culturaEsMx = new CultureInfo("es-MX");
    private List<PagosMensualesDTO> PagosMensuales { get; set; } = new();
    /// <summary>
    /// Starts true so the summary card shows its spinner until the first CargarPagosMensuales
    /// completes.
    /// </summary>
    private bool CargandoPagosMensuales { get; set; } = true;
    private string ErrorPagosMensuales;
    /// <summary>
    /// Sent as the filtro query value, which bool formatting writes as True or False.
    /// </summary>
    private bool checkbox_emisor = true;
    private int paginaActual;
    private int paginasTotales;
    private string TextoBusqueda;

    /// <summary>
    /// Filtro is copied in before GetXml, so the first page, later paging and searches all use the
    /// same switch value. The summary loads before the customers, so it is never scoped to a
    /// customer at this point.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        checkbox_emisor = Filtro;
        StateHasChanged();
        await GetXml();
        await CargarPagosMensuales();
        await CargarClientes();
        StateHasChanged();
    }

    /// <summary>
    /// Only a non-empty list makes the markup render the Select2 picker.
    /// </summary>
    private async Task CargarClientes()
    {
        this.ListaClientes = (await repositorio.Get<List<Cliente>>("api/Cliente")).Response;
        StateHasChanged();
    }
    /// <summary>
    /// Pagination callback; GetXml then overwrites paginaActual with the page the server reports.
    /// </summary>
    private async Task paginaSeleccionada(int pagina)
    {
        paginaActual = pagina;
        await GetXml(pagina);
    }
    public async Task Filtrar()
    {
        await CargarPagosMensuales();
    }
    /// <summary>
    /// Fetches the stored .pdf and then the .xml for the id, handing each to the JS saveAsFile
    /// function as base64 under its stored file name, which gives two downloads in that order. A
    /// file that is missing or fails to load is skipped, so the other one still downloads.
    /// </summary>
    public async Task DescargarArchivo(Guid id, string ext)
    {
        var ruta = $"api/Archivos/{id}.pdf";
        var response = await repositorio.Get<ArchivoMongo>(ruta);
        var archivoMongo = response.Response;
        if (archivoMongo != null)
            await JS.InvokeAsync<object>("saveAsFile", archivoMongo.NombreArchivo,
                Convert.ToBase64String(response.Response.ArchivoEnBytes));
        ruta = $"api/Archivos/{id}.xml";
        response = await repositorio.Get<ArchivoMongo>(ruta);
        archivoMongo = response.Response;
        if (archivoMongo != null)
            await JS.InvokeAsync<object>("saveAsFile", archivoMongo.NombreArchivo,
                Convert.ToBase64String(response.Response.ArchivoEnBytes));
    }
    /// <summary>
    /// An empty search is sent as an empty buscar value instead of being left out. On an error or a
    /// null body the page numbers keep their previous values.
    /// </summary>
    protected async Task GetXml(int pagina = 1)
    {
        Procesando = true;
        var response = await repositorio.Get<PaginadorGenerico<Comprobante>>($"api/Xml?pagina={pagina}&filtro={checkbox_emisor}&buscar={Uri.EscapeDataString(TextoBusqueda ?? string.Empty)}");
        if (!response.Error && response.Response != null)
        {
            this.paginaActual = response.Response.PaginaActual;
            this.paginasTotales = response.Response.TotalPaginas;
            this.Comprobantes40 = response.Response.Resultado?.ToList();
        }
        else
            this.Comprobantes40 = new List<Comprobante>();
        Procesando = false;
    }
    public bool VerPdf { get; set; }
    /// <summary>
    /// VerPdf is set on every path, so after a failed lookup the modal opens with whichever invoice
    /// com held before. Only a 404 shows its body as a message.
    /// </summary>
    private async Task VerDetalles(string UUID)
    {
        var response = await repositorio.Get<Comprobante>($"api/Xml/{UUID}");
        if (response.Error)
        {
            if (response.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                var body = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(body);
            }
        }
        else
        {
            com = response.Response;
        }
        VerPdf = true;
    }
    public async Task CerrarPantalla()
    {
        VerPdf = false;
    }
    private void SubirArchivo()
    {
        // The handler is attached after Show; ModalClosed detaches it, so one upload leaves no
        // lingering subscription.
        modal.Show<SubirArchivoDragDrop>("Subir Archivo");
        modal.OnClose += ModalClosed;
    }
    /// <summary>
    /// Whatever the upload result, the list reloads from page 1 so new files appear.
    /// </summary>
    private async void ModalClosed(ModalResult modalResult)
    {
        modal.OnClose -= ModalClosed;
        await paginaSeleccionada(pagina: 1);
        StateHasChanged();
    }
    private async Task Buscar()
    {
        // Null only before anything has been typed; a cleared box holds an empty string and still
        // searches. A search always starts again at page 1.
        if (this.TextoBusqueda != null)
        {
            var resultado = await repositorio.Get<PaginadorGenerico<Comprobante>>($"api/Xml?buscar={Uri.EscapeDataString(this.TextoBusqueda)}&filtro={checkbox_emisor}&pagina=1");
            if (resultado.Error || resultado.Response == null) return;
            var comprobantes = resultado.Response.Resultado;
            this.paginaActual = resultado.Response.PaginaActual;
            this.paginasTotales = resultado.Response.TotalPaginas;
            this.Comprobantes40 = comprobantes?.ToList();
        }
    }
    /// <summary>
    /// Only stores the text on each keystroke; nothing is fetched until Buscar runs.
    /// </summary>
    private async Task ActualizarBusqueda(ChangeEventArgs eventArgs)
    {
        this.TextoBusqueda = (string)eventArgs.Value;
    }

    /// <summary>
    /// The markup always passes page 1, because switching between issued and received changes the
    /// whole result set.
    /// </summary>
    private async Task CheckChanged(ChangeEventArgs ev, int pagina = 1)
    {
        this.checkbox_emisor = (bool)ev.Value;
        this.Filtro = this.checkbox_emisor;
        var resultado = await repositorio.Get<PaginadorGenerico<Comprobante>>($"api/Xml?pagina={pagina}&filtro={checkbox_emisor}&buscar={Uri.EscapeDataString(TextoBusqueda ?? string.Empty)}");
        if (resultado.Error || resultado.Response == null) return;
        var comprobantes = resultado.Response.Resultado;
        this.paginaActual = resultado.Response.PaginaActual;
        this.paginasTotales = resultado.Response.TotalPaginas;
        this.Comprobantes40 = comprobantes?.ToList();
    }
    /// <summary>
    /// First step of the order chain: load the invoice, then GenerarOrden, then
    /// CargarDetalledeOrdenGenerada. A 404 sends the user to detalles-xml, and other errors show
    /// the response body.
    /// </summary>
    private async Task ObtenerComprobante(string UUID)
    {
        var response = await repositorio.Get<Comprobante>($"api/Xml/{UUID}");
        if (response.Error)
        {
            if (response.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                navigationManager.NavigateTo("detalles-xml", false);
            }
            else
            {
                var body = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(body);
            }
        }
        else
        {
            comprobante = response.Response;
            await GenerarOrden();
        }
    }

    /// <summary>
    /// Posts the comprobante field, so ObtenerComprobante must have filled it first; the returned
    /// order supplies the id for the next step.
    /// </summary>
    private async Task GenerarOrden()
    {
        var httpResponse = await repositorio.Post<Comprobante, Orden>("api/Xml/GenerarOrden", comprobante);
        if (httpResponse.Error)
        {
            var body = await httpResponse.GetBody();
            await mostrarMensajes.MostrarMensajeError(body);
        }
        else
        {
            await mostrarMensajes.MostrarMensajeExitoso("Orden Creada");
            orden = httpResponse.Response;
            await CargarDetalledeOrdenGenerada();
        }
    }

    /// <summary>
    /// Reloads the created order by its id and places it in ProveedorEstado so the detail page can
    /// read it; a 404 falls back to the order index.
    /// </summary>
    private async Task CargarDetalledeOrdenGenerada()

    {
        var http = await repositorio.Get<Orden>($"api/Orden/{orden.OrdenId}");
        if (http.Error)
        {
            if (http.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                navigationManager.NavigateTo("/indice-ordenes", false);
            }
            else
            {
                var body = await http.GetBody();
                await mostrarMensajes.MostrarMensajeError(body);
            }
        }
        else
        {
            ProveedorEstado.Orden = http.Response;
            navigationManager.NavigateTo($"/orden-detalles/{ProveedorEstado.Orden.OrdenId}", false);
        }
    }
    private async Task VerOrdenesdelaFactura(string UUID)
    {
        // Looks up the order by the invoice UUID; a 404 is shown as a fixed message instead of the
        // response body.
        var response = await repositorio.Get<Orden>($"api/Orden/OrdenDesdeFolioFactura/{UUID}");  
        if (response.Error)
        {
            if (response.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                await mostrarMensajes.MostrarMensajeError("No se encontró una orden relacionada con esta factura.");
            }
            else
            {
                var body = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(body);
            }
        }
        else
        {
            ProveedorEstado.Orden = response.Response;
            navigationManager.NavigateTo($"/orden-detalles/{ProveedorEstado.Orden.OrdenId}", false);
        }
    }
    private async Task EnviarMail()
    {
        // Takes the UUID from the TimbreFiscalDigital of the first complement on com.
        var uuid = com.Complemento?.FirstOrDefault()?.TimbreFiscalDigital?.UUID;
        if (uuid == null) return;
        navigationManager.NavigateTo("crearCorreoFactura/" + uuid, false);
    }

    private async Task RegistrarPago()
    {
        navigationManager.NavigateTo("/formulario-metodopago", false);

    }

    /// <summary>
    /// The error and loading flags are reset first; the finally block always clears loading and
    /// re-renders, including after the early return on an error.
    /// </summary>
    private async Task CargarPagosMensuales()
    {
        CargandoPagosMensuales = true;
        ErrorPagosMensuales = null;

        try
        {
            var endpoint = "api/Pagos/resumen-mensual";
            // With no customer selected the summary covers all customers.
            if (ClienteSeleccionado != null)
            {
                endpoint += $"?clienteId={ClienteSeleccionado.ClienteId}";
            }

            var response = await repositorio.Get<List<PagosMensualesDTO>>(endpoint);

            if (response.Error)
            {
                // A 401 or 403 gets a fixed permission message; any other failure shows the
                // server's response body.
                if (response.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                    response.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    this.ErrorPagosMensuales = "No tienes permisos para consultar los pagos.";
                }
                else
                {
                    this.ErrorPagosMensuales = await response.GetBody();
                }

                this.PagosMensuales = new List<PagosMensualesDTO>();
                return;
            }

            this.PagosMensuales = response.Response ?? new List<PagosMensualesDTO>();
        }
        catch
        {
            this.ErrorPagosMensuales = "Ocurrió un error al cargar los pagos.";
            this.PagosMensuales = new List<PagosMensualesDTO>();
        }
        finally
        {
            this.CargandoPagosMensuales = false;
            StateHasChanged();
        }
    }
}
