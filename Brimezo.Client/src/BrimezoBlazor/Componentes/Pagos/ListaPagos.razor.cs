/*
 * Loads received payments one page at a time from the API, filtered by an optional customer and
 * date range, and keeps the filter's overall total beside them. Cargar is the single refresh path:
 * filtering, clearing, saving a review and stamping all end by calling it. Reviewing works on a
 * detached copy of one payment that is sent back with a PUT. Stamping fetches the payment's order,
 * posts a Factura built from it and stores the returned folio. The nullable ids timbrandoPagoId
 * and descargandoPagoId mark a stamping or download in progress, so the markup can disable buttons
 * and the handlers can refuse a second start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Pagos
{
    public partial class ListaPagos : ComponentBase
    {
        public enum ListaPagosTipo
        {
            Orden = 0,
            Cliente = 1,
            Inquilino = 2
        }
        [Parameter] public Guid OrdenId { get; set; }
        /// <summary>
        /// FacturarPagos writes the fetched order into this cascaded object, so whatever provides
        /// the cascade sees that order afterwards.
        /// </summary>
        [CascadingParameter] ProveedorEstado ProveedorEstado { get; set; }
        /// <summary>
        /// Drives the spinner in the stamping modal: it is set true before stamping starts and set
        /// false in its finally block.
        /// </summary>
        bool Procesando = true;
        List<Pago> Pagos = new List<Pago>();
        int paginaActual = 1;
        bool isFacturando = false;
        bool isFacturado = false;
        bool isRevisandoPago = false;
        bool guardando = false;
        /// <summary>
        /// Non-null while a stamping request runs; every Timbrar button is disabled and
        /// FacturarPagos returns early, so only one payment is stamped at a time.
        /// </summary>
        private Guid? timbrandoPagoId;
        /// <summary>
        /// The download in progress, with its kind ("pdf" or "xml"); both buttons of that row are
        /// disabled and the clicked one shows "...".
        /// </summary>
        private Guid? descargandoPagoId;
        private string? descargandoTipo;
        /// <summary>
        /// The copy the review modal edits; null whenever the modal is closed.
        /// </summary>
        private Pago? pagoSeleccionado;
        private int paginasTotales;
        private List<Cliente> ListaClientes = new List<Cliente>();
        /// <summary>
        /// The total of the whole filter as sent in the totalImporte response header, or else the
        /// sum of the loaded page.
        /// </summary>
        private decimal TotalImporteFiltro;
        private Cliente? ClienteSeleccionado;
        private DateTime? FechaInicio;
        private DateTime? FechaFin;
        private string? ErrorFiltro;
        private int select2Reset;

        /// <summary>
        /// Reads the payment again by id so the modal shows its current details. On error the
        /// message is shown and the modal stays closed. A response with no body falls back to the
        /// list row. Edits go to a copy, so the row is unchanged until a save reloads the list.
        /// </summary>
        private async Task AbrirRevisarPago(Pago pago)
        {
            var responseHttp = await repositorio.Get<Pago>($"api/Pagos/{pago.PagoId}");
            if (responseHttp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await responseHttp.GetBody());
                return;
            }

            pagoSeleccionado = CrearCopiaRevision(responseHttp.Response ?? pago);
            isRevisandoPago = true;
        }

        /// <summary>
        /// Copies only the fields the review modal shows and the PUT sends. Nested Orden and
        /// FacturaOrden get only their summary fields, and fields such as Cliente, FolioFiscal and
        /// TotalImporte are not copied. Null DetalledePagos becomes an empty list.
        /// </summary>
        private static Pago CrearCopiaRevision(Pago pago)
        {
            return new Pago
            {
                PagoId = pago.PagoId,
                FolioPago = pago.FolioPago,
                FechaPago = pago.FechaPago,
                ModalidaddePago = pago.ModalidaddePago,
                DetalledePagos = pago.DetalledePagos?.Select(d => new DetallePago
                {
                    DetallePagoId = d.DetallePagoId,
                    OrdenId = d.OrdenId,
                    FacturaOrdenId = d.FacturaOrdenId,
                    ImportePagado = d.ImportePagado,
                    PagoId = d.PagoId,
                    TotalDocumento = d.TotalDocumento,
                    Orden = d.Orden == null ? null : new Orden
                    {
                        OrdenId = d.Orden.OrdenId,
                        FolioOrden = d.Orden.FolioOrden,
                        FacturaId = d.Orden.FacturaId,
                        FacturaFolio = d.Orden.FacturaFolio
                    },
                    FacturaOrden = d.FacturaOrden == null ? null : new FacturaOrden
                    {
                        FacturaOrdenId = d.FacturaOrden.FacturaOrdenId,
                        FacturaId = d.FacturaOrden.FacturaId,
                        OrdenId = d.FacturaOrden.OrdenId,
                        Comentarios = d.FacturaOrden.Comentarios
                    }
                }).ToList() ?? new List<DetallePago>()
            };
        }

        /// <summary>
        /// Cancel and the modal's close both call this; dropping the copy discards unsaved edits.
        /// </summary>
        private void CerrarRevisarPago()
        {
            isRevisandoPago = false;
            pagoSeleccionado = null;
        }

        private void ActualizarFechaPagoRevision(ChangeEventArgs e)
        {
            // Matches the value format of the datetime-local input. An empty or unparsable value
            // is ignored and the previous date is kept.
            if (DateTime.TryParseExact(e.Value?.ToString(), "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
            {
                pagoSeleccionado!.FechaPago = fecha;
            }
        }

        private static void ActualizarImporteDetalle(DetallePago detalle, ChangeEventArgs e)
        {
            // Uses the invariant culture to match the "0.00" text the input is given, so "1234.50"
            // becomes 1234.50. Input that fails to parse leaves the old amount in place.
            if (decimal.TryParse(e.Value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var importe))
            {
                detalle.ImportePagado = importe;
            }
        }

        /// <summary>
        /// Shown only when the detail has no loaded Orden. It prefers the detail's own OrdenId,
        /// then the FacturaOrden's OrdenId when that is not Guid.Empty, and otherwise returns "-".
        /// </summary>
        private static string ObtenerOrdenResumen(DetallePago? detalle)
        {
            if (detalle?.OrdenId.HasValue == true)
            {
                return ObtenerGuidCorto(detalle.OrdenId);
            }

            if (detalle?.FacturaOrden?.OrdenId is Guid ordenIdDesdeFacturaOrden && ordenIdDesdeFacturaOrden != Guid.Empty)
            {
                return ObtenerGuidCorto(ordenIdDesdeFacturaOrden);
            }

            return "-";
        }

        /// <summary>
        /// Order of preference: the order's invoice folio text, then the FacturaOrden's FacturaId,
        /// then the order's FacturaId. Empty Guids are skipped, and "Sin factura" is returned when
        /// nothing is left.
        /// </summary>
        private static string ObtenerFacturaResumen(DetallePago? detalle)
        {
            if (!string.IsNullOrWhiteSpace(detalle?.Orden?.FacturaFolio))
            {
                return detalle.Orden.FacturaFolio!;
            }

            if (detalle?.FacturaOrden?.FacturaId is Guid facturaIdDesdeFacturaOrden && facturaIdDesdeFacturaOrden != Guid.Empty)
            {
                return facturaIdDesdeFacturaOrden.ToString();
            }

            if (detalle?.Orden?.FacturaId is Guid facturaIdDesdeOrden && facturaIdDesdeOrden != Guid.Empty)
            {
                return facturaIdDesdeOrden.ToString();
            }

            return "Sin factura";
        }

        private static string ObtenerTotalDocumento(DetallePago? detalle)
        {
            // A null total shows "-"; a total of 1234.5 shows as "$1,234.50".
            return detalle?.TotalDocumento?.ToString("C", new CultureInfo("en-US").NumberFormat) ?? "-";
        }

        private static string ObtenerGuidCorto(Guid? id)
        {
            // Takes the first 8 characters of the hyphenated Guid text, which is its first group;
            // null gives "-".
            return id?.ToString()?[..8] ?? "-";
        }
        
        /// <summary>
        /// A failed PUT shows the server text and keeps the modal open with the edits. Success
        /// closes the modal and reloads page 1. The guardando flag switches the button between a
        /// spinner and "Guardar".
        /// </summary>
        private async Task GuardarPago()
        {
            guardando = true;
            var responseHttp = await repositorio.Put<Pago>($"api/Pagos/revisar/{pagoSeleccionado!.PagoId}", pagoSeleccionado);
            if (responseHttp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await responseHttp.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Pago actualizado correctamente");
                CerrarRevisarPago();
                await Cargar(1);
            }

            guardando = false;
            StateHasChanged();

        }

        public async Task FacturarPagos(Pago pago)
        {


            // Payments already stamped, or containing a PUE order, have no Timbrar button; this
            // guard also stops a second stamping while one is running.
            if (pago.FolioFiscal != null || pago.ContieneOrdenPue || timbrandoPagoId.HasValue) return;

            // The first detail that has an OrdenId picks the order; with details [no order, order
            // A, order B], order A is used.
            var ordenId = pago.DetalledePagos?.FirstOrDefault(x => x.OrdenId.HasValue)?.OrdenId;
            if (ordenId == null)
            {
                await mostrarMensajes.MostrarMensajeError("El pago no tiene una orden relacionada.");
                return;
            }
            
            // Set before the first await so that a second click, handled while this one waits,
            // sees the flag and returns.
            timbrandoPagoId = pago.PagoId;
            isFacturando = true;
            Procesando = true;
            StateHasChanged();
            try
            {
                var httpResponseOrden = await repositorio.Get<Orden>($"api/Orden/{ordenId}");
                if (httpResponseOrden.Error)
                {
                    // A 404 gets a short fixed message; any other error shows the response body.
                    if (httpResponseOrden.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                    {
                        await mostrarMensajes.MostrarMensajeError("No encontrado");
                    }
                    else
                    {
                        var mensajeOrden = await httpResponseOrden.GetBody();
                        await mostrarMensajes.MostrarMensajeError(mensajeOrden);
                    }
                }
                else
                {
                    ProveedorEstado.Orden = httpResponseOrden.Response!;
                    // The order's customer is passed as both of the first two arguments, together
                    // with the order's cart.
                    var facturaPago = new Factura(ProveedorEstado.Orden.Cliente, ProveedorEstado.Orden.Cliente, ProveedorEstado.Orden.Carrito, true);
                    facturaPago.Orden = ProveedorEstado.Orden;
                    facturaPago.OrdenId = ProveedorEstado.Orden.OrdenId;
                    facturaPago.PagoId = pago.PagoId;
                    facturaPago.Estatus = EstadoFacturacion.EnEspera;

                    var httpResponse = await repositorio.Post<Factura, Guid>("api/Factura/FacturarPago", facturaPago);
                    if (httpResponse.Error)
                    {
                        var mensaje = await httpResponse.GetBody();
                        await mostrarMensajes.MostrarMensajeError(mensaje);
                    }
                    else
                    {
                        // The folio is set on the row, but the reload just after it replaces the
                        // list with server data.
                        pago.FolioFiscal = httpResponse.Response;
                        await Cargar(paginaActual);
                        StateHasChanged();
                        await mostrarMensajes.MostrarMensajeExitoso("Complemento timbrado correctamente");
                    }
                }
            }
            finally
            {
                // Runs on success, error or exception, so the modal closes and the Timbrar buttons
                // become usable again.
                Procesando = false;
                isFacturando = false;
                timbrandoPagoId = null;
                StateHasChanged();
            }
           
        }

        /// <summary>
        /// Only stamped payments can be downloaded, one file at a time. The plain HttpClient is
        /// used because the body is binary; it is read as bytes, encoded as base64 and passed to
        /// the JS function saveAsFile with the MIME type. Folio 15 as PDF gives "pago-15-&lt;folio
        /// fiscal&gt;.pdf".
        /// </summary>
        private async Task DescargarArchivoPago(Pago pago, string tipo)
        {
            if (pago.FolioFiscal is null || descargandoPagoId is not null)
            {
                return;
            }

            descargandoPagoId = pago.PagoId;
            descargandoTipo = tipo;
            StateHasChanged();
            try
            {
                var esXml = tipo == "xml";
                var rutaDescarga = esXml
                    ? $"api/PDF/Pago/{pago.PagoId}/xml"
                    : $"api/PDF/Pago/{pago.PagoId}";

                var response = await http.GetAsync(rutaDescarga);
                if (response.IsSuccessStatusCode)
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    var base64 = Convert.ToBase64String(bytes);
                    var fileName = $"pago-{pago.FolioPago}-{pago.FolioFiscal}.{tipo}";
                    await JS.InvokeVoidAsync("saveAsFile", fileName, base64, esXml ? "application/xml" : "application/pdf");
                }
                else
                {
                    var mensaje = await response.Content.ReadAsStringAsync();
                    // Shows the server's text when there is any, or else a generic message naming
                    // the format, such as "PDF".
                    await mostrarMensajes.MostrarMensajeError(!string.IsNullOrWhiteSpace(mensaje) ? mensaje : $"No fue posible generar el {tipo.ToUpper()} del pago.");
                }
            }
            catch (Exception ex)
            {
                // Covers network failures and JS interop errors, which would otherwise escape the
                // click handler.
                await mostrarMensajes.MostrarMensajeError($"Error al descargar {tipo.ToUpper()}: {ex.Message}");
            }
            finally
            {
                descargandoPagoId = null;
                descargandoTipo = null;

                StateHasChanged();
            }
        }

        /// <summary>
        /// Payments load before customers. The customer selector only appears once the customer
        /// list is non-empty.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Cargar();
            await CargarClientes();
        }

        private async Task CargarClientes()
        {
            // On failure the list stays empty and no message is shown, so the customer filter
            // simply does not appear.
            var responseHttp = await repositorio.Get<List<Cliente>>("api/Cliente");
            if (!responseHttp.Error)
            {
                ListaClientes = responseHttp.Response ?? new List<Cliente>();
                StateHasChanged();
            }
        }

        private async Task Filtrar()
        {
            // Always goes back to page 1, since a new filter changes how many pages exist.
            await Cargar(1);
        }

        private async Task LimpiarFiltros()
        {
            ClienteSeleccionado = null;
            FechaInicio = null;
            FechaFin = null;
            select2Reset++;
            await Cargar(1);
        }

        /// <summary>
        /// When the end date is before the start date, it sets the error message and returns
        /// without a request, keeping the current rows. Dates are sent as date-only yyyy-MM-dd
        /// text. A failed response leaves the list, page and total unchanged. The totalPaginas
        /// header is read with int.Parse.
        /// </summary>
        private async Task Cargar(int pagina = 1)
        {
            ErrorFiltro = null;
            if (FechaInicio.HasValue && FechaFin.HasValue && FechaFin.Value < FechaInicio.Value)
            {
                ErrorFiltro = "La fecha final no puede ser anterior a la fecha inicial.";
                return;
            }

            var urlApi = $"api/Pagos/rango-fechas?pagina={pagina}";
            if (ClienteSeleccionado != null)
                urlApi += $"&clienteId={ClienteSeleccionado.ClienteId}";
            if (FechaInicio.HasValue)
                urlApi += $"&fechaInicio={FechaInicio.Value:yyyy-MM-dd}";
            if (FechaFin.HasValue)
                urlApi += $"&fechaFin={FechaFin.Value:yyyy-MM-dd}";

            var responseHttp = await repositorio.Get<List<Pago>>(urlApi);
            if (!responseHttp.Error)
            {
                Pagos = responseHttp.Response;
                paginaActual = pagina;
                paginasTotales = int.Parse(responseHttp.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
                if (responseHttp.HttpResponseMessage.Headers.TryGetValues("totalImporte", out var totales) &&
                    decimal.TryParse(totales.FirstOrDefault(), NumberStyles.Number, CultureInfo.InvariantCulture, out var totalFiltrado))
                {
                    TotalImporteFiltro = totalFiltrado;
                }
                else
                {
                    // With no usable header, the total covers only the rows of the page just
                    // loaded.
                    TotalImporteFiltro = Pagos?.Sum(x => x.TotalImporte) ?? 0;
                }
            }
        }

        /// <summary>
        /// Only hides the modal; a running stamping continues, and its finally block still clears
        /// the flags.
        /// </summary>
        void closeModalFactura()
        {
            isFacturando = false;
        }

        /// <summary>
        /// Used only for the PDF and XML downloads; other calls go through repositorio.
        /// </summary>
        [Inject] private HttpClient http { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] NavigationManager navigationManager { get; set; }
        [Inject] IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] IRepositorio repositorio { get; set; }
    }
}
