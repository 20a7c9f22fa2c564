/*
 * Drives the receivable-balance page by loading the customer list and the user's companies at
 * startup, which the markup uses to fill the customer picker and to decide whether to show the
 * all-companies switch. Generating the on-screen report and exporting the PDF each build their
 * query from the same helpers, using the selected customer, the company switch and the day filter.
 * Generando and ExportandoPdf are flags the markup reads to show a spinner and to disable the
 * export button. Each flag is set before its request and reset in a finally block, so a failed
 * call does not leave the page stuck.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using System.Globalization;
using System.Net.Http;

namespace Brimezo.Client.Pages.CuentasXCobrar
{
    [Route("/reporte-adeudo")]
    public partial class ReporteAdeudoCliente
    {
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private HttpClient http { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        private List<Cliente> ListaClientes { get; set; } = new();
        private List<UsuarioEmpresaRolDTO> MisEmpresas { get; set; } = new();

        private Cliente? ClienteSeleccionado { get; set; }
        private int Dias { get; set; }

        private bool TodasLasEmpresas { get; set; } = true;
        private bool Generando;
        private bool ExportandoPdf;

        private ReporteAdeudoClienteDTO? Reporte { get; set; }

        /// <summary>
        /// Counts distinct InquilinoId values, so several roles in one company count once; entries
        /// for companies 1, 1 and 2 give 2.
        /// </summary>
        private int EmpresasDisponibles
            => MisEmpresas?.Select(x => x.InquilinoId).Distinct().Count() ?? 0;

        protected override async Task OnInitializedAsync()
        {
            // The loads run one after the other, and a failed response leaves its list empty; an
            // empty customer list keeps the Select2 picker from rendering.
            await CargarClientes();
            await CargarMisEmpresas();
        }

        private async Task CargarClientes()
        {
            var httpResponse = await repositorio.Get<List<Cliente>>("api/Cliente");
            if (!httpResponse.Error && httpResponse.Response != null)
            {
                ListaClientes = httpResponse.Response;
            }
            StateHasChanged();
        }

        private async Task CargarMisEmpresas()
        {
            var httpResponse = await repositorio.Get<List<UsuarioEmpresaRolDTO>>("api/usuarios/mis-empresas");
            if (!httpResponse.Error && httpResponse.Response != null)
            {
                MisEmpresas = httpResponse.Response;
            }
            StateHasChanged();
        }

        private async Task GenerarReporte()
        {
            if (ClienteSeleccionado == null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona un cliente para generar el reporte");
                return;
            }

            Generando = true;
            // Clearing the previous result means a failed request never leaves an earlier report
            // on screen.
            Reporte = null;
            StateHasChanged();

            try
            {
                var url = $"api/Pagos/reporte-adeudo?clienteId={ClienteSeleccionado.ClienteId}" +
                          $"&todasLasEmpresas={IncluirTodas()}{FiltroDias()}";

                var httpResponse = await repositorio.Get<ReporteAdeudoClienteDTO>(url);

                if (httpResponse.Error)
                {
                    // On error, the response body itself becomes the message text.
                    await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
                }
                else
                {
                    Reporte = httpResponse.Response;
                }
            }
            finally
            {
                Generando = false;
                StateHasChanged();
            }
        }

        private async Task ExportarPDF()
        {
            // Blocks a second click while an export is running, and blocks export when no customer
            // is chosen.
            if (ExportandoPdf || ClienteSeleccionado == null)
                return;

            ExportandoPdf = true;
            StateHasChanged();

            try
            {
                var url = $"api/Pagos/reporte-adeudo/pdf?clienteId={ClienteSeleccionado.ClienteId}" +
                          $"&todasLasEmpresas={IncluirTodas()}{FiltroDias()}";

                // Goes through HttpClient directly so the body can be read as raw bytes rather
                // than as deserialized JSON.
                var httpResponse = await http.GetAsync(url);

                if (httpResponse.IsSuccessStatusCode)
                {
                    var fileBytes = await httpResponse.Content.ReadAsByteArrayAsync();
                    // The bytes go to the JavaScript function saveAsFile as a base64 string, with
                    // a name stamped with the local date in the form reporte-adeudo-yyyyMMdd.pdf.
                    var contentBase64 = Convert.ToBase64String(fileBytes);
                    var fileName = $"reporte-adeudo-{DateTime.Now:yyyyMMdd}.pdf";
                    await JS.InvokeVoidAsync("saveAsFile", fileName, contentBase64, "application/pdf");
                }
                else
                {
                    var errorBody = await httpResponse.Content.ReadAsStringAsync();
                    await mostrarMensajes.MostrarMensajeError(
                        string.IsNullOrWhiteSpace(errorBody) ? "No se pudo generar el PDF" : errorBody);
                }
            }
            catch
            {
                await mostrarMensajes.MostrarMensajeError("Ocurrió un error al exportar el PDF");
            }
            finally
            {
                ExportandoPdf = false;
                StateHasChanged();
            }
        }

        private bool IncluirTodas()
        {
            // Sent as true only when the switch is on and the user has more than one distinct
            // company. With one company the switch is hidden, its default true is ignored, and the
            // query carries False.
            return TodasLasEmpresas && EmpresasDisponibles > 1;
        }

        private string FiltroDias()
        {
            // Zero, which is "Todas" in the markup, adds no dias parameter, while 30 appends
            // "&dias=30".
            if (Dias <= 0)
                return string.Empty;

            return $"&dias={Dias}";
        }

        private string FormatCurrency(decimal value)
        {
            // A fixed en-US culture makes amounts read like $1,234.50 whatever the browser's
            // culture is.
            var culture = new CultureInfo("en-US");
            return value.ToString("C", culture.NumberFormat);
        }
    }
}
