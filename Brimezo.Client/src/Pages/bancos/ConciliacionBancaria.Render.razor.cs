/*
 * Runs the bank reconciliation page as a hand-built Blazor component. It loads bank accounts, then
 * the statement imports of the chosen account, then the movements and payment complements of the
 * chosen import, and each step reads the selected-id string set by the one before. Uploading a
 * statement takes two requests: the file goes to a preview endpoint, and the preview object that
 * comes back is posted again to confirm. Row actions (conciliate, assign, ignore, reopen) call the
 * HTTP API, then patch the in-memory movement and the selected import's counters instead of
 * reloading everything, and start a summary reload in the background.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Client.Pages.bancos
{
    // Route stands on the part built in ConciliacionBancaria.razor.cs.
#if false
    [Route("/bancos/conciliacion")]
#endif
    public partial class ConciliacionBancaria : ComponentBase
    {
        #region Estado

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Busy flags. Each one is raised before a request and lowered when it ends, and the render
        /// code reads them to show spinners, change button captions and disable buttons. Cargando
        /// starts true, so the first render shows the loading bar before the account list arrives.
        /// </summary>
        private bool Cargando = true;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool CargandoMovimientos = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool SubiendoArchivo = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool Importando = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool ConciliandoLote = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool CargandoDocumentos = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool CargandoComplementos = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool GuardandoAsignacion = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool GenerandoPolizas = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool AplicandoReglas = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool GuardandoRegla = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool CargandoResumen = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        /// <summary>
        /// The three ModalContent components are always in the render tree, and these flags only
        /// toggle their EsVisible parameter.
        /// </summary>
        private bool ModalAsignarVisible = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool ModalIgnorarVisible = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private bool ModalReglasVisible = false;
#endif
        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// While true, the Depositos list and the deposit tab count leave out every deposit whose
        /// state is not Pendiente. Withdrawals are never filtered by it.
        /// </summary>
        private bool SoloPendientes = true;
#endif
        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Active tab key. BuildRenderTree and CambiarTab compare it with the literals depositos,
        /// retiros, complementos and resumen, so any other value renders no tab body.
        /// </summary>
        private string Tab = "depositos";
#endif

        /// <summary>
        /// Invoked once in OnInitializedAsync, with the page title and with false, before any data
        /// is requested.
        /// </summary>
        private EventCallback<string?> TituloCambiado;
        private EventCallback<bool> CambiarBotonGuardar;
        private EventCallback<EventCallback<object>> GuardarClick;

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        private List<CuentasBancarias> Cuentas = [];
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        /// <summary>
        /// Id of the chosen bank account, kept as the raw option value. Every consumer runs
        /// Guid.TryParse on it and does nothing when it is empty or not a Guid.
        /// </summary>
        private string CuentaSeleccionadaId = string.Empty;
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        private List<ImportacionResumenDTO> Importaciones = [];
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        /// <summary>
        /// Selected import id as a string. An empty value makes the movement, complement, rule and
        /// policy actions return early.
        /// </summary>
        private string ImportacionSeleccionadaId = string.Empty;
#endif
        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Looked up again on every access, but it returns the very object stored in Importaciones.
        /// That lets ActualizarContadores change its counters in place, and the header badges and
        /// summary table show the new numbers. It is null when the id is empty or no longer in the
        /// list.
        /// </summary>
        private ImportacionResumenDTO? ImportacionActual =>
            Importaciones.FirstOrDefault(x => x.ImportacionEstadoCuentaId.ToString() == ImportacionSeleccionadaId);
#endif

        // Vista previa del archivo antes de importar.
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private ArchivoEstadoCuentaPreviewDTO? Preview;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        /// <summary>
        /// Name of the uploaded file, shown in the preview card header.
        /// </summary>
        private string ArchivoNombre = string.Empty;
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// All movements of the selected import, deposits and withdrawals together. Depositos,
        /// Retiros and DepositosPendientes are views over this list, and the row actions update its
        /// entries instead of reloading it.
        /// </summary>
        private List<MovimientoBancarioDTO> Movimientos = [];
#endif
        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Builds a fresh list on every access, so each render and each Count call filters
        /// Movimientos again and sees in-place state changes at once. Example: with SoloPendientes
        /// on, a deposit that Conciliar has just marked Conciliado drops out of the next render
        /// without a reload.
        /// </summary>
        private List<MovimientoBancarioDTO> Depositos => Movimientos
            .Where(x => x.TipoMovimiento == TipoMovimientoBancario.Deposito)
            .Where(x => !SoloPendientes || x.Estado == EstadoMovimientoBancario.Pendiente)
            .ToList();
#endif
        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Withdrawals ignore SoloPendientes, so ignored and classified ones stay listed and can be
        /// reopened from the withdrawal table.
        /// </summary>
        private List<MovimientoBancarioDTO> Retiros => Movimientos
            .Where(x => x.TipoMovimiento == TipoMovimientoBancario.Retiro)
            .ToList();
#endif

        // Complementos de pago (REP) de la importación seleccionada.
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private List<ComplementoPendienteDTO>? Complementos;
#endif

        // Resumen del avance de conciliación por importación.
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private ResumenConciliacionPorImportacionDTO? ResumenDetalle;
#endif

        // Ids de pagos/movimientos que se están tocando en este momento (evita dobles clics).
        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        private readonly HashSet<long> Procesando = [];
#endif

        // Sugerencias automáticas
        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        private IEnumerable<MovimientoBancarioDTO> DepositosPendientes => Movimientos
            .Where(x => x.TipoMovimiento == TipoMovimientoBancario.Deposito
                     && x.Estado == EstadoMovimientoBancario.Pendiente);
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// A movement counts as an automatic suggestion when it has a suggested payment id and its
        /// confidence is Alta or Media; any other confidence leaves it to be handled by hand. The
        /// bulk button and ConciliarConfianzaAlta both filter with this predicate, so the count on
        /// the button matches the requests that are sent.
        /// </summary>
        private static bool EsSugerenciaAutomatica(MovimientoBancarioDTO x) =>
            x.PagoSugeridoId.HasValue && x.ConfianzaSugerencia is ConfianzaMatchBancario.Alta or ConfianzaMatchBancario.Media;
#endif

        // Diálogo de asignar (crear pago nuevo directo desde el movimiento)
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private MovimientoBancarioDTO? MovimientoAsignar;
#endif
        /// <summary>
        /// Customer list for the assign modal. It is loaded the first time the modal opens and
        /// reused after that; while it is null the modal shows a spinner instead of the selector.
        /// </summary>
        private List<Cliente>? Clientes;
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private Cliente? ClienteAsignar;
#endif
        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Rows shown in the assign modal. The list instance is readonly and is cleared and
        /// refilled, so the modal, the totals and GuardarAsignacion all read the same object.
        /// </summary>
        private readonly List<DocumentoAsignable> DocumentosAsignar = [];
#endif
        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Only checked rows count toward the total, so an unchecked row adds nothing whatever its
        /// Importe holds.
        /// </summary>
        private decimal TotalAsignado => DocumentosAsignar.Where(x => x.Incluir).Sum(x => x.Importe);
#endif
        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Deposit amount minus the assigned total, with a missing deposit read as zero. Example: a
        /// deposit of 1,000.00 with checked rows of 600.00 and 300.00 leaves 100.00 unassigned;
        /// assigning more than the deposit gives a negative value. The save button stays disabled
        /// while the absolute value is above 0.01.
        /// </summary>
        private decimal DiferenciaAsignada => (MovimientoAsignar?.Deposito ?? decimal.Zero) - TotalAsignado;
#endif

        // Diálogo de ignorar
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        private MovimientoBancarioDTO? MovimientoIgnorar;
#endif
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        /// <summary>
        /// Reason typed in the ignore modal. It is reset to empty each time the modal opens and
        /// sent as null when blank.
        /// </summary>
        private string MotivoIgnorar = string.Empty;
#endif

        // Reglas de clasificación automática.
        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        private List<ReglaClasificacionDTO>? Reglas;
#endif
        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// A single form object serves for both create and edit. NuevaRegla and EditarRegla
        /// overwrite its fields instead of replacing it, and GuardarRegla posts this same instance.
        /// </summary>
        private readonly ReglaClasificacionDTO ReglaForm = new ReglaClasificacionDTO();
#endif
        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Rule scope kept as an int so the select can bind to it. GuardarRegla casts it to
        /// AplicaClasificacion just before saving; 0 is the default option.
        /// </summary>
        private int AplicaAForm = 0;
#endif
        /// <summary>
        /// Chart of accounts for the rule modal, fetched on the first opening. It stays null if
        /// that request fails, and the account selector then shows a spinner.
        /// </summary>
        private List<CuentasContables>? ListaCuentasContables;
        // Repeat of the copy built in ConciliacionBancaria.razor.cs.
#if false
        /// <summary>
        /// Account chosen in the rule form. It is required only when the rule action is
        /// CuentaContable.
        /// </summary>
        private CuentasContables? CuentaContableForm;
#endif

        #endregion

        #region Ciclo de vida

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Loads the accounts, preselects the first one, clears the global loading flag and then
        /// loads that account's imports. Cargando is dropped before the imports request, so the
        /// header and account selector render while the movement spinner takes over.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Runs before any data request, so the title and save-button state are set even if
            // loading fails later.
            await TituloCambiado.InvokeAsync("Conciliación bancaria");
            await CambiarBotonGuardar.InvokeAsync(false);

            Cuentas = await _depositosPendientes.ObtenerCuentasAsync();
            // With no accounts nothing is selected, the TryParse below fails, and the page stays
            // on the empty-state card.
            if (Cuentas.Count > 0)
            {
                CuentaSeleccionadaId = Cuentas[0].CuentasBancariasId.ToString();
            }

            Cargando = false;

            if (Guid.TryParse(CuentaSeleccionadaId, out var cuentaId))
            {
                await CargarImportacionesAsync(cuentaId);
            }
        }
#endif

        // Loading built in ConciliacionBancaria.ImportarYConciliar.razor.cs (CargarImportaciones).
#if false
        /// <summary>
        /// Replaces the import list for an account, selects its first entry and drops any pending
        /// preview. When the account has no imports, the movement, complement and summary state is
        /// cleared and a render is forced, because no other call would redraw it. The summary
        /// reload is started last and is not awaited.
        /// </summary>
        private async Task CargarImportacionesAsync(Guid cuentaId)
        {
            Importaciones = await _depositosPendientes.ObtenerImportacionesAsync(cuentaId);
            // Selects the first import in the order the service returns them, or an empty id when
            // the list is empty.
            ImportacionSeleccionadaId = Importaciones.FirstOrDefault()?.ImportacionEstadoCuentaId.ToString() ?? string.Empty;
            Preview = null;

            if (Guid.TryParse(ImportacionSeleccionadaId, out _))
            {
                await CargarMovimientosAsync();
            }
            else
            {
                Movimientos = [];
                Complementos = null;
                ResumenDetalle = null;
                StateHasChanged();
            }

            // The task is discarded. CargarResumenAsync catches its own errors and calls
            // StateHasChanged when it finishes, so the summary appears whenever it arrives.
            _ = CargarResumenAsync();
        }
#endif

        // Loading built in ConciliacionBancaria.ImportarYConciliar.razor.cs (CargarMovimientos).
#if false
        /// <summary>
        /// Loads the movements and then the complements of the selected import, one after the
        /// other. With no valid import id it leaves the current lists as they are. The early
        /// StateHasChanged lets the spinner show while the two requests run.
        /// </summary>
        private async Task CargarMovimientosAsync()
        {
            if (!Guid.TryParse(ImportacionSeleccionadaId, out var importacionId))
            {
                return;
            }

            CargandoMovimientos = true;
            StateHasChanged();

            try
            {
                Movimientos = await _depositosPendientes.ObtenerMovimientosAsync(importacionId);
                Complementos = await _depositosPendientes.ObtenerComplementosAsync(importacionId);
            }
            finally
            {
                CargandoMovimientos = false;
                StateHasChanged();
            }
        }
#endif

        #endregion

        #region Importación de archivo

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Handler of the account select. An empty or invalid option value leaves the previous
        /// imports and movements on screen; only a valid Guid triggers a reload.
        /// </summary>
        private async Task CuentaCambiada(ChangeEventArgs e)
        {
            CuentaSeleccionadaId = e.Value?.ToString() ?? string.Empty;
            if (Guid.TryParse(CuentaSeleccionadaId, out var cuentaId))
            {
                await CargarImportacionesAsync(cuentaId);
            }
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Handler of the import select. It clears the preview and the old summary, starts the
        /// summary reload in the background and then awaits the movement reload, so the two
        /// requests overlap.
        /// </summary>
        private async Task ImportacionCambiada(ChangeEventArgs e)
        {
            ImportacionSeleccionadaId = e.Value?.ToString() ?? string.Empty;
            Preview = null;
            ResumenDetalle = null;
            _ = CargarResumenAsync();
            await CargarMovimientosAsync();
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Carga de archivo en DOS PASOS (como en otros módulos): primero muestra una vista previa
        /// con lo que se va a importar; hasta que el usuario confirma, NADA se guarda.
        /// </summary>
        private async Task ArchivoSeleccionado(InputFileChangeEventArgs e)
        {
            // Without a selected account the upload is dropped silently, because the preview
            // request needs the account id in its query string.
            if (!Guid.TryParse(CuentaSeleccionadaId, out var cuentaId))
            {
                return;
            }

            var archivo = e.File;
            if (archivo is null)
            {
                return;
            }

            // Clearing Preview before the request hides any earlier preview card, so a failed read
            // never leaves the previous file's preview next to the new file name.
            SubiendoArchivo = true;
            Preview = null;
            ArchivoNombre = archivo.Name;
            StateHasChanged();

            try
            {
                // OpenReadStream throws once the file is larger than this limit. The catch below
                // turns that into an error alert, so a 6 MB file never reaches the server.
                const int maxBytes = 5 * 1024 * 1024;   // los estados de cuenta son pequeños
                using var stream = archivo.OpenReadStream(maxBytes);

                // Inbursa manda .xlsx: se valida la extensión antes de mandarlo.
                var extension = Path.GetExtension(archivo.Name).ToLowerInvariant();
                // The extension is compared in lower case, so .XLSX and .xlsx both pass. Any other
                // extension returns from inside the try, and the finally still lowers
                // SubiendoArchivo.
                if (extension is not (".csv" or ".txt" or ".xlsx"))
                {
                    AlertPersonalizado.Info("Formato no soportado",
                        "Por ahora se aceptan estados de cuenta en formato CSV (Banorte)"
                        + " o XLSX (Inbursa).");
                    return;
                }

                // The file goes as the multipart field archivo, carrying the original file name.
                // The multipart content and the stream are disposed by their using declarations
                // when the try block ends.
                var fileContent = new StreamContent(stream);
                using var contenido = new MultipartFormDataContent();
                contenido.Add(fileContent, "archivo", archivo.Name);

                var respuesta = await _http.PostAsync($"depositos-pendientes/preview?cuentaBancariaId={cuentaId}", contenido);
                // On failure the error body is read as ApiError, and an empty body falls back to a
                // new ApiError so the alert still shows. Every request in this component handles
                // failure in this same way.
                if (!respuesta.IsSuccessStatusCode)
                {
                    var motivo = await respuesta.Content.ReadFromJsonAsync<ApiError>() ?? new ApiError();
                    AlertPersonalizado.Error("No se pudo leer el archivo", motivo.message);
                    return;
                }

                // Nothing is stored at this point. The preview DTO is kept only in memory, and
                // because it is now non-null, BuildRenderTree shows the preview card with the
                // confirm button.
                Preview = await respuesta.Content.ReadFromJsonAsync<ArchivoEstadoCuentaPreviewDTO>();
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se pudo leer el archivo", ex.Message);
            }
            finally
            {
                // No StateHasChanged is needed here: the handler runs through an EventCallback,
                // and Blazor re-renders the component once the returned task completes.
                SubiendoArchivo = false;
            }
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Second step of the upload. It posts the preview object held in memory to the confirm
        /// endpoint, so the file itself is not sent again. It does nothing without both a preview
        /// and a valid account id.
        /// </summary>
        private async Task ConfirmarImportacion()
        {
            if (Preview is null || !Guid.TryParse(CuentaSeleccionadaId, out var cuentaId))
            {
                return;
            }

            Importando = true;
            StateHasChanged();

            try
            {
                var respuesta = await _http.PostAsJsonAsync($"depositos-pendientes/confirmar?cuentaBancariaId={cuentaId}", Preview);
                if (!respuesta.IsSuccessStatusCode)
                {
                    var motivo = await respuesta.Content.ReadFromJsonAsync<ApiError>() ?? new ApiError();
                    AlertPersonalizado.Error("No se pudo importar", motivo.message);
                    return;
                }

                var resultado = await respuesta.Content.ReadFromJsonAsync<ResultadoImportacionDTO>()
                    ?? new ResultadoImportacionDTO();

                // The preview is cleared only after a successful confirm, so on failure the user
                // can retry from the same preview.
                Preview = null;
                await CargarCuentaActualAsync(resultado.ImportacionEstadoCuentaId);
                _ = CargarResumenAsync();
                // Example: 40 new movements, 3 duplicates and 5 high-confidence suggestions give
                // "40 movimientos importados, 3 ya existían." followed by the sentence about the 5
                // deposits. That last sentence is left out when there are no such suggestions.
                AlertPersonalizado.Success("Estado de cuenta importado",
                    $"{resultado.MovimientosNuevos} movimientos importados, {resultado.MovimientosDuplicados} ya existían."
                    + (resultado.DepositosSugeridosAlta > 0 ? $" {resultado.DepositosSugeridosAlta} depósitos con sugerencia de confianza alta para conciliar." : ""));
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se pudo importar", ex.Message);
            }
            finally
            {
                Importando = false;
                StateHasChanged();
            }
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        private void CancelarPreview()
        {
            Preview = null;
            StateHasChanged();
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Creates the accounting entries for the import's pending policies. The count comes from
        /// PolizasPendientes of the selected import. When it is zero or below, the ||
        /// short-circuits before Confirm runs, so no dialog appears.
        /// </summary>
        private async Task GenerarPolizas()
        {
            if (!Guid.TryParse(ImportacionSeleccionadaId, out var importacionId))
            {
                return;
            }

            var pendientes = ImportacionActual?.PolizasPendientes ?? 0;
            if (pendientes <= 0
                || !await AlertPersonalizado.Confirm(
                    $"¿Generar {pendientes} póliza(s)?",
                    "Se creará una póliza (cargo a la cuenta bancaria / abono a la cuenta clasificada, o inverso en retiros) por cada movimiento clasificado que falte."))
            {
                return;
            }

            GenerandoPolizas = true;
            StateHasChanged();
            try
            {
                // The request has no body; the import id in the route is its only input.
                var respuesta = await _http.PostAsync($"depositos-pendientes/{importacionId}/generar-polizas", null);
                if (!respuesta.IsSuccessStatusCode)
                {
                    var motivo = await respuesta.Content.ReadFromJsonAsync<ApiError>() ?? new ApiError();
                    AlertPersonalizado.Warning("No se generaron las pólizas", motivo.message);
                    return;
                }
                var r = await respuesta.Content.ReadFromJsonAsync<ResultadoGenerarPolizasDTO>()
                    ?? new ResultadoGenerarPolizasDTO();
                // The response carries only counts, so the movements are reloaded to show the new
                // policy numbers. ConErrores is added to the message only when it is above zero.
                await CargarMovimientosAsync();
                _ = CargarResumenAsync();
                AlertPersonalizado.Success("Pólizas generadas",
                    $"{r.Generadas} pólizas creadas." + (r.ConErrores > 0 ? $" {r.ConErrores} con error." : ""));
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se generaron las pólizas", ex.Message);
            }
            finally
            {
                GenerandoPolizas = false;
                StateHasChanged();
            }
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Runs the classification rules on the selected import. With a reglaId the URL carries
        /// ?reglaId=...; without one no query string is added. The header button passes null.
        /// </summary>
        private async Task AplicarReglas(Guid? reglaId = null)
        {
            if (!Guid.TryParse(ImportacionSeleccionadaId, out var importacionId))
            {
                return;
            }

            AplicandoReglas = true;
            StateHasChanged();
            try
            {
                var url = $"depositos-pendientes/{importacionId}/aplicar-reglas"
                    + (reglaId.HasValue ? $"?reglaId={reglaId.Value}" : "");
                var respuesta = await _http.PostAsync(url, null);
                if (!respuesta.IsSuccessStatusCode)
                {
                    var motivo = await respuesta.Content.ReadFromJsonAsync<ApiError>() ?? new ApiError();
                    AlertPersonalizado.Warning("No se aplicaron las reglas", motivo.message);
                    return;
                }
                var r = await respuesta.Content.ReadFromJsonAsync<ResultadoAplicarReglasDTO>()
                    ?? new ResultadoAplicarReglasDTO();
                // As with policies, the response holds only counts and an optional detail text, so
                // the whole movement list is reloaded afterwards.
                await CargarMovimientosAsync();
                _ = CargarResumenAsync();
                AlertPersonalizado.Success("Reglas aplicadas",
                    $"{r.ClasificacionesCreadas} clasificaciones y {r.Ignorados} ignorados" +
                    $" ({r.MovimientosRevisados} movimientos revisados)."
                    + (string.IsNullOrWhiteSpace(r.Detalle) ? "" : $" {r.Detalle}"));
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se aplicaron las reglas", ex.Message);
            }
            finally
            {
                AplicandoReglas = false;
                StateHasChanged();
            }
        }
#endif

        // Conciliation built in ConciliacionBancaria.ImportarYConciliar.razor.cs (ConciliarConPago).
#if false
        /// <summary>
        /// Confirms a single row that has a suggested payment; a movement without one is skipped.
        /// The bool from Conciliar is discarded because the alerts already report the outcome.
        /// </summary>
        private async Task ConfirmarConciliar(MovimientoBancarioDTO movimiento)
        {
            if (!movimiento.PagoSugeridoId.HasValue)
            {
                return;
            }
            _ = await Conciliar(movimiento, movimiento.PagoSugeridoId.Value);
        }
#endif

        // Conciliation built in ConciliacionBancaria.ImportarYConciliar.razor.cs (ConciliarConPago).
#if false
        /// <summary>comitea una conciliación (desde el botón directo o desde el diálogo de asignar).</summary>
        private async Task<bool> Conciliar(MovimientoBancarioDTO movimiento, long pagoId)
        {
            // actualizado is assigned only inside the try, and every failing path returns. After
            // the catch it therefore always holds the server's reply or an empty DTO.
            MovimientoConciliacionDTO actualizado;
            try
            {
                var respuesta = await _http.PostAsJsonAsync(
                    $"depositos-pendientes/{movimiento.MovimientoBancarioId}/conciliar",
                    new ConciliarMovimientoRequestDTO { PagoId = pagoId });

                if (!respuesta.IsSuccessStatusCode)
                {
                    var motivo = await respuesta.Content.ReadFromJsonAsync<ApiError>() ?? new ApiError();
                    AlertPersonalizado.Warning("No se pudo conciliar", motivo.message);
                    return false;
                }

                actualizado = await respuesta.Content.ReadFromJsonAsync<MovimientoConciliacionDTO>()
                              ?? new MovimientoConciliacionDTO();
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se pudo conciliar", ex.Message);
                return false;
            }

            // The counters are moved from the movement's current state, which is read before
            // MovimientoAMemoria overwrites it. If these two lines were swapped, both states would
            // be Conciliado and the badges would not change. A null deposit counts as zero.
            ActualizarContadores(movimiento.Estado, EstadoMovimientoBancario.Conciliado, movimiento.Deposito ?? decimal.Zero);
            // Copies the server's fields into the instance the caller holds, so the row, the bulk
            // loop and any open dialog see the new state without searching the list.
            MovimientoAMemoria(movimiento, actualizado.Movimiento);
            // Awaited so the complements tab lists the payment that was just conciliated; the
            // summary reload runs in the background.
            await CargarComplementosAsync();
            _ = CargarResumenAsync();

            AlertPersonalizado.Success("Depósito conciliado",
                $"Se actualizaron {actualizado.DetallesActualizados} renglones de {actualizado.PagosActualizados} pagos.");
            // Returning true lets ConciliarConfianzaAlta count successes; every failure has
            // already shown its own alert.
            return true;
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Sends the ignore request for the movement chosen in the modal. A blank reason becomes
        /// null; any other reason is trimmed. The counters always treat the previous state as
        /// Pendiente, and when the server returns no body the counters and the list are left
        /// unchanged.
        /// </summary>
        private async Task ConfirmarIgnorar()
        {
            if (MovimientoIgnorar is null)
            {
                return;
            }

            var id = MovimientoIgnorar.MovimientoBancarioId;
            try
            {
                var respuesta = await _http.PostAsJsonAsync(
                    $"depositos-pendientes/{id}/ignorar",
                    new IgnorarMovimientoRequestDTO { Motivo = string.IsNullOrWhiteSpace(MotivoIgnorar) ? null : MotivoIgnorar.Trim() });

                if (!respuesta.IsSuccessStatusCode)
                {
                    var motivo = await respuesta.Content.ReadFromJsonAsync<ApiError>() ?? new ApiError();
                    AlertPersonalizado.Warning("No se pudo ignorar", motivo.message);
                    return;
                }

                var actualizado = await respuesta.Content.ReadFromJsonAsync<MovimientoBancarioDTO>();
                if (actualizado is not null)
                {
                    ActualizarContadores(EstadoMovimientoBancario.Pendiente, EstadoMovimientoBancario.Ignorado, actualizado.Deposito ?? decimal.Zero);
                    ReemplazarEnMemoria(actualizado);
                }

                MovimientoIgnorar = null;
                _ = CargarResumenAsync();
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se pudo ignorar", ex.Message);
            }
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Returns a movement to Pendiente. The counters move out of its current state before
        /// MovimientoAMemoria replaces it, and the complements are reloaded so that tab matches the
        /// server after the change.
        /// </summary>
        private async Task Reabrir(MovimientoBancarioDTO movimiento)
        {
            try
            {
                var respuesta = await _http.PostAsync($"depositos-pendientes/{movimiento.MovimientoBancarioId}/reabrir", null);
                if (!respuesta.IsSuccessStatusCode)
                {
                    var motivo = await respuesta.Content.ReadFromJsonAsync<ApiError>() ?? new ApiError();
                    AlertPersonalizado.Warning("No se pudo reabrir", motivo.message);
                    return;
                }

                var actualizado = await respuesta.Content.ReadFromJsonAsync<MovimientoBancarioDTO>()
                                  ?? new MovimientoBancarioDTO();

                ActualizarContadores(movimiento.Estado, EstadoMovimientoBancario.Pendiente, movimiento.Deposito ?? decimal.Zero);
                MovimientoAMemoria(movimiento, actualizado);
                await CargarComplementosAsync();
                _ = CargarResumenAsync();
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se pudo reabrir", ex.Message);
            }
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Deletes the selected import after a confirmation that names its file and movement count.
        /// Any non-success status is reported as the import no longer existing. On success the
        /// account's imports are reloaded, which selects the first remaining one or clears the
        /// view.
        /// </summary>
        private async Task EliminarImportacion()
        {
            if (ImportacionActual is null)
            {
                return;
            }

            var confirmado = await AlertPersonalizado.Confirm(
                $"¿Eliminar la importación «{ImportacionActual.NombreArchivo}»?",
                $"Se borran sus {ImportacionActual.TotalMovimientos} movimientos (incluidos los conciliados de esta importación).");
            if (!confirmado)
            {
                return;
            }

            try
            {
                // Puts the raw selected id string in the route; a non-null ImportacionActual
                // already shows that it matches a listed import.
                var respuesta = await _http.DeleteAsync($"depositos-pendientes/importaciones/{ImportacionSeleccionadaId}");
                if (!respuesta.IsSuccessStatusCode)
                {
                    AlertPersonalizado.Warning("No se pudo eliminar", "La importación ya no existe.");
                    return;
                }

                if (Guid.TryParse(CuentaSeleccionadaId, out var cuentaId))
                {
                    await CargarImportacionesAsync(cuentaId);
                }
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se pudo eliminar", ex.Message);
            }
        }
#endif

        #endregion

        #region Reglas de clasificación automática

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Opens the rule modal with a blank form. Rules and the chart of accounts are fetched only
        /// while their fields are still null, so reopening the modal reuses them. A non-success
        /// status leaves the chart null, and the next opening requests it again.
        /// </summary>
        private async Task AbrirReglas()
        {
            ModalReglasVisible = true;
            NuevaRegla();

            Reglas ??= await _depositosPendientes.ObtenerReglasAsync();

            if (ListaCuentasContables is null)
            {
                var respuesta = await _http.GetAsync("cuentascontables/listar/planconcuentas?filtro=true");
                if (respuesta.IsSuccessStatusCode)
                {
                    ListaCuentasContables = await respuesta.Content.ReadFromJsonAsync<List<CuentasContables>>();
                }
            }
            StateHasChanged();
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Resets the shared form to a new rule: no id (so GuardarRegla will POST), empty pattern,
        /// scope 0, action Ignorar, priority 100, active and no account. It is also the handler of
        /// the cancel-edit button.
        /// </summary>
        private void NuevaRegla()
        {
            ReglaForm.ReglaClasificacionBancariaId = null;
            ReglaForm.Patron = string.Empty;
            AplicaAForm = 0;
            ReglaForm.Accion = AccionReglaClasificacion.Ignorar;
            ReglaForm.Motivo = null;
            ReglaForm.Prioridad = 100;
            ReglaForm.Activa = true;
            CuentaContableForm = null;
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Copies a listed rule into the form instead of binding to it, so edits reach the list
        /// only after a successful save reloads it.
        /// </summary>
        private void EditarRegla(ReglaClasificacionDTO regla)
        {
            ReglaForm.ReglaClasificacionBancariaId = regla.ReglaClasificacionBancariaId;
            ReglaForm.Patron = regla.Patron;
            AplicaAForm = (int)regla.AplicaA;
            ReglaForm.Accion = regla.Accion;
            ReglaForm.Motivo = regla.Motivo;
            ReglaForm.Prioridad = regla.Prioridad;
            ReglaForm.Activa = regla.Activa;
            // Uses the matching instance from the loaded chart when there is one. If the chart is
            // not loaded or lacks the account, a CuentasContables is built from the rule's own id,
            // number and name, so the form still has a value.
            CuentaContableForm = ListaCuentasContables?
                .FirstOrDefault(x => x.CuentasContablesId == regla.CuentaContableId)
                ?? new CuentasContables { CuentasContablesId = regla.CuentaContableId, Numero = regla.CuentaContableNumero, Nombre = regla.CuentaContableNombre };
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Checks the pattern and, for account rules, the chosen account. It then POSTs a new rule
        /// or PUTs an existing one, depending on whether the form has an id. On success the rules
        /// are reloaded and the form is reset; on failure the form keeps its values for another
        /// try.
        /// </summary>
        private async Task GuardarRegla()
        {
            if (string.IsNullOrWhiteSpace(ReglaForm.Patron))
            {
                AlertPersonalizado.Warning("Falta el patrón", "Escribe el texto que se buscará en el concepto.");
                return;
            }
            if (ReglaForm.Accion == AccionReglaClasificacion.CuentaContable && CuentaContableForm is null)
            {
                AlertPersonalizado.Warning("Falta la cuenta contable", "Selecciona la cuenta contable destino.");
                return;
            }

            GuardandoRegla = true;
            StateHasChanged();
            try
            {
                ReglaForm.AplicaA = (AplicaClasificacion)AplicaAForm;
                // Ignore rules are saved with account id 0. The null-forgiving operator relies on
                // the earlier check that an account rule has CuentaContableForm set.
                ReglaForm.CuentaContableId = ReglaForm.Accion == AccionReglaClasificacion.CuentaContable
                    ? CuentaContableForm!.CuentasContablesId
                    : 0;

                var respuesta = ReglaForm.ReglaClasificacionBancariaId is null
                    ? await _http.PostAsJsonAsync("reglas-clasificacion-bancaria", ReglaForm)
                    : await _http.PutAsJsonAsync($"reglas-clasificacion-bancaria/{ReglaForm.ReglaClasificacionBancariaId}", ReglaForm);

                if (!respuesta.IsSuccessStatusCode)
                {
                    var motivo = await respuesta.Content.ReadFromJsonAsync<ApiError>() ?? new ApiError();
                    AlertPersonalizado.Warning("No se guardó la regla", motivo.message);
                    return;
                }

                Reglas = await _depositosPendientes.ObtenerReglasAsync();
                NuevaRegla();
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se guardó la regla", ex.Message);
            }
            finally
            {
                GuardandoRegla = false;
                StateHasChanged();
            }
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Asks first, then deletes by id and reloads the rule list. A non-success status is
        /// reported as the rule no longer existing.
        /// </summary>
        private async Task EliminarRegla(ReglaClasificacionDTO regla)
        {
            if (!await AlertPersonalizado.Confirm("¿Eliminar la regla?", $"Se eliminará la regla del patrón «{regla.Patron}»."))
            {
                return;
            }

            try
            {
                var respuesta = await _http.DeleteAsync($"reglas-clasificacion-bancaria/{regla.ReglaClasificacionBancariaId}");
                if (!respuesta.IsSuccessStatusCode)
                {
                    AlertPersonalizado.Warning("No se eliminó la regla", "La regla ya no existe.");
                    return;
                }
                Reglas = await _depositosPendientes.ObtenerReglasAsync();
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se eliminó la regla", ex.Message);
            }
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Only hides the modal. The form, the rules and the chart stay loaded for the next
        /// opening.
        /// </summary>
        private void CerrarReglas()
        {
            ModalReglasVisible = false;
            StateHasChanged();
        }
#endif

        #endregion

        #region Resumen de conciliación

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Switches tab. The summary reload is not awaited, while complements are awaited, so the
        /// handler re-renders once they arrive. The deposit and withdrawal tabs need no request
        /// because they read Movimientos.
        /// </summary>
        private async Task CambiarTab(string tab)
        {
            Tab = tab;

            if (tab == "resumen")
            {
                _ = CargarResumenAsync();
            }
            if (tab == "complementos")
            {
                await CargarComplementosAsync();
            }
        }
#endif

        // Loading built in ConciliacionBancaria.ImportarYConciliar.razor.cs (CargarComplementos).
#if false
        /// <summary>
        /// Reloads the complements of the selected import. The finally lowers the flag even when
        /// the request throws, and the exception then reaches the caller.
        /// </summary>
        private async Task CargarComplementosAsync()
        {
            if (!Guid.TryParse(ImportacionSeleccionadaId, out var importacionId))
            {
                return;
            }

            CargandoComplementos = true;
            StateHasChanged();
            try
            {
                Complementos = await _depositosPendientes.ObtenerComplementosAsync(importacionId);
            }
            finally
            {
                CargandoComplementos = false;
                StateHasChanged();
            }
        }
#endif

        // Loading built in ConciliacionBancaria.ImportarYConciliar.razor.cs (CargarResumenDetalle).
#if false
        /// <summary>
        /// Loads the summary of the selected import, or passes null when no import id parses.
        /// Errors clear the summary and show an alert instead of being thrown, which is what allows
        /// callers to discard its task. Both ends call StateHasChanged because most callers do not
        /// await it.
        /// </summary>
        private async Task CargarResumenAsync()
        {
            CargandoResumen = true;
            StateHasChanged();
            try
            {
                Guid? importacionId = Guid.TryParse(ImportacionSeleccionadaId, out var id) ? id : null;
                ResumenDetalle = await _depositosPendientes.ObtenerResumenAsync(importacionId);
            }
            catch (Exception ex)
            {
                ResumenDetalle = null;
                AlertPersonalizado.Error("No se cargó el resumen de conciliación", ex.Message);
            }
            finally
            {
                CargandoResumen = false;
                StateHasChanged();
            }
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Selecciona una importación desde la vista de resumen y regresa al tab de depósitos.
        /// </summary>
        private async Task SeleccionarImportacion(ImportacionResumenDTO importacion)
        {
            // The tab changes to depositos only after the awaited movement load; meanwhile
            // BuildRenderTree shows the spinner, and the click's re-render then shows the
            // deposits.
            ImportacionSeleccionadaId = importacion.ImportacionEstadoCuentaId.ToString();
            Preview = null;
            await CargarMovimientosAsync();
            Tab = "depositos";
        }
#endif

        #endregion

        #region Acciones masivas

        // Repeat of the copy built in ConciliacionBancaria.ImportarYConciliar.razor.cs.
#if false
        /// <summary>
        /// Concilia en lote todas las sugerencias de confianza alta que sigan pendientes.
        /// Recorre las sugerencias actualmente cargadas y aplica el flujo normal de conciliación.
        /// </summary>
        private async Task ConciliarConfianzaAlta()
        {
            // ToList fixes the set and its count before any request. Conciliar turns each item
            // Conciliado, so reading DepositosPendientes again afterwards would no longer include
            // them, and the "de N" in the final message would shrink.
            var movimientos = DepositosPendientes.Where(EsSugerenciaAutomatica).ToList();
            if (movimientos.Count == 0)
            {
                return;
            }

            ConciliandoLote = true;
            StateHasChanged();

            var ok = 0;
            // Requests run one after another, each awaited, so rows update in order and a failure
            // skips only its own movement. Example: 5 suggestions with one rejected by the server
            // give "Se conciliaron 4 de 5 depósitos."
            foreach (var movimiento in movimientos)
            {
                if (!movimiento.PagoSugeridoId.HasValue)
                {
                    continue;
                }
                if (await Conciliar(movimiento, movimiento.PagoSugeridoId.Value))
                {
                    ok++;
                }
            }

            ConciliandoLote = false;
            AlertPersonalizado.Info("Conciliación de lote terminada", $"Se conciliaron {ok} de {movimientos.Count} depósitos.");
            StateHasChanged();
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>Marca como ignorados todos los retiros todavía pendientes (uno por uno, cada item
        /// usa su propio ignorar/log para quedar trazado).</summary>
        private async Task IgnorarTodosRetiros()
        {
            // Snapshot of the pending withdrawals, so the count in the final message is the number
            // that was attempted.
            var retirosPendientes = Retiros.Where(x => x.Estado == EstadoMovimientoBancario.Pendiente).ToList();
            if (retirosPendientes.Count == 0)
            {
                return;
            }

            ConciliandoLote = true;
            StateHasChanged();

            var ok = 0;
            // A request that fails or throws is simply not counted in ok; the final message, which
            // compares ok with the number attempted, is the only place it shows.
            foreach (var movimiento in retirosPendientes)
            {
                var id = movimiento.MovimientoBancarioId;
                try
                {
                    // Posted without a body, so no reason is sent, and each withdrawal gets its
                    // own request.
                    var respuesta = await _http.PostAsync($"depositos-pendientes/{id}/ignorar", null);
                    if (respuesta.IsSuccessStatusCode)
                    {
                        var actualizado = await respuesta.Content.ReadFromJsonAsync<MovimientoBancarioDTO>();
                        if (actualizado is not null)
                        {
                            ActualizarContadores(EstadoMovimientoBancario.Pendiente, EstadoMovimientoBancario.Ignorado, actualizado.Deposito ?? decimal.Zero);
                            ReemplazarEnMemoria(actualizado);
                        }
                        ok++;
                    }
                }
                catch
                { /* se reporta abajo si el lote no terminó completo */ }
            }

            ConciliandoLote = false;
            AlertPersonalizado.Info("Marcado como egreso en lote", $"Se marcaron {ok} de {retirosPendientes.Count} retiros como egresos.");
            _ = CargarResumenAsync();
            StateHasChanged();
        }
