/*
 * Loads one payment by its route id when the page starts and lets admins download its stamped
 * receipt. If the load fails, the error text is shown and `pago` stays null. `Cargando` is cleared
 * in both cases, so the markup shows either the details or the not-found alert. Two static helpers
 * pick the text for each detail row. The download sends the PDF or XML bytes to a JavaScript
 * `saveAsFile` function.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.metodopago
{
    [Authorize(Roles = "admin")]
    [Route("/detalles-pago/{PagoId:guid}")]
    public partial class Detalles_pago : ComponentBase
    {
        /// <summary>
        /// Stays null when the request fails; the markup shows the not-found alert in that case.
        /// </summary>
        private Pago pago;
        private bool Cargando { get; set; } = true;
        /// <summary>
        /// Null when idle, otherwise the type being downloaded; it disables both buttons and marks
        /// which one shows progress.
        /// </summary>
        private string descargandoTipo;


        [Parameter] public Guid PagoId { get; set; }

        [Inject] private HttpClient http { get; set; }
        [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        protected override async Task OnInitializedAsync()
        {
            var respuestaHTTP = await repositorio.Get<Pago>($"api/Pagos/{PagoId}");
            if (respuestaHTTP.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuestaHTTP.GetBody());
            }
            else
            {
                pago = respuestaHTTP.Response;
            }
            // Runs on both branches so the spinner never stays on after a failed load.
            Cargando = false;
        }

        /// <summary>
        /// Tries each source in order: FacturaOrden's id, then the order's folio, then the order's
        /// FacturaId, and finally "Sin factura".
        /// </summary>
        private static string ObtenerFactura(Brimezo.Shared.Models.Ordenes.DetallePago detalle)
            => detalle.FacturaOrden?.FacturaId.ToString()
               ?? detalle.Orden?.FacturaFolio
               ?? detalle.Orden?.FacturaId?.ToString()
               ?? "Sin factura";

        /// <summary>
        /// A stored document total takes priority over the order total; "-" is shown when neither
        /// exists.
        /// </summary>
        private static string ObtenerTotalDocumento(Brimezo.Shared.Models.Ordenes.DetallePago detalle)
        {
            if (detalle.TotalDocumento.HasValue)
            {
                return detalle.TotalDocumento.Value.ToString("C");
            }

            return detalle.Orden == null
                ? "-"
                : Convert.ToDecimal(detalle.Orden.Total).ToString("C");
        }

        private async Task DescargarArchivoPago(string tipo)
        {
            // Ignores clicks while a download is already running and when the payment has no
            // fiscal folio.
            if (descargandoTipo != null || pago?.FolioFiscal == null)
            {
                return;
            }

            descargandoTipo = tipo;
            // Re-renders before the await so both buttons are disabled during the request.
            StateHasChanged();

            var descargarXml = tipo == "xml";

            try
            {
                var ruta = descargarXml
                    ? $"api/PDF/Pago/{PagoId}/xml"
                    : $"api/PDF/Pago/{PagoId}";
                var respuesta = await http.GetAsync(ruta);

                if (respuesta.IsSuccessStatusCode)
                {
                    var contenido = await respuesta.Content.ReadAsByteArrayAsync();
                    // The bytes are base64-encoded so they can pass through JS interop as a
                    // string.
                    var archivo = Convert.ToBase64String(contenido);
                    var nombreArchivo = $"pago-{pago.FolioPago}-{pago.FolioFiscal}.{tipo}";

                    await JS.InvokeVoidAsync("saveAsFile", nombreArchivo, archivo, descargarXml ? "application/xml" : "application/pdf");
                }
                else
                {
                    var mensaje = await respuesta.Content.ReadAsStringAsync();
                    // Uses a generic message when the server returns an empty body.
                    await mostrarMensajes.MostrarMensajeError(string.IsNullOrWhiteSpace(mensaje) ?
                        $"No fue posible generar el {tipo.ToUpper()} del pago." : mensaje);
                }
            }
            catch (Exception ex)
            {
                await mostrarMensajes.MostrarMensajeError($"Error al descargar {tipo.ToUpper()}: {ex.Message}");
            }
            finally
            {
                // Runs even after an error or exception, so the buttons are always enabled again.
                descargandoTipo = null;
                StateHasChanged();
            }
        }
    }
}