#endif

        #endregion

        #region Diálogo de asignar

        // Assignment dialog built in ConciliacionBancaria.AbrirAsignar.razor.cs (modalAsignarOpenClick).
#if false
        /// <summary>
        /// Prepares the assign modal for one deposit. It sets the movement, clears any earlier
        /// customer and rows, shows the modal and loads the customers once.
        /// </summary>
        private async Task AbrirAsignar(MovimientoBancarioDTO movimiento)
        {
            MovimientoAsignar = movimiento;
            ClienteAsignar = null;
            DocumentosAsignar.Clear();
            ModalAsignarVisible = true;

            Clientes ??= await _depositosPendientes.ObtenerClientesAsync();
            StateHasChanged();
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>Al elegir un cliente se precarga la lista de facturas/órdenes con saldo a la mano.</summary>
        private async Task ClienteAsignarCambiado(Cliente? cliente)
        {
            ClienteAsignar = cliente;
            DocumentosAsignar.Clear();

            // Clearing the customer, or a customer id that is not a Guid, leaves an empty row
            // list, and no request is made.
            if (cliente is null || !Guid.TryParse(cliente.ClienteId, out var clienteId))
            {
                return;
            }

            CargandoDocumentos = true;
            StateHasChanged();

            var documentos = await _depositosPendientes.ObtenerDocumentosPendientesAsync(clienteId);
            // Prefills the rows greedily. Documents are taken oldest first, and each gets the
            // smaller of its balance and what is left of the deposit, until nothing is left.
            // Example: a deposit of 1,000 with balances of 600, 300 and 500 gives 600, 300 and
            // 100, all checked; a fourth document would be added unchecked at zero. A missing
            // deposit starts at zero, so every row comes unchecked.
            var restante = MovimientoAsignar?.Deposito ?? decimal.Zero;

            // Se precargan en orden hasta cubrir el monto del depósito.
            foreach (var documento in documentos.OrderBy(x => x.Fecha))
            {
                var incluir = restante > decimal.Zero;
                var importe = incluir ? Math.Min(documento.Pendiente, restante) : decimal.Zero;
                DocumentosAsignar.Add(new DocumentoAsignable(documento, incluir, importe));
                restante -= importe;
            }

            // No StateHasChanged here: the Select2 ValueChanged callback re-renders when this task
            // finishes.
            CargandoDocumentos = false;
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Unchecking zeroes the amount. Checking a row whose amount is zero fills in its whole
        /// balance, not the deposit's remainder, so the total can exceed the deposit and the
        /// difference turns negative. Example: a deposit of 1,000 taken by 600 and 400, plus a
        /// checked 500 row, gives a total of 1,500 and a difference of -500, which keeps the save
        /// button disabled.
        /// </summary>
        private void IncluirCambiado(DocumentoAsignable documento, bool incluir)
        {
            documento.Incluir = incluir;
            if (!incluir)
            {
                documento.Importe = decimal.Zero;
            }
            else if (documento.Importe == decimal.Zero)
            {
                documento.Importe = documento.Documento.Pendiente;
            }
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Creates a payment from the checked rows that have a positive amount and conciliates the
        /// deposit with it. It needs a movement, a customer and a customer id that parses as a
        /// Guid; otherwise nothing is sent.
        /// </summary>
        private async Task GuardarAsignacion()
        {
            if (GuardandoAsignacion || MovimientoAsignar is null || ClienteAsignar is null
                || !Guid.TryParse(ClienteAsignar.ClienteId, out var clienteId))
            {
                return;
            }

            GuardandoAsignacion = true;
            StateHasChanged();

            MovimientoConDocumentosDTO resultado;
            try
            {
                // Checked rows left at zero are dropped here, the same test that sinDocumentos
                // uses to disable the button.
                var seleccionados = DocumentosAsignar
                    .Where(x => x.Incluir && x.Importe > decimal.Zero)
                    .Select(x => new DocumentoAsignacionDTO
                    {
                        TipoOrigen = x.Documento.TipoOrigen,
                        OrigenId = x.Documento.Id,
                        Importe = x.Importe
                    })
                    .ToList();

                var respuesta = await _http.PostAsJsonAsync(
                    $"depositos-pendientes/{MovimientoAsignar.MovimientoBancarioId}/asignar",
                    new AsignarDocumentosRequestDTO { ClienteId = clienteId, Documentos = seleccionados });

                if (!respuesta.IsSuccessStatusCode)
                {
                    var motivo = await respuesta.Content.ReadFromJsonAsync<ApiError>() ?? new ApiError();
                    AlertPersonalizado.Warning("No se pudo asignar", motivo.message);
                    GuardandoAsignacion = false;
                    return;
                }

                resultado = await respuesta.Content.ReadFromJsonAsync<MovimientoConDocumentosDTO>()
                            ?? new MovimientoConDocumentosDTO();
            }
            catch (Exception ex)
            {
                AlertPersonalizado.Error("No se pudo asignar", ex.Message);
                GuardandoAsignacion = false;
                return;
            }

            // The previous state is always taken as Pendiente here, and a null deposit counts as
            // zero.
            ActualizarContadores(EstadoMovimientoBancario.Pendiente, EstadoMovimientoBancario.Conciliado, MovimientoAsignar.Deposito ?? decimal.Zero);
            MovimientoAMemoria(MovimientoAsignar, resultado.Movimiento);
            await CargarComplementosAsync();
            _ = CargarResumenAsync();
            // CerrarAsignacion runs after MovimientoAMemoria because it sets MovimientoAsignar to
            // null.
            CerrarAsignacion();

            AlertPersonalizado.Success("Depósito asignado",
                $"Se creó el pago {resultado.PagoId} con {resultado.DetallesCreados} renglones y se conciliaron {resultado.DetallesActualizados}.");
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Hides the assign modal and drops its movement and rows. The chosen customer and the
        /// customer list are kept; AbrirAsignar resets the customer.
        /// </summary>
        private void CerrarAsignacion()
        {
            ModalAsignarVisible = false;
            GuardandoAsignacion = false;
            MovimientoAsignar = null;
            DocumentosAsignar.Clear();
            StateHasChanged();
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Opens the ignore modal with an empty reason. No request is made until ConfirmarIgnorar
        /// runs.
        /// </summary>
        private void AbrirIgnorar(MovimientoBancarioDTO movimiento)
        {
            MovimientoIgnorar = movimiento;
            MotivoIgnorar = string.Empty;
            ModalIgnorarVisible = true;
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        private void CerrarIgnorar()
        {
            ModalIgnorarVisible = false;
            MovimientoIgnorar = null;
            StateHasChanged();
        }
#endif

        #endregion

        #region Helpers

        // In-memory update of the excluded Conciliar; ConciliacionBancaria.ImportarYConciliar.razor.cs reloads instead (RefrescarTodo).
#if false
        /// <summary>Reemplaza el movimiento de la lista por el que devolvió el servidor.</summary>
        private void ReemplazarEnMemoria(MovimientoBancarioDTO? actualizado)
        {
            // Swaps in the server's object by id, whereas MovimientoAMemoria copies fields into
            // the existing instance. An id that is not in the list is ignored.
            if (actualizado is null)
            {
                return;
            }
            var indice = Movimientos.FindIndex(x => x.MovimientoBancarioId == actualizado.MovimientoBancarioId);
            if (indice >= 0)
            {
                Movimientos[indice] = actualizado;
            }
        }
#endif

        // In-memory update of the excluded Conciliar; ConciliacionBancaria.ImportarYConciliar.razor.cs reloads instead (RefrescarTodo).
#if false
        /// <summary>
        /// Keeps the selected import's counters in step with one state change without asking the
        /// server. Example: conciliating a pending deposit of 500.00 lowers DepositosPendientes by
        /// 1 and its amount by 500.00, and raises Conciliados by 1 and DepositosConciliadosMonto by
        /// 500.00. With no selected import it does nothing.
        /// </summary>
        private void ActualizarContadores(EstadoMovimientoBancario estadoAnterior, EstadoMovimientoBancario estadoNuevo, decimal monto)
        {
            if (ImportacionActual is null)
            {
                return;
            }

            // El palomeo oculta el depósito de "Solo pendientes" sin refrescar la lista,
            // por eso pendientes y conciliados actualizan por separado.
            if (estadoAnterior == EstadoMovimientoBancario.Pendiente)
            {
                ImportacionActual.DepositosPendientes--;
                ImportacionActual.DepositosPendientesMonto -= monto;
            }
            if (estadoNuevo == EstadoMovimientoBancario.Pendiente)
            {
                ImportacionActual.DepositosPendientes++;
                ImportacionActual.DepositosPendientesMonto += monto;
            }

            // At most one of these three buckets is left and at most one entered; Pendiente
            // touches none of them.
            if (estadoAnterior == EstadoMovimientoBancario.Conciliado)
            {
                ImportacionActual.Conciliados--;
                ImportacionActual.DepositosConciliadosMonto -= monto;
            }
            else if (estadoAnterior == EstadoMovimientoBancario.Clasificado)
            {
                ImportacionActual.Clasificados--;
                ImportacionActual.DepositosClasificadosMonto -= monto;
            }
            else if (estadoAnterior == EstadoMovimientoBancario.Ignorado)
            {
                ImportacionActual.Ignorados--;
                ImportacionActual.DepositosIgnoradosMonto -= monto;
            }
            if (estadoNuevo == EstadoMovimientoBancario.Conciliado)
            {
                ImportacionActual.Conciliados++;
                ImportacionActual.DepositosConciliadosMonto += monto;
            }
            else if (estadoNuevo == EstadoMovimientoBancario.Clasificado)
            {
                ImportacionActual.Clasificados++;
                ImportacionActual.DepositosClasificadosMonto += monto;
            }
            else if (estadoNuevo == EstadoMovimientoBancario.Ignorado)
            {
                ImportacionActual.Ignorados++;
                ImportacionActual.DepositosIgnoradosMonto += monto;
            }
        }
#endif

        // In-memory update of the excluded Conciliar; ConciliacionBancaria.ImportarYConciliar.razor.cs reloads instead (RefrescarTodo).
#if false
        /// <summary>
        /// Copies only these fields. Everything else on the row, such as the suggested payment and
        /// its confidence, keeps its old value.
        /// </summary>
        private void MovimientoAMemoria(MovimientoBancarioDTO movimiento, MovimientoBancarioDTO actualizado)
        {
            movimiento.Estado = actualizado.Estado;
            movimiento.PagoConciliadoId = actualizado.PagoConciliadoId;
            movimiento.MotivoIgnorado = actualizado.MotivoIgnorado;
            movimiento.ClienteSugeridoNombre = actualizado.ClienteSugeridoNombre;
            movimiento.FacturasAplicadas = actualizado.FacturasAplicadas;
            movimiento.CuentaContableId = actualizado.CuentaContableId;
            movimiento.CuentaContableNombre = actualizado.CuentaContableNombre;
            movimiento.PolizaId = actualizado.PolizaId;
            movimiento.PolizaNumero = actualizado.PolizaNumero;
            movimiento.DepositosClasificados = actualizado.DepositosClasificados;
            movimiento.DepositosPendientes = actualizado.DepositosPendientes;
        }
#endif

        // Confidence badge built in ConciliacionBancaria.ReglasYAsignacion.razor.cs (ConfianzaBadge).
#if false
        /// <summary>
        /// Marca de confianza de la sugerencia automática: bolita de color con el detalle del motivo
        /// en el tooltip (origen, cliente, monto y diferencia, factura).
        /// </summary>
        private static (string Color, string Titulo) ConfianzaDeMatch(MovimientoBancarioDTO mov)
        {
            // Alta maps to green, Media to yellow, and any other confidence to grey.
            var color = mov.ConfianzaSugerencia switch
            {
                ConfianzaMatchBancario.Alta => "bg-success",
                ConfianzaMatchBancario.Media => "bg-warning",
                _ => "bg-secondary"
            };

            // Tooltip lines are joined with Environment.NewLine. Each optional line appears only
            // when its value is set, and the invoice line only when FacturasAplicadas is above
            // zero.
            var titulo = $"Confianza: {ETiquetas.ConfianzaSugerencia(mov.ConfianzaSugerencia)}"
                         + $"{Environment.NewLine}Origen: {ETiquetas.OrigenSugerencia(mov.OrigenSugerencia)}";

            if (!string.IsNullOrWhiteSpace(mov.ClienteSugeridoNombre))
            {
                titulo += $"{Environment.NewLine}Cliente: {mov.ClienteSugeridoNombre}";
            }
            if (mov.MontoPagoPendiente is not null)
            {
                titulo += $"{Environment.NewLine}Pago pendiente: {Money(mov.MontoPagoPendiente)}";
            }
            if (mov.FacturasAplicadas > 0)
            {
                titulo += $"{Environment.NewLine}Facturas: {mov.FacturasAplicadas}";
            }
            if (mov.DiferenciaMonto is not null)
            {
                titulo += $"{Environment.NewLine}Diferencia: {Money(mov.DiferenciaMonto)} ({mov.DiferenciaClasificacion})";
            }

            return (color, titulo);
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>Chips con las señales detectadas: RFC, cuenta y folio encontrado en el concepto.</summary>
        private static MarkupString SenalesChips(MovimientoBancarioDTO mov)
        {
            // Builds raw HTML because the result is returned as a MarkupString, which Blazor
            // inserts without escaping. Every value taken from the movement goes through
            // HtmlEncode first.
            var chips = "";
            if (mov.ClienteIdentificado)
            {
                // When the customer was identified but no RFC was detected, the chip text falls
                // back to the word cliente.
                chips += "<span class=\"badge badge-soft-primary mr-1\" title=\"Se identificó el cliente por su RFC o cuenta\">"
                         + $"{HtmlEncode(mov.RfcDetectado ?? "cliente")}</span>";
            }
            else if (mov.RfcDetectado is not null)
            {
                // RFC en el concepto pero no coincide con ningún cliente.
                chips += $"<span class=\"badge badge-soft-info mr-1\" title=\"RFC detectado en el concepto\">{HtmlEncode(mov.RfcDetectado)}</span>";
            }
            if (mov.FolioDetectado is not null)
            {
                chips += $"<span class=\"badge badge-soft-info mr-1\" title=\"Folio de {HtmlEncode(ETiquetas.TipoDocumentoPorOrigen(mov.TipoOrigenFolio))} detectado en el concepto\">Folio {HtmlEncode(mov.FolioDetectado)}</span>";
            }
            // With no signals a dash is shown, so the cell is never blank.
            return new MarkupString(string.IsNullOrEmpty(chips)
                ? "<span class=\"text-400\">—</span>"
                : chips);
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Joins the document type label, its number (empty when null) and the date with an
        /// abbreviated month name from the current culture, separated by a middle dot.
        /// </summary>
        private static string DescribirDocAsignable(DocumentoAsignable doc)
        {
            var d = doc.Documento;
            return $"{ETiquetas.TipoDocumentoPorOrigen(d.TipoOrigen)} {d.Numero ?? ""} · {d.Fecha:dd/MMM/yyyy}";
        }
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Any value other than SoloDepositos and SoloRetiros reads as deposits and withdrawals.
        /// </summary>
        private static string DescribirAplicaA(AplicaClasificacion aplicaA) => aplicaA switch
        {
            AplicaClasificacion.SoloDepositos => "Solo depósitos",
            AplicaClasificacion.SoloRetiros => "Solo retiros",
            _ => "Depósitos y retiros"
        };
#endif

        // Repeat of the copy built in ConciliacionBancaria.ReglasYAsignacion.razor.cs.
#if false
        /// <summary>
        /// Example: a 75-character concept with max 70 returns its first 70 characters plus an
        /// ellipsis, 71 in all; strings of 70 characters or fewer come back unchanged.
        /// </summary>
        private static string Truncar(string valor, int max) =>
            valor.Length <= max ? valor : valor[..max] + "…";
#endif

        // Repeat of the copy built in ConciliacionBancaria.TablaDepositos.razor.cs.
#if false
        /// <summary>
        /// Documento que se puede asignar a un depósito: pago pendiente o factura/orden con saldo.
        /// </summary>
        public class DocumentoAsignable
        {
            /// <summary>
            /// Readonly reference to the pending document. Incluir and Importe are plain mutable
            /// fields that the modal's checkbox and amount input write directly.
            /// </summary>
            public readonly DocumentoPendienteDTO Documento;
            public bool Incluir;
            public decimal Importe;

            public DocumentoAsignable(DocumentoPendienteDTO documento, bool incluir, decimal importe)
            {
                Documento = documento;
                Incluir = incluir;
                Importe = importe;
            }

            public string Etiqueta => Documento.Etiqueta;
        }
#endif

        #endregion

        #region Vista

        /// <summary>
        /// The render tree is built by hand. The integer passed to each Open or Add call is a
        /// sequence number that Blazor uses to match nodes between renders, so each must stay a
        /// fixed literal for its place in the code; loops reuse the same number on every pass. The
        /// header card always renders, the preview card whenever Preview is set, then a spinner, an
        /// empty-state card or the active tab's body, and last the three modals.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(3);
                card.AddComponentParameter(4, "Class", "card-header pb-0");
                card.AddAttribute(5, "ChildContent", (RenderFragment)RenderEncabezado);
                card.CloseComponent();
            }));
            builder.CloseComponent();

            if (Preview is not null)
            {
                builder.OpenComponent<Card>(179);
                builder.AddComponentParameter(180, "Class", "card mb-3 border-primary");
                builder.AddAttribute(181, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<CardCabecera>(182);
                    card.AddComponentParameter(183, "Class", "card-header bg-soft-primary");
                    card.AddAttribute(184, "ChildContent", (RenderFragment)RenderVistaPreviaCabecera);
                    card.CloseComponent();
                    card.OpenComponent<CardContenido>(197);
                    card.AddComponentParameter(198, "Class", "card-body");
                    card.AddAttribute(199, "ChildContent", (RenderFragment)RenderVistaPreviaContenido);
                    card.CloseComponent();
                    card.OpenComponent<CardAcciones>(270);
                    card.AddComponentParameter(271, "Class", "card-footer border-top text-right");
                    card.AddAttribute(272, "ChildContent", (RenderFragment)RenderVistaPreviaAcciones);
                    card.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The spinner comes first: while accounts or movements load, neither the empty state
            // nor any tab body is drawn.
            if (Cargando || CargandoMovimientos)
            {
                builder.OpenComponent<BarraProgresivaCircular>(288);
                builder.AddComponentParameter(289, "IsLoading", true);
                builder.CloseComponent();
            }
            else if (ImportacionActual is null && Preview is null)
            {
                builder.OpenComponent<Card>(290);
                builder.AddComponentParameter(291, "Class", "card");
                builder.AddAttribute(292, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<CardContenido>(293);
                    card.AddComponentParameter(294, "Class", "card-body text-center py-5");
                    card.AddAttribute(295, "ChildContent", (RenderFragment)(cuerpo =>
                    {
                        cuerpo.OpenComponent<Icono>(296);
                        cuerpo.AddComponentParameter(297, "Icon", "fas fa-file-csv fa-3x text-300 mb-3");
                        cuerpo.CloseComponent();
                        cuerpo.OpenComponent<Texto>(299);
                        cuerpo.AddComponentParameter(300, "Typo", Typo.body1);
                        cuerpo.AddComponentParameter(301, "Class", "text-600");
                        cuerpo.AddAttribute(302, "ChildContent", (RenderFragment)(texto =>
                            texto.AddContent(303, "No hay estados de cuenta importados. Sube el CSV de Banorte para comenzar.")));
                        cuerpo.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else if (ImportacionActual is not null)
            {
                // Each tab is a separate if on the same string; an unknown Tab renders nothing
                // here.
                if (Tab == "depositos")
                {
                    builder.OpenComponent<Card>(304);
                    builder.AddComponentParameter(305, "Class", "card");
                    builder.AddAttribute(306, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<CardCabecera>(307);
                        card.AddComponentParameter(308, "Class", "card-header d-flex align-items-center");
                        card.AddAttribute(309, "ChildContent", (RenderFragment)RenderCabeceraDepositos);
                        card.CloseComponent();
                        card.OpenComponent<CardContenido>(330);
                        card.AddComponentParameter(331, "Class", "card-body p-0");
                        card.AddAttribute(332, "ChildContent", (RenderFragment)RenderTablaDepositos);
                        card.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                if (Tab == "retiros")
                {
                    builder.OpenComponent<Card>(461);
                    builder.AddComponentParameter(462, "Class", "card");
                    builder.AddAttribute(463, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<CardCabecera>(464);
                        card.AddComponentParameter(465, "Class", "card-header d-flex align-items-center");
                        card.AddAttribute(466, "ChildContent", (RenderFragment)RenderCabeceraRetiros);
                        card.CloseComponent();
                        card.OpenComponent<CardContenido>(482);
                        card.AddComponentParameter(483, "Class", "card-body p-0");
                        card.AddAttribute(484, "ChildContent", (RenderFragment)RenderTablaRetiros);
                        card.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                if (Tab == "complementos")
                {
                    builder.OpenComponent<Card>(541);
                    builder.AddComponentParameter(542, "Class", "card");
                    builder.AddAttribute(543, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<CardCabecera>(544);
                        card.AddComponentParameter(545, "Class", "card-header");
                        card.AddAttribute(546, "ChildContent", (RenderFragment)(cabecera =>
                        {
                            cabecera.OpenComponent<Texto>(547);
                            cabecera.AddComponentParameter(548, "Typo", Typo.body2);
                            cabecera.AddComponentParameter(549, "Class", "text-600 mb-0");
                            cabecera.AddAttribute(550, "ChildContent", (RenderFragment)(texto =>
                                texto.AddContent(551, "Pagos conciliados de esta importación; timbra el complemento de pago (REP) de los que falten.")));
                            cabecera.CloseComponent();
                        }));
                        card.CloseComponent();
                        card.OpenComponent<CardContenido>(553);
                        card.AddComponentParameter(554, "Class", "card-body p-0");
                        card.AddAttribute(555, "ChildContent", (RenderFragment)RenderTablaComplementos);
                        card.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                if (Tab == "resumen")
                {
                    // The summary renders only inside this branch, so it needs ImportacionActual
                    // to be non-null.
                    RenderResumen(builder);
                }
            }

            // The modals are always added and only EsVisible changes. Their close callbacks clear
            // the matching dialog state.
            builder.OpenComponent<ModalContent>(791);
            builder.AddComponentParameter(792, "EsVisible", ModalAsignarVisible);
            builder.AddComponentParameter(793, "Titulo", "Conciliar depósito");
            builder.AddComponentParameter(794, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
            builder.AddComponentParameter(795, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarAsignacion));
            builder.AddAttribute(796, "ChildContent", (RenderFragment)RenderModalAsignar);
            builder.CloseComponent();

            builder.OpenComponent<ModalContent>(897);
            builder.AddComponentParameter(898, "EsVisible", ModalIgnorarVisible);
            builder.AddComponentParameter(899, "Titulo", "Ignorar movimiento");
            builder.AddComponentParameter(900, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
            builder.AddComponentParameter(901, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarIgnorar));
            builder.AddAttribute(902, "ChildContent", (RenderFragment)RenderModalIgnorar);
            builder.CloseComponent();

            builder.OpenComponent<ModalContent>(931);
            builder.AddComponentParameter(932, "EsVisible", ModalReglasVisible);
            builder.AddComponentParameter(933, "Titulo", "Reglas de clasificación automática");
            builder.AddComponentParameter(934, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
            builder.AddComponentParameter(935, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarReglas));
            builder.AddAttribute(936, "ChildContent", (RenderFragment)RenderModalReglas);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders the header: title, account select, rules button and hidden file input. When
        /// there are imports it adds the import select with counters and actions, and it ends with
        /// the tab strip.
        /// </summary>
        private void RenderEncabezado(RenderTreeBuilder b)
        {
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "row align-items-center");
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "col");
            b.OpenComponent<Texto>(10);
            b.AddComponentParameter(11, "Typo", Typo.h5);
            b.AddComponentParameter(12, "Class", "mb-0");
            b.AddAttribute(13, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<Icono>(14);
                t.AddComponentParameter(15, "Icon", "fas fa-university mr-2");
                t.CloseComponent();
                t.AddContent(16, "Conciliación bancaria");
            }));
            b.CloseComponent();
            b.OpenComponent<Texto>(18);
            b.AddComponentParameter(19, "Typo", Typo.body2);
            b.AddComponentParameter(20, "Class", "text-500 mb-0");
            b.AddAttribute(21, "ChildContent", (RenderFragment)(t =>
                t.AddContent(22, "Importa el estado de cuenta (Banorte CSV o Inbursa xlsx), concilia los depósitos contra pagos y genera los complementos")));
            b.CloseComponent();
            b.CloseElement();

            b.OpenElement(24, "div");
            b.AddAttribute(25, "class", "col-auto");
            b.OpenElement(26, "div");
            b.AddAttribute(27, "class", "form-row align-items-center");

            b.OpenElement(28, "div");
            b.AddAttribute(29, "class", "col-auto");
            // The select is not bound. Each option gets a selected attribute from
            // CuentaSeleccionadaId, and changes arrive through CuentaCambiada.
            b.OpenElement(30, "select");
            b.AddAttribute(31, "class", "form-control form-control-sm");
            b.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CuentaCambiada));
            b.OpenElement(33, "option");
            // The blank first option sends an empty value, which CuentaCambiada stores but cannot
            // parse, so the previous account's data stays on screen.
            b.AddAttribute(34, "value");
            b.AddContent(35, "— Cuenta bancaria —");
            b.CloseElement();
            foreach (var cuenta in Cuentas)
            {
                b.OpenElement(36, "option");
                b.AddAttribute(37, "value", cuenta.CuentasBancariasId);
                b.AddAttribute(38, "selected", CuentaSeleccionadaId == cuenta.CuentasBancariasId.ToString());
                b.AddContent(39, cuenta.Nombre);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(41, "div");
            b.AddAttribute(42, "class", "col-auto");
            b.OpenComponent<Boton>(43);
            b.AddComponentParameter(44, "Class", "btn btn-falcon-default btn-sm");
            b.AddComponentParameter(45, "ButtonType", ButtonType.Button);
            b.AddComponentParameter(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirReglas));
            b.AddComponentParameter(47, "title", "Reglas de clasificación automática");
            b.AddAttribute(48, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<Icono>(49);
                t.AddComponentParameter(50, "Icon", "fas fa-sliders-h mr-1");
                t.CloseComponent();
                t.AddContent(51, "Reglas");
            }));
            b.CloseComponent();
            b.CloseElement();

            b.OpenElement(53, "div");
            b.AddAttribute(54, "class", "col-auto");
            // The InputFile is hidden inside a label styled as a button, and clicking the label
            // opens the file picker. accept only filters the picker; ArchivoSeleccionado still
            // checks the extension.
            b.OpenElement(55, "label");
            b.AddAttribute(56, "class", "btn btn-falcon-default btn-sm mb-0");
            b.OpenComponent<Icono>(57);
            b.AddComponentParameter(58, "Icon", "fas fa-file-upload mr-1");
            b.CloseComponent();
            b.AddContent(59, SubiendoArchivo ? "Leyendo..." : "Subir estado de cuenta");
            b.OpenComponent<InputFile>(61);
            b.AddComponentParameter(62, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ArchivoSeleccionado));
            b.AddComponentParameter(63, "accept", ".csv,.txt,.xlsx");
            b.AddComponentParameter(64, "style", "display:none");
            b.AddComponentParameter(65, "disabled", SubiendoArchivo);
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // The import select and its actions appear only when the account has imports.
            if (Importaciones.Any())
            {
                b.OpenElement(66, "div");
                b.AddAttribute(67, "class", "form-row align-items-center mt-2");
                b.AddMarkupContent(68, "<div class=\"col-auto\"><label class=\"mb-0 fs--1 text-600\">Importación:</label></div>\n");
                b.OpenElement(69, "div");
                b.AddAttribute(70, "class", "col-auto");
                b.OpenElement(71, "select");
                b.AddAttribute(72, "class", "form-control form-control-sm");
                b.AddAttribute(73, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ImportacionCambiada));
                foreach (var importacion in Importaciones)
                {
                    b.OpenElement(74, "option");
                    b.AddAttribute(75, "value", importacion.ImportacionEstadoCuentaId);
                    b.AddAttribute(76, "selected", ImportacionSeleccionadaId == importacion.ImportacionEstadoCuentaId.ToString());
                    b.AddContent(77, importacion.NombreArchivo);
                    b.AddContent(78, " — ");
                    b.AddContent(79, importacion.FechaImportacion.ToString("dd/MMM/yyyy HH:mm"));
                    b.AddContent(80, " (");
                    b.AddContent(81, importacion.TotalMovimientos);
                    b.AddContent(82, " movs)");
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();

                // Read once into a local because ImportacionActual searches the list on every
                // access.
                var actual = ImportacionActual;
                if (actual is not null)
                {
                    b.OpenElement(83, "div");
                    b.AddAttribute(84, "class", "col-auto fs--1 text-600");
                    b.OpenElement(85, "span");
                    b.AddAttribute(86, "class", "badge badge-soft-primary mr-1");
                    // These badges read counters that ActualizarContadores changes locally, so
                    // they move as rows are handled, before any summary reload returns.
                    b.AddContent(87, actual.DepositosPendientes);
                    b.AddContent(88, " depósitos pendientes");
                    b.CloseElement();
                    b.AddMarkupContent(89, "\n");
                    b.OpenElement(90, "span");
                    b.AddAttribute(91, "class", "badge badge-soft-success mr-1");
                    b.AddContent(92, actual.Conciliados);
                    b.AddContent(93, " conciliados");
                    b.CloseElement();
                    b.AddMarkupContent(94, "\n");
                    b.OpenElement(95, "span");
                    b.AddAttribute(96, "class", "badge badge-soft-secondary mr-1");
                    b.AddContent(97, actual.Ignorados);
                    b.AddContent(98, " ignorados");
                    b.CloseElement();
                    b.CloseElement();

                    b.OpenElement(100, "div");
                    b.AddAttribute(101, "class", "col-auto");
                    b.OpenComponent<Boton>(102);
                    b.AddComponentParameter(103, "Class", "btn btn-falcon-default btn-sm");
                    b.AddComponentParameter(104, "ButtonType", ButtonType.Button);
                    // A lambda is needed because AplicarReglas takes an optional parameter; null
                    // means no reglaId in the query.
                    b.AddComponentParameter(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AplicarReglas(null)));
                    b.AddComponentParameter(106, "Disabled", AplicandoReglas);
                    b.AddComponentParameter(107, "title", "Clasifica/ignora los movimientos pendientes según las reglas");
                    b.AddAttribute(108, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenComponent<Icono>(109);
                        t.AddComponentParameter(110, "Icon", "fas fa-magic mr-1");
                        t.CloseComponent();
                        t.AddContent(111, AplicandoReglas ? "Aplicando..." : "Aplicar reglas");
                    }));
                    b.CloseComponent();
                    b.CloseElement();

                    // Shown only when PolizasPendientes is above zero, and the button text repeats
                    // that count.
                    if (actual.PolizasPendientes > 0)
                    {
                        b.OpenElement(112, "div");
                        b.AddAttribute(113, "class", "col-auto");
                        b.OpenComponent<Boton>(114);
                        b.AddComponentParameter(115, "Class", "btn btn-falcon-default btn-sm");
                        b.AddComponentParameter(116, "ButtonType", ButtonType.Button);
                        b.AddComponentParameter(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerarPolizas));
                        b.AddComponentParameter(118, "Disabled", GenerandoPolizas);
                        b.AddComponentParameter(119, "title", "Genera una póliza contable (cargo/abono) por cada movimiento clasificado");
                        b.AddAttribute(120, "ChildContent", (RenderFragment)(t =>
                        {
                            t.OpenComponent<Icono>(121);
                            t.AddComponentParameter(122, "Icon", "fas fa-balance-scale mr-1");
                            t.CloseComponent();
                            t.AddContent(123, GenerandoPolizas ? "Generando..." : $"Generar {actual.PolizasPendientes} póliza(s)");
                        }));
                        b.CloseComponent();
                        b.CloseElement();
                    }

                    b.OpenElement(124, "div");
                    b.AddAttribute(125, "class", "col-auto");
                    b.OpenComponent<Boton>(126);
                    b.AddComponentParameter(127, "Class", "btn btn-link btn-sm text-danger p-0");
                    b.AddComponentParameter(128, "ButtonType", ButtonType.Button);
                    b.AddComponentParameter(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EliminarImportacion));
                    b.AddComponentParameter(130, "title", "Eliminar esta importación");
                    b.AddAttribute(131, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenComponent<Icono>(132);
                        t.AddComponentParameter(133, "Icon", "fas fa-trash-alt");
                        t.CloseComponent();
                    }));
                    b.CloseComponent();
                    b.CloseElement();
                }
                b.CloseElement();
            }

            b.OpenElement(134, "ul");
            b.AddAttribute(135, "class", "nav nav-tabs card-header-tabs mt-2");

            b.OpenElement(136, "li");
            b.AddAttribute(137, "class", "nav-item");
            b.OpenElement(138, "a");
            // Inactive tabs get the class "nav-link " with a trailing space, because null
            // concatenates as an empty string.
            b.AddAttribute(139, "class", "nav-link " + (Tab == "depositos" ? "active" : null));
            b.AddAttribute(140, "style", "cursor:pointer");
            b.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarTab("depositos")));
            b.OpenComponent<Icono>(142);
            b.AddComponentParameter(143, "Icon", "fas fa-arrow-down mr-1");
            b.CloseComponent();
            b.AddContent(144, "Depósitos (");
            // The count follows SoloPendientes, so with the switch on this tab counts pending
            // deposits only.
            b.AddContent(145, Depositos.Count());
            b.AddContent(146, ")");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(148, "li");
            b.AddAttribute(149, "class", "nav-item");
            b.OpenElement(150, "a");
            b.AddAttribute(151, "class", "nav-link " + (Tab == "retiros" ? "active" : null));
            b.AddAttribute(152, "style", "cursor:pointer");
            b.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarTab("retiros")));
            b.OpenComponent<Icono>(154);
            b.AddComponentParameter(155, "Icon", "fas fa-arrow-up mr-1");
            b.CloseComponent();
            b.AddContent(156, "Retiros (");
            b.AddContent(157, Retiros.Count());
            b.AddContent(158, ")");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(160, "li");
            b.AddAttribute(161, "class", "nav-item");
            b.OpenElement(162, "a");
            b.AddAttribute(163, "class", "nav-link " + (Tab == "complementos" ? "active" : null));
            b.AddAttribute(164, "style", "cursor:pointer");
            b.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarTab("complementos")));
            b.OpenComponent<Icono>(166);
            b.AddComponentParameter(167, "Icon", "fas fa-file-signature mr-1");
            b.CloseComponent();
            b.AddContent(168, "Complementos");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(170, "li");
            b.AddAttribute(171, "class", "nav-item");
            b.OpenElement(172, "a");
            b.AddAttribute(173, "class", "nav-link " + (Tab == "resumen" ? "active" : null));
            b.AddAttribute(174, "style", "cursor:pointer");
            b.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarTab("resumen")));
            b.OpenComponent<Icono>(176);
            b.AddComponentParameter(177, "Icon", "fas fa-chart-pie mr-1");
            b.CloseComponent();
            b.AddContent(178, "Resumen");
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }

        /// <summary>
        /// Called only while Preview is set, which the null-forgiving operator relies on. The
        /// format badge is left out when FormatoDetectado is empty.
        /// </summary>
        private void RenderVistaPreviaCabecera(RenderTreeBuilder b)
        {
            b.OpenComponent<Texto>(185);
            b.AddComponentParameter(186, "Typo", Typo.h6);
            b.AddComponentParameter(187, "Class", "mb-0");
            b.AddAttribute(188, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<Icono>(189);
                t.AddComponentParameter(190, "Icon", "fas fa-eye mr-2");
                t.CloseComponent();
                t.AddContent(191, "Vista previa: ");
                t.AddContent(192, ArchivoNombre);
                if (!string.IsNullOrEmpty(Preview!.FormatoDetectado))
                {
                    t.OpenElement(193, "span");
                    t.AddAttribute(194, "class", "badge badge-soft-info ml-2");
                    t.AddContent(195, Preview.FormatoDetectado);
                    t.CloseElement();
                }
            }));
            b.CloseComponent();
        }

        /// <summary>
        /// When the preview has errors, only the errors are listed and the summary and table are
        /// skipped; RenderVistaPreviaAcciones hides the import button in the same case.
        /// </summary>
        private void RenderVistaPreviaContenido(RenderTreeBuilder b)
        {
            var preview = Preview!;
            if (preview.Errores.Any())
            {
                b.OpenElement(200, "div");
                b.AddAttribute(201, "class", "alert alert-danger py-2");
                foreach (var error in preview.Errores)
                {
                    b.OpenElement(202, "div");
                    b.AddContent(203, error);
                    b.CloseElement();
                }
                b.CloseElement();
                return;
            }

            b.OpenElement(204, "div");
            b.AddAttribute(205, "class", "fs--1 mb-2");
            b.OpenElement(206, "span");
            b.AddAttribute(207, "class", "badge badge-soft-info mr-2");
            b.AddContent(208, preview.MovimientosEnArchivo);
            b.AddContent(209, " movimientos");
            b.CloseElement();
            b.AddMarkupContent(210, "\n");
            b.OpenElement(211, "span");
            b.AddAttribute(212, "class", "badge badge-soft-success mr-2");
            b.AddContent(213, preview.Depositos);
            b.AddContent(214, " depósitos = ");
            b.AddContent(215, Money(preview.SumaDepositos));
            b.CloseElement();
            b.AddMarkupContent(216, "\n");
            b.OpenElement(217, "span");
            b.AddAttribute(218, "class", "badge badge-soft-warning mr-2");
            b.AddContent(219, preview.Retiros);
            b.AddContent(220, " retiros = ");
            b.AddContent(221, Money(preview.SumaRetiros));
            b.CloseElement();
            // The period badge needs a start date; a missing end date prints nothing after the
            // dash.
            if (preview.PeriodoInicio.HasValue)
            {
                b.OpenElement(222, "span");
                b.AddAttribute(223, "class", "badge badge-soft-secondary mr-2");
                b.AddContent(224, preview.PeriodoInicio.Value.ToString("dd/MMM"));
                b.AddContent(225, " – ");
                b.AddContent(226, preview.PeriodoFin?.ToString("dd/MMM/yyyy"));
                b.CloseElement();
            }
            if (preview.MovimientosDuplicados > 0)
            {
                b.OpenElement(227, "span");
                b.AddAttribute(228, "class", "badge badge-soft-danger mr-2");
                b.AddContent(229, preview.MovimientosDuplicados);
                b.AddContent(230, " ya importados (se omiten)");
                b.CloseElement();
            }
            b.CloseElement();

            if (preview.Advertencias.Any())
            {
                b.OpenElement(231, "div");
                b.AddAttribute(232, "class", "alert alert-warning py-2 fs--1");
                foreach (var advertencia in preview.Advertencias)
                {
                    b.OpenElement(233, "div");
                    b.AddContent(234, advertencia);
                    b.CloseElement();
                }
                b.CloseElement();
            }

            b.OpenElement(235, "div");
            b.AddAttribute(236, "class", "table-responsive");
            b.AddAttribute(237, "style", "max-height: 320px; overflow-y:auto");
            b.OpenElement(238, "table");
            b.AddAttribute(239, "class", "table table-sm table-striped fs--1 mb-0");
            b.AddMarkupContent(240, "<thead class=\"bg-200 text-900\"><tr><th>Fecha</th><th>Mov</th><th>Concepto</th>"
                + "<th class=\"text-right\">Retiro</th><th class=\"text-right\">Depósito</th><th>Señales</th><th></th></tr></thead>");
            b.OpenElement(241, "tbody");
            foreach (var movimiento in preview.VistaPrevia)
            {
                b.OpenElement(242, "tr");
                // Rows marked as duplicates stay listed but greyed and tagged, matching the count
                // of omitted movements above.
                b.AddAttribute(243, "class", movimiento.EsDuplicado ? "text-400" : null);
                b.OpenElement(244, "td");
                b.AddAttribute(245, "class", "text-nowrap");
                b.AddContent(246, movimiento.Fecha.ToString("dd/MMM"));
                b.CloseElement();
                b.OpenElement(248, "td");
                b.AddContent(249, movimiento.NumeroMovimiento);
                b.CloseElement();
                b.OpenElement(251, "td");
                b.OpenElement(252, "span");
                b.AddAttribute(253, "title", movimiento.Concepto);
                b.AddContent(254, Truncar(movimiento.Concepto, 70));
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(256, "td");
                b.AddAttribute(257, "class", "text-right text-nowrap");
                b.AddContent(258, Money(movimiento.Retiro));
                b.CloseElement();
                b.OpenElement(260, "td");
                b.AddAttribute(261, "class", "text-right text-nowrap font-weight-semi-bold");
                b.AddContent(262, Money(movimiento.Deposito));
                b.CloseElement();
                b.OpenElement(264, "td");
                b.AddContent(265, SenalesChips(movimiento));
                b.CloseElement();
                b.OpenElement(267, "td");
                b.AddContent(268, movimiento.EsDuplicado ? "duplicado" : null);
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Cancel is always offered. Import needs no errors and at least one new movement, so a
        /// file made only of duplicates can be viewed but not imported.
        /// </summary>
        private void RenderVistaPreviaAcciones(RenderTreeBuilder b)
        {
            b.OpenComponent<Boton>(273);
            b.AddComponentParameter(274, "Class", "btn btn-falcon-default btn-sm mr-2");
            b.AddComponentParameter(275, "ButtonType", ButtonType.Button);
            b.AddComponentParameter(276, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelarPreview));
            b.AddAttribute(277, "ChildContent", (RenderFragment)(t => t.AddContent(278, "Cancelar")));
            b.CloseComponent();

            var preview = Preview!;
            if (!preview.Errores.Any() && preview.MovimientosNuevos > 0)
            {
                b.OpenComponent<Boton>(279);
                b.AddComponentParameter(280, "Class", "btn btn-primary btn-sm");
                b.AddComponentParameter(281, "ButtonType", ButtonType.Button);
                b.AddComponentParameter(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmarImportacion));
                b.AddComponentParameter(283, "Disabled", Importando);
                b.AddAttribute(284, "ChildContent", (RenderFragment)(t =>
                {
                    t.OpenComponent<Icono>(285);
                    t.AddComponentParameter(286, "Icon", "fas fa-check mr-1");
                    t.CloseComponent();
                    t.AddContent(287, Importando ? "Importando..." : $"Importar {preview.MovimientosNuevos} movimientos");
                }));
                b.CloseComponent();
            }
        }

        /// <summary>
        /// Deposit tab header: the Solo pendientes switch and, when pending suggestions exist, the
        /// bulk conciliation button.
        /// </summary>
        private void RenderCabeceraDepositos(RenderTreeBuilder b)
        {
            b.OpenElement(310, "div");
            b.AddAttribute(311, "class", "custom-control custom-switch mr-3");
            b.OpenElement(312, "input");
            b.AddAttribute(313, "type", "checkbox");
            b.AddAttribute(314, "class", "custom-control-input");
            b.AddAttribute(315, "id", "soloPendientes");
            b.AddAttribute(316, "checked", SoloPendientes);
            // A checkbox change event carries a bool, so the cast holds, and the event's automatic
            // re-render filters Depositos again.
            b.AddAttribute(317, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { SoloPendientes = (bool)e.Value!; }));
            b.CloseElement();
            b.AddMarkupContent(319, "<label class=\"custom-control-label fs--1\" for=\"soloPendientes\">Solo pendientes</label>");
            b.CloseElement();

            // Uses the same filter as ConciliarConfianzaAlta, so the number on the button is the
            // number of movements it will try.
            var altas = DepositosPendientes.Where(EsSugerenciaAutomatica).ToList();
            if (altas.Any())
            {
                b.OpenComponent<Boton>(320);
                b.AddComponentParameter(321, "Class", "btn btn-success btn-sm ml-auto");
                b.AddComponentParameter(322, "ButtonType", ButtonType.Button);
                b.AddComponentParameter(323, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConciliarConfianzaAlta));
                b.AddComponentParameter(324, "Disabled", ConciliandoLote);
                b.AddAttribute(325, "ChildContent", (RenderFragment)(t =>
                {
                    t.OpenComponent<Icono>(326);
                    t.AddComponentParameter(327, "Icon", "fas fa-bolt mr-1");
                    t.CloseComponent();
                    t.AddContent(328, ConciliandoLote ? "Conciliando..." : $"Conciliar {altas.Count} de confianza alta");
                }));
                b.CloseComponent();
            }
        }

        /// <summary>
        /// Withdrawal tab header: an explanatory line and, while pending withdrawals remain, the
        /// bulk ignore button.
        /// </summary>
        private void RenderCabeceraRetiros(RenderTreeBuilder b)
        {
            b.OpenComponent<Texto>(467);
            b.AddComponentParameter(468, "Typo", Typo.body2);
            b.AddComponentParameter(469, "Class", "text-600 mb-0");
            b.AddAttribute(470, "ChildContent", (RenderFragment)(t =>
                t.AddContent(471, "Los retiros son egresos (pagos a proveedores, comisiones, impuestos); no se concilian contra pagos de clientes en esta versión.")));
            b.CloseComponent();

            // Only pending withdrawals are counted, and the button disappears when none are left.
            var retirosPendientes = Retiros.Where(x => x.Estado == EstadoMovimientoBancario.Pendiente).ToList();
            if (retirosPendientes.Any())
            {
                b.OpenComponent<Boton>(472);
                b.AddComponentParameter(473, "Class", "btn btn-falcon-default btn-sm ml-auto text-nowrap");
                b.AddComponentParameter(474, "ButtonType", ButtonType.Button);
                b.AddComponentParameter(475, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IgnorarTodosRetiros));
                b.AddComponentParameter(476, "Disabled", ConciliandoLote);
                b.AddAttribute(477, "ChildContent", (RenderFragment)(t =>
                {
                    t.OpenComponent<Icono>(478);
                    t.AddComponentParameter(479, "Icon", "fas fa-ban mr-1");
                    t.CloseComponent();
                    t.AddContent(480, ConciliandoLote ? "Procesando..." : $"Marcar {retirosPendientes.Count} como egresos");
                }));
                b.CloseComponent();
            }
        }

        /// <summary>
        /// Lists every withdrawal of the import whatever its state. The description cell shows the
        /// detected name when there is one, and otherwise the concept cut to 60 characters, with
        /// the full concept as tooltip.
        /// </summary>
        private void RenderTablaRetiros(RenderTreeBuilder b)
        {
            b.OpenElement(485, "div");
            b.AddAttribute(486, "class", "table-responsive");
            b.OpenElement(487, "table");
            b.AddAttribute(488, "class", "table table-sm table-striped fs--1 mb-0");
            b.AddMarkupContent(489, "<thead class=\"bg-200 text-900\"><tr><th class=\"text-nowrap\">Fecha</th><th class=\"text-right\">Retiro</th>"
                + "<th>Beneficiario / concepto</th><th>Señales</th><th>Estado</th></tr></thead>");
            b.OpenElement(490, "tbody");
            var retiros = Retiros;
            foreach (var movimiento in retiros)
            {
                b.OpenElement(491, "tr");
                b.OpenElement(492, "td");
                b.AddAttribute(493, "class", "text-nowrap align-middle");
                b.AddContent(494, movimiento.Fecha.ToString("dd/MMM"));
                b.OpenElement(495, "div");
                b.AddAttribute(496, "class", "text-500");
                b.AddContent(497, "mov ");
                b.AddContent(498, movimiento.NumeroMovimiento);
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(500, "td");
                b.AddAttribute(501, "class", "text-right align-middle text-nowrap");
                b.AddContent(502, Money(movimiento.Retiro));
                b.CloseElement();
                b.OpenElement(504, "td");
                b.AddAttribute(505, "class", "align-middle");
                b.OpenElement(506, "span");
                b.AddAttribute(507, "title", movimiento.Concepto);
                b.AddContent(508, string.IsNullOrWhiteSpace(movimiento.NombreDetectado) ? Truncar(movimiento.Concepto, 60) : movimiento.NombreDetectado);
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(510, "td");
                b.AddAttribute(511, "class", "align-middle");
                b.AddContent(512, SenalesChips(movimiento));
                b.CloseElement();
                b.OpenElement(514, "td");
                b.AddAttribute(515, "class", "align-middle");
                // State column: ignored rows show their reason; classified rows show their account
                // name, or Clasificado, plus a policy badge once a policy number exists; anything
                // else gets a Pendiente badge.
                if (movimiento.Estado == EstadoMovimientoBancario.Ignorado)
                {
                    b.OpenElement(516, "span");
                    b.AddAttribute(517, "class", "badge badge-soft-secondary");
                    b.AddContent(518, movimiento.MotivoIgnorado);
                    b.CloseElement();
                }
                else if (movimiento.Estado == EstadoMovimientoBancario.Clasificado)
                {
                    b.OpenElement(519, "span");
                    b.AddAttribute(520, "class", "badge badge-soft-info");
                    b.OpenComponent<Icono>(521);
                    b.AddComponentParameter(522, "Icon", "fas fa-book mr-1");
                    b.CloseComponent();
                    b.AddContent(523, movimiento.CuentaContableNombre ?? "Clasificado");
                    b.CloseElement();
                    if (movimiento.PolizaNumero.HasValue)
                    {
                        b.OpenElement(524, "span");
                        b.AddAttribute(525, "class", "badge badge-soft-success ml-1");
                        b.OpenComponent<Icono>(526);
                        b.AddComponentParameter(527, "Icon", "fas fa-balance-scale mr-1");
                        b.CloseComponent();
                        b.AddContent(528, "Póliza ");
                        b.AddContent(529, movimiento.PolizaNumero);
                        b.CloseElement();
                    }
                }
                else
                {
                    b.AddMarkupContent(530, "<span class=\"badge badge-soft-primary\">Pendiente</span>");
                }
                // Non-pending rows get a reopen button, replaced by a spinner while their id is in
                // Procesando.
                if (movimiento.Estado != EstadoMovimientoBancario.Pendiente)
                {
                    if (Procesando.Contains(movimiento.MovimientoBancarioId))
                    {
                        b.AddMarkupContent(531, "<span class=\"spinner-border spinner-border-sm text-primary ml-2\" role=\"status\"></span>");
                    }
                    else
                    {
                        b.OpenComponent<Boton>(532);
                        b.AddComponentParameter(533, "Class", "btn btn-link btn-sm p-0 ml-2");
                        b.AddComponentParameter(534, "ButtonType", ButtonType.Button);
                        b.AddComponentParameter(535, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reabrir(movimiento)));
                        b.AddComponentParameter(536, "title", "Regresar a pendiente");
                        b.AddAttribute(537, "ChildContent", (RenderFragment)(t =>
                        {
                            t.OpenComponent<Icono>(538);
                            t.AddComponentParameter(539, "Icon", "fas fa-undo fs--2");
                            t.CloseComponent();
                        }));
                        b.CloseComponent();
                    }
                }
                b.CloseElement();
                b.CloseElement();
            }
            // The empty-state row spans the five header columns.
            if (!retiros.Any())
            {
                b.AddMarkupContent(540, "<tr><td colspan=\"5\" class=\"text-center text-500 py-4\">No hay retiros en esta importación</td></tr>");
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Complements table: a spinner while loading, otherwise one row per complement. A null
        /// list draws no rows and no empty message; only an empty loaded list shows the message.
        /// </summary>
        private void RenderTablaComplementos(RenderTreeBuilder b)
        {
            if (CargandoComplementos)
            {
                b.OpenElement(556, "div");
                b.AddAttribute(557, "class", "p-4");
                b.OpenComponent<BarraProgresivaCircular>(558);
                b.AddComponentParameter(559, "IsLoading", true);
                b.CloseComponent();
                b.CloseElement();
                return;
            }

            b.OpenElement(560, "div");
            b.AddAttribute(561, "class", "table-responsive");
            b.OpenElement(562, "table");
            b.AddAttribute(563, "class", "table table-sm table-striped fs--1 mb-0");
            b.AddMarkupContent(564, "<thead class=\"bg-200 text-900\"><tr><th>Pago</th><th>Fecha</th><th class=\"text-right\">Monto</th>"
                + "<th>Cliente</th><th>Orden</th><th>Complemento</th><th class=\"text-right\"></th></tr></thead>");
            b.OpenElement(565, "tbody");
            foreach (var complemento in Complementos ?? new List<ComplementoPendienteDTO>())
            {
                b.OpenElement(566, "tr");
                b.OpenElement(567, "td");
                b.AddAttribute(568, "class", "align-middle");
                b.AddContent(569, complemento.FolioPago);
                b.CloseElement();
                b.OpenElement(571, "td");
                b.AddAttribute(572, "class", "align-middle text-nowrap");
                b.AddContent(573, complemento.FechaPago?.ToString("dd/MMM/yyyy"));
                b.CloseElement();
                b.OpenElement(575, "td");
                b.AddAttribute(576, "class", "align-middle text-right text-nowrap");
                b.AddContent(577, Money(complemento.Monto));
                b.CloseElement();
                b.OpenElement(579, "td");
                b.AddAttribute(580, "class", "align-middle");
                b.AddContent(581, complemento.ClienteNombre);
                b.CloseElement();
                b.OpenElement(583, "td");
                b.AddAttribute(584, "class", "align-middle");
                b.AddContent(585, complemento.FolioOrden);
                b.CloseElement();
                b.OpenElement(587, "td");
                b.AddAttribute(588, "class", "align-middle");
                if (complemento.Timbrado)
                {
                    b.OpenElement(589, "span");
                    b.AddAttribute(590, "class", "badge badge-soft-success");
                    b.OpenComponent<Icono>(591);
                    b.AddComponentParameter(592, "Icon", "fas fa-check mr-1");
                    b.CloseComponent();
                    b.AddContent(593, "Timbrado");
                    b.CloseElement();
                }
                else
                {
                    b.AddMarkupContent(594, "<span class=\"badge badge-soft-warning\">Pendiente</span>");
                }
                b.CloseElement();
                b.OpenElement(596, "td");
                b.AddAttribute(597, "class", "align-middle text-right");
                // Stamped complements show only the badge. Unstamped ones get the Timbrar button,
                // or a spinner while their payment id is in Procesando.
                if (!complemento.Timbrado)
                {
                    if (Procesando.Contains(complemento.PagoId))
                    {
                        b.AddMarkupContent(598, "<span class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></span>");
                    }
                    else
                    {
                        b.OpenComponent<Boton>(599);
                        b.AddComponentParameter(600, "Class", "btn btn-primary btn-sm");
                        b.AddComponentParameter(601, "ButtonType", ButtonType.Button);
                        b.AddComponentParameter(602, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TimbrarComplemento(complemento)));
                        b.AddAttribute(603, "ChildContent", (RenderFragment)(t =>
                        {
                            t.OpenComponent<Icono>(604);
                            t.AddComponentParameter(605, "Icon", "fas fa-file-signature mr-1");
                            t.CloseComponent();
                            t.AddContent(606, "Timbrar");
                        }));
                        b.CloseComponent();
                    }
                }
                b.CloseElement();
                b.CloseElement();
            }
            if (Complementos is not null && !Complementos.Any())
            {
                b.AddMarkupContent(607, "<tr><td colspan=\"7\" class=\"text-center text-500 py-4\">No hay pagos conciliados en esta importación</td></tr>");
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Summary tab: the import table always shows, followed by a spinner or the two detail
        /// cards. If the summary failed and is null, only the import table remains.
        /// </summary>
        private void RenderResumen(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(608);
            builder.AddComponentParameter(609, "Class", "card mb-3");
            builder.AddAttribute(610, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(611);
                card.AddComponentParameter(612, "Class", "card-header");
                card.AddAttribute(613, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenComponent<Texto>(614);
                    cabecera.AddComponentParameter(615, "Typo", Typo.h6);
                    cabecera.AddComponentParameter(616, "Class", "mb-0");
                    cabecera.AddAttribute(617, "ChildContent", (RenderFragment)(t =>
                        t.AddContent(618, "Importaciones (haz clic en una para trabajarla)")));
                    cabecera.CloseComponent();
                }));
                card.CloseComponent();
                card.OpenComponent<CardContenido>(620);
                card.AddComponentParameter(621, "Class", "card-body p-0");
                card.AddAttribute(622, "ChildContent", (RenderFragment)RenderTablaImportaciones);
                card.CloseComponent();
            }));
            builder.CloseComponent();

            if (CargandoResumen)
            {
                builder.OpenComponent<BarraProgresivaCircular>(710);
                builder.AddComponentParameter(711, "IsLoading", true);
                builder.CloseComponent();
            }
            else if (ResumenDetalle is not null)
            {
                builder.OpenElement(712, "div");
                builder.AddAttribute(713, "class", "row");

                builder.OpenElement(714, "div");
                builder.AddAttribute(715, "class", "col-lg-6 mb-3");
                builder.OpenComponent<Card>(716);
                builder.AddComponentParameter(717, "Class", "card h-100");
                builder.AddAttribute(718, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<CardCabecera>(719);
                    card.AddComponentParameter(720, "Class", "card-header");
                    card.AddAttribute(721, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenComponent<Texto>(722);
                        cabecera.AddComponentParameter(723, "Typo", Typo.h6);
                        cabecera.AddComponentParameter(724, "Class", "mb-0");
                        cabecera.AddAttribute(725, "ChildContent", (RenderFragment)(t =>
                        {
                            t.OpenComponent<Icono>(726);
                            t.AddComponentParameter(727, "Icon", "fas fa-book mr-2");
                            t.CloseComponent();
                            t.AddContent(728, "Clasificado por cuenta contable");
                        }));
                        cabecera.CloseComponent();
                    }));
                    card.CloseComponent();
                    card.OpenComponent<CardContenido>(730);
                    card.AddComponentParameter(731, "Class", "card-body p-0");
                    card.AddAttribute(732, "ChildContent", (RenderFragment)RenderResumenPorCuenta);
                    card.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(754, "div");
                builder.AddAttribute(755, "class", "col-lg-6 mb-3");
                builder.OpenComponent<Card>(756);
                builder.AddComponentParameter(757, "Class", "card h-100");
                builder.AddAttribute(758, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<CardCabecera>(759);
                    card.AddComponentParameter(760, "Class", "card-header");
                    card.AddAttribute(761, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenComponent<Texto>(762);
                        cabecera.AddComponentParameter(763, "Typo", Typo.h6);
                        cabecera.AddComponentParameter(764, "Class", "mb-0");
                        cabecera.AddAttribute(765, "ChildContent", (RenderFragment)(t =>
                        {
                            t.OpenComponent<Icono>(766);
                            t.AddComponentParameter(767, "Icon", "fas fa-users mr-2");
                            t.CloseComponent();
                            t.AddContent(768, "Conciliado por cliente");
                        }));
                        cabecera.CloseComponent();
                    }));
                    card.CloseComponent();
                    card.OpenComponent<CardContenido>(770);
                    card.AddComponentParameter(771, "Class", "card-body p-0");
                    card.AddAttribute(772, "ChildContent", (RenderFragment)RenderResumenPorCliente);
                    card.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        /// <summary>
        /// One clickable row per import, with the selected one highlighted; a click calls
        /// SeleccionarImportacion, which returns to the deposits tab.
        /// </summary>
        private void RenderTablaImportaciones(RenderTreeBuilder b)
        {
            b.OpenElement(623, "div");
            b.AddAttribute(624, "class", "table-responsive");
            b.OpenElement(625, "table");
            b.AddAttribute(626, "class", "table table-sm table-striped fs--1 mb-0");
            b.AddMarkupContent(627, "<thead class=\"bg-200 text-900\"><tr><th>Archivo</th><th>Cuenta</th><th class=\"text-nowrap\">Periodo</th>"
                + "<th class=\"text-right\">Movs</th><th class=\"text-right\">Depósitos</th><th class=\"text-right\">Conciliado</th>"
                + "<th class=\"text-right\">Clasificado</th><th class=\"text-right\">Ignorado</th><th class=\"text-right\">Pendiente</th>"
                + "<th class=\"text-nowrap\" title=\"Complementos de pago timbrados / total de pagos conciliados\">REP</th>"
                + "<th style=\"min-width:110px\">Avance</th></tr></thead>");
            b.OpenElement(628, "tbody");
            foreach (var importacion in Importaciones)
            {
                var seleccionada = ImportacionSeleccionadaId == importacion.ImportacionEstadoCuentaId.ToString();
                // Progress is the share of movements no longer pending, and a zero total gives 0
                // instead of dividing by zero. Example: 9 movements with 2 pending give 7
                // processed and 700 / 9, which is 77 when the counts are integers.
                var procesados = importacion.TotalMovimientos - importacion.Pendientes;
                var avance = importacion.TotalMovimientos > 0 ? procesados * 100 / importacion.TotalMovimientos : 0;

                b.OpenElement(629, "tr");
                b.AddAttribute(630, "class", seleccionada ? "bg-soft-primary" : null);
                b.AddAttribute(631, "style", "cursor:pointer");
                b.AddAttribute(632, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SeleccionarImportacion(importacion)));
                b.OpenElement(633, "td");
                b.AddAttribute(634, "class", "align-middle");
                b.AddContent(635, importacion.NombreArchivo);
                b.OpenElement(636, "div");
                b.AddAttribute(637, "class", "text-500 fs--2");
                b.AddContent(638, importacion.FechaImportacion.ToString("dd/MMM/yyyy HH:mm"));
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(640, "td");
                b.AddAttribute(641, "class", "align-middle");
                b.AddContent(642, importacion.CuentaNombre);
                b.CloseElement();
                b.OpenElement(644, "td");
                b.AddAttribute(645, "class", "align-middle text-nowrap");
                b.AddContent(646, importacion.PeriodoInicio?.ToString("dd/MMM/yy"));
                b.AddContent(647, " – ");
                b.AddContent(648, importacion.PeriodoFin?.ToString("dd/MMM/yy"));
                b.CloseElement();
                b.OpenElement(650, "td");
                b.AddAttribute(651, "class", "align-middle text-right");
                b.AddContent(652, importacion.TotalMovimientos);
                b.CloseElement();
                b.OpenElement(654, "td");
                b.AddAttribute(655, "class", "align-middle text-right text-nowrap");
                b.AddContent(656, Money(importacion.SumaDepositos));
                b.CloseElement();
                b.OpenElement(658, "td");
                b.AddAttribute(659, "class", "align-middle text-right text-nowrap");
                b.AddContent(660, Money(importacion.DepositosConciliadosMonto));
                b.OpenElement(661, "div");
                b.AddAttribute(662, "class", "text-500 fs--2");
                b.AddContent(663, importacion.Conciliados);
                b.AddContent(664, " movs");
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(666, "td");
                b.AddAttribute(667, "class", "align-middle text-right text-nowrap");
                b.AddContent(668, Money(importacion.DepositosClasificadosMonto));
                b.OpenElement(669, "div");
                b.AddAttribute(670, "class", "text-500 fs--2");
                b.AddContent(671, importacion.Clasificados);
                b.AddContent(672, " movs");
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(674, "td");
                b.AddAttribute(675, "class", "align-middle text-right text-nowrap");
                b.AddContent(676, Money(importacion.DepositosIgnoradosMonto));
                b.OpenElement(677, "div");
                b.AddAttribute(678, "class", "text-500 fs--2");
                b.AddContent(679, importacion.Ignorados);
                b.AddContent(680, " movs");
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(682, "td");
                b.AddAttribute(683, "class", "align-middle text-right text-nowrap font-weight-semi-bold");
                b.AddContent(684, Money(importacion.DepositosPendientesMonto));
                b.OpenElement(685, "div");
                b.AddAttribute(686, "class", "text-500 fs--2 font-weight-normal");
                b.AddContent(687, importacion.Pendientes);
                b.AddContent(688, " movs");
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(690, "td");
                b.AddAttribute(691, "class", "align-middle text-nowrap");
                b.AddContent(692, importacion.ComplementosTimbrados);
                b.AddContent(693, " / ");
                // The REP column shows stamped complements over stamped plus pending ones.
                b.AddContent(694, importacion.ComplementosTimbrados + importacion.ComplementosPendientes);
                b.CloseElement();
                b.OpenElement(696, "td");
                b.AddAttribute(697, "class", "align-middle");
                b.OpenElement(698, "div");
                b.AddAttribute(699, "class", "progress");
                b.AddAttribute(700, "style", "height: 6px");
                b.OpenElement(701, "div");
                b.AddAttribute(702, "class", "progress-bar bg-success");
                b.AddAttribute(703, "style", "width:" + avance + "%");
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(705, "div");
                b.AddAttribute(706, "class", "text-500 fs--2");
                b.AddContent(707, avance);
                b.AddContent(708, "% procesado");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            if (!Importaciones.Any())
            {
                b.AddMarkupContent(709, "<tr><td colspan=\"11\" class=\"text-center text-500 py-4\">Aún no hay importaciones</td></tr>");
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Account breakdown of the summary, called only when ResumenDetalle is set. Negative net
        /// totals are shown in red.
        /// </summary>
        private void RenderResumenPorCuenta(RenderTreeBuilder b)
        {
            var filas = ResumenDetalle!.Clasificacion;
            b.OpenElement(733, "div");
            b.AddAttribute(734, "class", "table-responsive");
            b.OpenElement(735, "table");
            b.AddAttribute(736, "class", "table table-sm table-striped fs--1 mb-0");
            b.AddMarkupContent(737, "<thead class=\"bg-200 text-900\"><tr><th>Cuenta</th><th class=\"text-right\">Movs</th><th class=\"text-right\">Efecto neto</th></tr></thead>");
            b.OpenElement(738, "tbody");
            foreach (var fila in filas)
            {
                b.OpenElement(739, "tr");
                b.OpenElement(740, "td");
                b.AddContent(741, fila.CuentaNumero);
                b.AddContent(742, " ");
                b.AddContent(743, fila.CuentaNombre);
                b.CloseElement();
                b.OpenElement(745, "td");
                b.AddAttribute(746, "class", "text-right");
                b.AddContent(747, fila.Movimientos);
                b.CloseElement();
                b.OpenElement(749, "td");
                b.AddAttribute(750, "class", "text-right text-nowrap " + (fila.Total < decimal.Zero ? "text-danger" : null));
                b.AddContent(751, Money(fila.Total));
                b.CloseElement();
                b.CloseElement();
            }
            if (!filas.Any())
            {
                b.AddMarkupContent(752, "<tr><td colspan=\"3\" class=\"text-center text-500 py-3\">Sin movimientos clasificados</td></tr>");
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Customer breakdown of the summary, also called only when ResumenDetalle is set; an empty
        /// list shows a single message row.
        /// </summary>
        private void RenderResumenPorCliente(RenderTreeBuilder b)
        {
            var filas = ResumenDetalle!.Clientes;
            b.OpenElement(773, "div");
            b.AddAttribute(774, "class", "table-responsive");
            b.OpenElement(775, "table");
            b.AddAttribute(776, "class", "table table-sm table-striped fs--1 mb-0");
            b.AddMarkupContent(777, "<thead class=\"bg-200 text-900\"><tr><th>Cliente</th><th class=\"text-right\">Pagos</th><th class=\"text-right\">Total</th></tr></thead>");
            b.OpenElement(778, "tbody");
            foreach (var fila in filas)
            {
                b.OpenElement(779, "tr");
                b.OpenElement(780, "td");
                b.AddContent(781, fila.ClienteNombre);
                b.CloseElement();
                b.OpenElement(783, "td");
                b.AddAttribute(784, "class", "text-right");
                b.AddContent(785, fila.Pagos);
                b.CloseElement();
                b.OpenElement(787, "td");
                b.AddAttribute(788, "class", "text-right text-nowrap");
                b.AddContent(789, Money(fila.Total));
                b.CloseElement();
                b.CloseElement();
            }
            if (!filas.Any())
            {
                b.AddMarkupContent(790, "<tr><td colspan=\"3\" class=\"text-center text-500 py-3\">Sin depósitos conciliados</td></tr>");
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Assign modal body: the deposit header, the customer selector, and then one of these: a
        /// spinner, nothing while no customer is chosen, the document table with totals and the
        /// save button, or a message when the customer has no open documents.
        /// </summary>
        private void RenderModalAsignar(RenderTreeBuilder b)
        {
            var movimiento = MovimientoAsignar;
            if (movimiento is null)
            {
                return;
            }

            b.OpenElement(797, "div");
            b.AddAttribute(798, "class", "mb-2 fs--1");
            b.OpenElement(799, "span");
            b.AddAttribute(800, "class", "font-weight-semi-bold");
            b.AddContent(801, "Depósito de ");
            b.AddContent(802, Money(movimiento.Deposito));
            b.CloseElement();
            b.AddMarkupContent(803, "\n");
            b.OpenElement(804, "span");
            b.AddAttribute(805, "class", "text-600");
            b.AddContent(806, " del ");
            b.AddContent(807, movimiento.Fecha.ToString("dd/MMM/yyyy"));
            b.AddContent(808, " — mov ");
            b.AddContent(809, movimiento.NumeroMovimiento);
            b.CloseElement();
            b.AddMarkupContent(810, "\n");
            b.OpenElement(811, "div");
            b.AddAttribute(812, "class", "text-500 mt-1");
            b.AddAttribute(813, "title", movimiento.Concepto);
            b.AddContent(814, Truncar(movimiento.Concepto, 120));
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(815, "div");
            b.AddAttribute(816, "class", "form-group");
            b.OpenComponent<InputLabel>(817);
            b.AddAttribute(818, "ChildContent", (RenderFragment)(t => t.AddContent(819, "Cliente")));
            b.CloseComponent();
            if (Clientes is not null)
            {
                b.OpenComponent<Select2<Cliente>>(820);
                b.AddComponentParameter(821, "Placeholder", "Seleccionar cliente");
                b.AddComponentParameter(822, "Id", "cliente-asignar");
                b.AddComponentParameter(823, "Data", Clientes);
                b.AddComponentParameter(824, "TextExpression", new Func<Cliente, string>(item => item.Nombre));
                // ValueExpression points at ClienteAsignar. Changes arrive through ValueChanged,
                // which calls ClienteAsignarCambiado to load the customer's documents.
                b.AddComponentParameter(825, "ValueExpression", (Expression<Func<Cliente>>)(() => ClienteAsignar!));
                b.AddComponentParameter(826, "Value", ClienteAsignar);
                b.AddComponentParameter(827, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, (Cliente item) => ClienteAsignarCambiado(item)));
                b.CloseComponent();
            }
            else
            {
                b.OpenComponent<BarraProgresivaCircular>(828);
                b.AddComponentParameter(829, "IsLoading", true);
                b.CloseComponent();
            }
            b.CloseElement();

            // While documents load, only the spinner shows under the selector.
            if (CargandoDocumentos)
            {
                b.OpenComponent<BarraProgresivaCircular>(830);
                b.AddComponentParameter(831, "IsLoading", true);
                b.CloseComponent();
                return;
            }

            if (ClienteAsignar is null)
            {
                return;
            }

            if (DocumentosAsignar.Any())
            {
                b.OpenElement(832, "div");
                b.AddAttribute(833, "class", "table-responsive");
                b.AddAttribute(834, "style", "max-height: 280px; overflow-y:auto");
                b.OpenElement(835, "table");
                b.AddAttribute(836, "class", "table table-sm fs--1 mb-2");
                b.AddMarkupContent(837, "<thead class=\"bg-200 text-900\"><tr><th></th><th>Documento</th><th class=\"text-right\">Pendiente</th>"
                    + "<th class=\"text-right\" style=\"width:140px\">A pagar</th></tr></thead>");
                b.OpenElement(838, "tbody");
                foreach (var documento in DocumentosAsignar)
                {
                    b.OpenElement(839, "tr");
                    b.OpenElement(840, "td");
                    b.AddAttribute(841, "class", "align-middle");
                    b.OpenElement(842, "input");
                    b.AddAttribute(843, "type", "checkbox");
                    b.AddAttribute(844, "checked", documento.Incluir);
                    // Calls IncluirCambiado, which zeroes or refills the amount; the event's
                    // re-render updates the totals and the save button.
                    b.AddAttribute(845, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { IncluirCambiado(documento, (bool)e.Value!); }));
                    b.CloseElement();
                    b.CloseElement();
                    b.OpenElement(847, "td");
                    b.AddAttribute(848, "class", "align-middle");
                    b.AddContent(849, DescribirDocAsignable(documento));
                    b.CloseElement();
                    b.OpenElement(851, "td");
                    b.AddAttribute(852, "class", "align-middle text-right");
                    b.AddContent(853, Money(documento.Documento.Pendiente));
                    b.CloseElement();
                    b.OpenElement(855, "td");
                    b.AddAttribute(856, "class", "align-middle");
                    b.OpenElement(857, "input");
                    b.AddAttribute(858, "type", "number");
                    b.AddAttribute(859, "step", "0.01");
                    b.AddAttribute(860, "min", "0");
                    b.AddAttribute(861, "class", "form-control form-control-sm text-right");
                    // The amount input is disabled while its row is unchecked, so only checked
                    // rows can be edited.
                    b.AddAttribute(862, "disabled", !documento.Incluir);
                    // Amounts are formatted and parsed with the invariant culture, so the decimal
                    // separator is always a dot whatever the browser culture. The binder writes
                    // straight into the row's Importe.
                    b.AddAttribute(863, "value", BindConverter.FormatValue(documento.Importe, CultureInfo.InvariantCulture));
                    b.AddAttribute(864, "onchange", EventCallback.Factory.CreateBinder(this, (decimal valor) => { documento.Importe = valor; }, documento.Importe, CultureInfo.InvariantCulture));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(866, "div");
                b.AddAttribute(867, "class", "fs--1 text-right mb-2");
                b.AddContent(868, "Asignado: ");
                b.OpenElement(869, "span");
                b.AddAttribute(870, "class", "font-weight-semi-bold");
                b.AddContent(871, Money(TotalAsignado));
                b.CloseElement();
                b.AddContent(872, " de ");
                b.AddContent(873, Money(movimiento.Deposito));
                // The difference is shown whenever it is not exactly zero, even inside the 0.01
                // tolerance that the save button allows.
                if (DiferenciaAsignada != decimal.Zero)
                {
                    b.OpenElement(874, "span");
                    b.AddAttribute(875, "class", "text-danger ml-2");
                    b.AddContent(876, "(diferencia ");
                    b.AddContent(877, Money(DiferenciaAsignada));
                    b.AddContent(878, ")");
                    b.CloseElement();
                }
                b.CloseElement();

                var sinDocumentos = !DocumentosAsignar.Any(x => x.Incluir && x.Importe > decimal.Zero);
                b.OpenElement(880, "div");
                b.AddAttribute(881, "class", "text-right");
                b.OpenComponent<Boton>(882);
                b.AddComponentParameter(883, "Class", "btn btn-primary btn-sm");
                b.AddComponentParameter(884, "ButtonType", ButtonType.Button);
                // Save stays disabled while saving, while the assigned total is more than 0.01
                // away from the deposit, or while no checked row has a positive amount. Example: a
                // deposit of 1,000.00 with 999.995 assigned leaves 0.005 and is allowed; 999.98 is
                // not.
                b.AddComponentParameter(885, "Disabled", GuardandoAsignacion || Math.Abs(DiferenciaAsignada) > 0.01m || sinDocumentos);
                b.AddComponentParameter(886, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarAsignacion));
                b.AddAttribute(887, "ChildContent", (RenderFragment)(t =>
                {
                    t.OpenComponent<Icono>(888);
                    t.AddComponentParameter(889, "Icon", "fas fa-check mr-1");
                    t.CloseComponent();
                    t.AddContent(890, GuardandoAsignacion ? "Guardando..." : "Crear pago y conciliar");
                }));
                b.CloseComponent();
                b.CloseElement();
                return;
            }

            b.OpenComponent<Texto>(891);
            b.AddComponentParameter(892, "Typo", Typo.body2);
            b.AddComponentParameter(893, "Class", "text-500");
            b.AddAttribute(894, "ChildContent", (RenderFragment)(t =>
                t.AddContent(895, "El cliente no tiene documentos con saldo pendiente.")));
            b.CloseComponent();
        }

        /// <summary>
        /// Ignore modal body: the concept cut to 120 characters and a reason field that commits on
        /// change, that is, when the input loses focus or Enter is pressed.
        /// </summary>
        private void RenderModalIgnorar(RenderTreeBuilder b)
        {
            if (MovimientoIgnorar is null)
            {
                return;
            }

            b.OpenElement(903, "div");
            b.AddAttribute(904, "class", "mb-2 fs--1 text-600");
            b.AddContent(905, Truncar(MovimientoIgnorar.Concepto, 120));
            b.CloseElement();

            b.OpenElement(907, "div");
            b.AddAttribute(908, "class", "form-group");
            b.OpenComponent<InputLabel>(909);
            b.AddAttribute(910, "ChildContent", (RenderFragment)(t => t.AddContent(911, "Motivo")));
            b.CloseComponent();
            b.OpenElement(913, "input");
            b.AddAttribute(914, "type", "text");
            b.AddAttribute(915, "class", "form-control");
            b.AddAttribute(916, "placeholder", "Ej. traspaso interno, no aplica a clientes...");
            b.AddAttribute(917, "value", BindConverter.FormatValue(MotivoIgnorar));
            b.AddAttribute(918, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => { MotivoIgnorar = valor; }, MotivoIgnorar));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(920, "div");
            b.AddAttribute(921, "class", "text-right");
            b.OpenComponent<Boton>(922);
            b.AddComponentParameter(923, "Class", "btn btn-secondary btn-sm");
            b.AddComponentParameter(924, "ButtonType", ButtonType.Button);
            b.AddComponentParameter(925, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmarIgnorar));
            b.AddAttribute(926, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<Icono>(927);
                t.AddComponentParameter(928, "Icon", "fas fa-ban mr-1");
                t.CloseComponent();
                t.AddContent(929, "Ignorar");
            }));
            b.CloseComponent();
            b.CloseElement();
        }

        /// <summary>
        /// Rules modal body: a short explanation, the rule list with edit and delete buttons, and
        /// the create or edit form below it.
        /// </summary>
        private void RenderModalReglas(RenderTreeBuilder b)
        {
            b.OpenComponent<Texto>(937);
            b.AddComponentParameter(938, "Typo", Typo.body2);
            b.AddComponentParameter(939, "Class", "text-600");
            b.AddAttribute(940, "ChildContent", (RenderFragment)(t =>
            {
                t.AddMarkupContent(941, "\nCuando el concepto de un movimiento contiene el patrón, la regla lo ");
                t.AddMarkupContent(942, "<b>ignora</b> o lo ");
                t.AddMarkupContent(943, "<b>aplica a una cuenta contable</b>\n(ej. \"INTERESES GANADOS\" → Productos financieros). Se aplican con el botón ");
                t.OpenComponent<Icono>(944);
                t.AddComponentParameter(945, "Icon", "fas fa-magic");
                t.CloseComponent();
                t.AddMarkupContent(946, " \"Aplicar reglas\".\n");
            }));
            b.CloseComponent();

            // The table appears only when at least one rule exists; inactive rules stay listed but
            // greyed.
            if (Reglas?.Any() == true)
            {
                b.OpenElement(947, "div");
                b.AddAttribute(948, "class", "table-responsive mt-2");
                b.AddAttribute(949, "style", "max-height: 220px; overflow-y:auto");
                b.OpenElement(950, "table");
                b.AddAttribute(951, "class", "table table-sm fs--1 mb-2");
                b.AddMarkupContent(952, "<thead class=\"bg-200 text-900\"><tr><th>Patrón</th><th>Aplica a</th><th>Acción</th><th></th><th></th></tr></thead>");
                b.OpenElement(953, "tbody");
                foreach (var regla in Reglas)
                {
                    b.OpenElement(954, "tr");
                    b.AddAttribute(955, "class", regla.Activa ? null : "text-400");
                    b.OpenElement(956, "td");
                    b.AddAttribute(957, "class", "align-middle");
                    b.AddContent(958, regla.Patron);
                    b.CloseElement();
                    b.OpenElement(960, "td");
                    b.AddAttribute(961, "class", "align-middle");
                    b.AddContent(962, DescribirAplicaA(regla.AplicaA));
                    b.CloseElement();
                    b.OpenElement(964, "td");
                    b.AddAttribute(965, "class", "align-middle");
                    if (regla.Accion == AccionReglaClasificacion.CuentaContable)
                    {
                        b.OpenElement(966, "span");
                        b.AddAttribute(967, "class", "badge badge-soft-info");
                        b.AddContent(968, regla.CuentaContable);
                        b.CloseElement();
                    }
                    else
                    {
                        b.OpenElement(971, "span");
                        b.AddAttribute(972, "class", "badge badge-soft-secondary");
                        b.AddContent(973, "Ignorar");
                        b.AddContent(974, string.IsNullOrEmpty(regla.Motivo) ? null : ": " + regla.Motivo);
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.OpenElement(976, "td");
                    b.AddAttribute(977, "class", "align-middle");
                    b.AddContent(978, regla.Activa ? null : "inactiva");
                    b.CloseElement();
                    b.OpenElement(980, "td");
                    b.AddAttribute(981, "class", "align-middle text-right text-nowrap");
                    b.OpenComponent<Boton>(982);
                    b.AddComponentParameter(983, "Class", "btn btn-link btn-sm p-0 mr-2");
                    b.AddComponentParameter(984, "ButtonType", ButtonType.Button);
                    // Edit only copies the rule into the form below, so the heading switches to
                    // Editar regla and the cancel-edit button appears.
                    b.AddComponentParameter(985, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { EditarRegla(regla); }));
                    b.AddAttribute(986, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenComponent<Icono>(987);
                        t.AddComponentParameter(988, "Icon", "fas fa-pen fs--2");
                        t.CloseComponent();
                    }));
                    b.CloseComponent();
                    b.AddMarkupContent(989, "\n");
                    b.OpenComponent<Boton>(990);
                    b.AddComponentParameter(991, "Class", "btn btn-link btn-sm p-0 text-danger");
                    b.AddComponentParameter(992, "ButtonType", ButtonType.Button);
                    b.AddComponentParameter(993, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EliminarRegla(regla)));
                    b.AddAttribute(994, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenComponent<Icono>(995);
                        t.AddComponentParameter(996, "Icon", "fas fa-trash-alt fs--2");
                        t.CloseComponent();
                    }));
                    b.CloseComponent();
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            b.AddMarkupContent(997, "<hr class=\"my-2\">");
            b.OpenComponent<Texto>(998);
            b.AddComponentParameter(999, "Typo", Typo.body2);
            b.AddComponentParameter(1000, "Class", "font-weight-semi-bold");
            b.AddAttribute(1001, "ChildContent", (RenderFragment)(t =>
                t.AddContent(1002, ReglaForm.ReglaClasificacionBancariaId.HasValue ? "Editar regla" : "Nueva regla")));
            b.CloseComponent();

            b.OpenElement(1004, "div");
            b.AddAttribute(1005, "class", "form-row mt-1");
            b.OpenElement(1006, "div");
            b.AddAttribute(1007, "class", "col-sm-7 form-group mb-2");
            b.OpenComponent<InputLabel>(1008);
            b.AddAttribute(1009, "ChildContent", (RenderFragment)(t => t.AddContent(1010, "Patrón (texto en el concepto)")));
            b.CloseComponent();
            b.OpenElement(1012, "input");
            b.AddAttribute(1013, "type", "text");
            b.AddAttribute(1014, "class", "form-control form-control-sm");
            b.AddAttribute(1015, "placeholder", "Ej. INTERESES GANADOS");
            b.AddAttribute(1016, "value", BindConverter.FormatValue(ReglaForm.Patron));
            b.AddAttribute(1017, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => { ReglaForm.Patron = valor; }, ReglaForm.Patron));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(1019, "div");
            b.AddAttribute(1020, "class", "col-sm-5 form-group mb-2");
            b.OpenComponent<InputLabel>(1021);
            b.AddAttribute(1022, "ChildContent", (RenderFragment)(t => t.AddContent(1023, "Aplica a")));
            b.CloseComponent();
            b.OpenElement(1025, "select");
            b.AddAttribute(1026, "class", "form-control form-control-sm");
            // The option values 0, 1 and 2 are cast straight to AplicaClasificacion in
            // GuardarRegla, so they must keep matching that enum's numbering.
            b.AddAttribute(1027, "value", BindConverter.FormatValue(AplicaAForm));
            b.AddAttribute(1028, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => { AplicaAForm = valor; }, AplicaAForm));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(1029, "option");
            b.AddAttribute(1030, "value", "0");
            b.AddContent(1031, "Depósitos y retiros");
            b.CloseElement();
            b.OpenElement(1033, "option");
            b.AddAttribute(1034, "value", "1");
            b.AddContent(1035, "Solo depósitos");
            b.CloseElement();
            b.OpenElement(1037, "option");
            b.AddAttribute(1038, "value", "2");
            b.AddContent(1039, "Solo retiros");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(1041, "div");
            b.AddAttribute(1042, "class", "form-group mb-2");
            b.OpenElement(1043, "div");
            b.AddAttribute(1044, "class", "custom-control custom-radio custom-control-inline");
            b.OpenElement(1045, "input");
            b.AddAttribute(1046, "type", "radio");
            b.AddAttribute(1047, "class", "custom-control-input");
            b.AddAttribute(1048, "id", "accion-cuenta");
            b.AddAttribute(1049, "checked", ReglaForm.Accion == AccionReglaClasificacion.CuentaContable);
            // Both radios share the name accion-regla, so the browser unchecks the other one. The
            // handler only sets the action, and the re-render swaps the account selector for the
            // reason field or back.
            b.AddAttribute(1050, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { ReglaForm.Accion = AccionReglaClasificacion.CuentaContable; }));
            b.AddAttribute(1051, "name", "accion-regla");
            b.CloseElement();
            b.AddMarkupContent(1053, "<label class=\"custom-control-label\" for=\"accion-cuenta\">Aplicar a cuenta contable</label>");
            b.CloseElement();
            b.OpenElement(1055, "div");
            b.AddAttribute(1056, "class", "custom-control custom-radio custom-control-inline");
            b.OpenElement(1057, "input");
            b.AddAttribute(1058, "type", "radio");
            b.AddAttribute(1059, "class", "custom-control-input");
            b.AddAttribute(1060, "id", "accion-ignorar");
            b.AddAttribute(1061, "checked", ReglaForm.Accion == AccionReglaClasificacion.Ignorar);
            b.AddAttribute(1062, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { ReglaForm.Accion = AccionReglaClasificacion.Ignorar; }));
            b.AddAttribute(1063, "name", "accion-regla");
            b.CloseElement();
            b.AddMarkupContent(1065, "<label class=\"custom-control-label\" for=\"accion-ignorar\">Ignorar</label>");
            b.CloseElement();
            b.CloseElement();

            // Switching the action does not clear the hidden field: Motivo and CuentaContableForm
            // keep what they held, and GuardarRegla zeroes only the account id, and only for
            // ignore rules.
            if (ReglaForm.Accion == AccionReglaClasificacion.CuentaContable)
            {
                b.OpenElement(1066, "div");
                b.AddAttribute(1067, "class", "form-group mb-2");
                b.OpenComponent<InputLabel>(1068);
                b.AddAttribute(1069, "ChildContent", (RenderFragment)(t => t.AddContent(1070, "Cuenta contable")));
                b.CloseComponent();
                if (ListaCuentasContables is not null)
                {
                    b.OpenComponent<Select2<CuentasContables>>(1071);
                    b.AddComponentParameter(1072, "Placeholder", "Buscar cuenta contable");
                    b.AddComponentParameter(1073, "Id", "cuenta-contable-regla");
                    b.AddComponentParameter(1074, "Data", ListaCuentasContables);
                    b.AddComponentParameter(1075, "TextExpression", new Func<CuentasContables, string>(item => item.Numero.ToString() + " — " + item.Nombre));
                    b.AddComponentParameter(1076, "ValueExpression", (Expression<Func<CuentasContables>>)(() => CuentaContableForm!));
                    b.AddComponentParameter(1077, "Value", CuentaContableForm);
                    b.AddComponentParameter(1078, "ValueChanged", EventCallback.Factory.Create<CuentasContables>(this, (CuentasContables item) => { CuentaContableForm = item; }));
                    b.CloseComponent();
                }
                else
                {
                    b.OpenComponent<BarraProgresivaCircular>(1079);
                    b.AddComponentParameter(1080, "IsLoading", true);
                    b.CloseComponent();
                }
                b.CloseElement();
            }
            else
            {
                b.OpenElement(1081, "div");
                b.AddAttribute(1082, "class", "form-group mb-2");
                b.OpenComponent<InputLabel>(1083);
                b.AddAttribute(1084, "ChildContent", (RenderFragment)(t => t.AddContent(1085, "Motivo (opcional)")));
                b.CloseComponent();
                b.OpenElement(1087, "input");
                b.AddAttribute(1088, "type", "text");
                b.AddAttribute(1089, "class", "form-control form-control-sm");
                b.AddAttribute(1090, "placeholder", "Ej. traspaso interno entre cuentas propias");
                b.AddAttribute(1091, "value", BindConverter.FormatValue(ReglaForm.Motivo));
                b.AddAttribute(1092, "onchange", EventCallback.Factory.CreateBinder(this, (string? valor) => { ReglaForm.Motivo = valor; }, ReglaForm.Motivo));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenElement(1093, "div");
            b.AddAttribute(1094, "class", "form-row align-items-end");
            b.OpenElement(1095, "div");
            b.AddAttribute(1096, "class", "col-sm-3 form-group mb-2");
            b.OpenComponent<InputLabel>(1097);
            b.AddAttribute(1098, "ChildContent", (RenderFragment)(t => t.AddContent(1099, "Prioridad")));
            b.CloseComponent();
            b.OpenElement(1101, "input");
            b.AddAttribute(1102, "type", "number");
            b.AddAttribute(1103, "class", "form-control form-control-sm");
            // Priority is parsed as an int with the invariant culture; new rules start at 100.
            b.AddAttribute(1104, "value", BindConverter.FormatValue(ReglaForm.Prioridad, CultureInfo.InvariantCulture));
            b.AddAttribute(1105, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => { ReglaForm.Prioridad = valor; }, ReglaForm.Prioridad, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(1107, "div");
            b.AddAttribute(1108, "class", "col-sm-3 form-group mb-2");
            b.OpenElement(1109, "div");
            b.AddAttribute(1110, "class", "custom-control custom-switch");
            b.OpenElement(1111, "input");
            b.AddAttribute(1112, "type", "checkbox");
            b.AddAttribute(1113, "class", "custom-control-input");
            b.AddAttribute(1114, "id", "regla-activa");
            b.AddAttribute(1115, "checked", ReglaForm.Activa);
            b.AddAttribute(1116, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { ReglaForm.Activa = (bool)e.Value!; }));
            b.CloseElement();
            b.AddMarkupContent(1118, "<label class=\"custom-control-label\" for=\"regla-activa\">Activa</label>");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(1120, "div");
            b.AddAttribute(1121, "class", "col-sm-6 form-group mb-2 text-right");
            // Cancel edit appears only while editing, and it resets the form through NuevaRegla.
            if (ReglaForm.ReglaClasificacionBancariaId.HasValue)
            {
                b.OpenComponent<Boton>(1122);
                b.AddComponentParameter(1123, "Class", "btn btn-falcon-default btn-sm mr-2");
                b.AddComponentParameter(1124, "ButtonType", ButtonType.Button);
                b.AddComponentParameter(1125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevaRegla));
                b.AddAttribute(1126, "ChildContent", (RenderFragment)(t => t.AddContent(1127, "Cancelar edición")));
                b.CloseComponent();
            }
            b.OpenComponent<Boton>(1128);
            b.AddComponentParameter(1129, "Class", "btn btn-primary btn-sm");
            b.AddComponentParameter(1130, "ButtonType", ButtonType.Button);
            b.AddComponentParameter(1131, "Disabled", GuardandoRegla);
            b.AddComponentParameter(1132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarRegla));
            b.AddAttribute(1133, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<Icono>(1134);
                t.AddComponentParameter(1135, "Icon", "fas fa-save mr-1");
                t.CloseComponent();
                t.AddContent(1136, GuardandoRegla ? "Guardando..." : "Guardar regla");
            }));
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();
        }

        #endregion
    }
}
