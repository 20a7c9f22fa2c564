/*
 * Drives the bank reconciliation page: it loads statement imports with their movements and match
 * suggestions, imports statement files in two passes (preview, then commit), reconciles deposits
 * with existing or newly created payments, and edits classification rules in a modal. Most state
 * lives in fields declared elsewhere in the partial class: the selected import is kept as a string
 * id and resolved on every read by ImportacionActual. Nearly every action ends by calling
 * RefrescarTodo, which reloads imports, movements and suggestions, plus the summary when that tab
 * is open. The Procesando set marks movements with a request in flight and is cleared whatever the
 * result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Client.Pages.bancos
{
    public partial class ConciliacionBancaria : ComponentBase
    {
        /// <summary>
        /// Resolves the selected import from its string id on every read, so it is null when the id
        /// is empty, not a valid Guid, or no longer in Importaciones (for example after a delete).
        /// </summary>
        private ImportacionResumenDTO ImportacionActual => Guid.TryParse(ImportacionSeleccionadaId, out var id)
            ? Importaciones.FirstOrDefault(x => x.ImportacionEstadoCuentaId == id) : null;

        /// <summary>
        /// Exposes ReglaForm.AplicaA as an int by casting both ways; reading or writing it needs
        /// ReglaForm to be non-null, which NuevaRegla assigns.
        /// </summary>
        private int AplicaAForm
        {
            get => (int)ReglaForm.AplicaA;
            set => ReglaForm.AplicaA = (AplicaAMovimiento)value;
        }

        /// <summary>
        /// A movement counts as a deposit when Deposito has a value; when SoloPendientes is set,
        /// only Pendiente ones are kept.
        /// </summary>
        private IEnumerable<MovimientoBancarioDTO> Depositos =>
            Movimientos.Where(x => x.Deposito != null)
                       .Where(x => !SoloPendientes || x.Estado == EstadoMovimientoBancario.Pendiente);

        /// <summary>
        /// Same deposit test as Depositos but always limited to Pendiente, whatever SoloPendientes
        /// says; the bulk reconciliation draws from this.
        /// </summary>
        private IEnumerable<MovimientoBancarioDTO> DepositosPendientes =>
            Movimientos.Where(x => x.Deposito != null && x.Estado == EstadoMovimientoBancario.Pendiente);

        private IEnumerable<MovimientoBancarioDTO> Retiros =>
            Movimientos.Where(x => x.Retiro != null);

        /// <summary>
        /// Only documents marked Incluir add to the total. Example: deposit 1000, included amounts
        /// 600 and 300, so TotalAsignado is 900 and DiferenciaAsignada is 100; with no
        /// MovimientoAsignar the deposit counts as 0 and the difference is negative.
        /// </summary>
        private decimal TotalAsignado => DocumentosAsignar.Where(x => x.Incluir).Sum(x => x.Importe);
        private decimal DiferenciaAsignada => (MovimientoAsignar?.Deposito ?? 0m) - TotalAsignado;

        protected override async Task OnInitializedAsync()
        {
            // The three catalog requests are started before awaiting anything, so they run while
            // the imports and movements load.
            var tareaCuentas = repositorio.Get<List<CuentasBancarias>>("api/CuentasBancarias/ListaCuentasBancarias");
            var tareaFormas = repositorio.Get<List<FormadePago>>("api/Sat/Formadepago");
            var tareaMonedas = repositorio.Get<List<Moneda>>("api/Sat/Moneda");

            await CargarImportaciones(recargarMovimientos: true);

            var respuestaCuentas = await tareaCuentas;
            if (!respuestaCuentas.Error) Cuentas = respuestaCuentas.Response ?? new List<CuentasBancarias>();
            // With exactly one bank account it is preselected, so creating payments needs no
            // manual choice.
            if (Cuentas.Count == 1) CuentaSeleccionadaId = Cuentas[0].CuentasBancariasId.ToString();

            var respuestaFormas = await tareaFormas;
            if (!respuestaFormas.Error) FormasPago = respuestaFormas.Response ?? new List<FormadePago>();

            var respuestaMonedas = await tareaMonedas;
            if (!respuestaMonedas.Error) Monedas = respuestaMonedas.Response ?? new List<Moneda>();

            // Cargando is cleared only after every catalog has been awaited; a failed catalog
            // request leaves that list as it was and shows no message.
            Cargando = false;
        }

        /// <summary>
        /// Refreshes the import list and keeps the current selection when it still exists;
        /// otherwise it falls back to the first import. On a failed request it returns early, so
        /// movements are not reloaded and the previous data stays on screen.
        /// </summary>
        private async Task CargarImportaciones(bool recargarMovimientos)
        {
            var respuesta = await repositorio.Get<List<ImportacionResumenDTO>>("api/ConciliacionBancaria/importaciones");
            if (respuesta.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                return;
            }
            Importaciones = respuesta.Response ?? new List<ImportacionResumenDTO>();
            if (ImportacionActual == null && Importaciones.Any())
                ImportacionSeleccionadaId = Importaciones[0].ImportacionEstadoCuentaId.ToString();
            if (recargarMovimientos)
                await CargarMovimientos();
        }

        private async Task CargarMovimientos()
        {
            // Lists are cleared first so the old import's rows never show while the new one loads;
            // Complementos is set to null so the pending receipts tab fetches again for the new
            // import.
            Movimientos = new List<MovimientoBancarioDTO>();
            Sugerencias = new Dictionary<Guid, SugerenciaConciliacionDTO>();
            Complementos = null;
            var importacion = ImportacionActual;
            if (importacion == null) return;

            CargandoMovimientos = true;
            // Renders now so the loading state shows before the awaits below.
            StateHasChanged();

            // Movements and suggestions are requested together and awaited in turn.
            var tareaMov = repositorio.Get<List<MovimientoBancarioDTO>>(
                $"api/ConciliacionBancaria/movimientos?importacionId={importacion.ImportacionEstadoCuentaId}");
            var tareaSugs = repositorio.Get<List<SugerenciaConciliacionDTO>>(
                $"api/ConciliacionBancaria/sugerencias?importacionId={importacion.ImportacionEstadoCuentaId}");

            var respuestaMov = await tareaMov;
            if (respuestaMov.Error)
                await mostrarMensajes.MostrarMensajeError(await respuestaMov.GetBody());
            else
                Movimientos = respuestaMov.Response ?? new List<MovimientoBancarioDTO>();

            var respuestaSugs = await tareaSugs;
            if (!respuestaSugs.Error && respuestaSugs.Response != null)
                Sugerencias = respuestaSugs.Response.ToDictionary(x => x.MovimientoBancarioId);

            CargandoMovimientos = false;

            // Pending receipts are reloaded at once only when their tab is showing; otherwise
            // CambiarTab loads them on the next visit because Complementos is null.
            if (Tab == "complementos")
                await CargarComplementos();
        }

        private async Task CambiarTab(string tab)
        {
            Tab = tab;
            // Pending receipts are fetched only while Complementos is null, but the summary is
            // fetched again on every visit to its tab.
            if (tab == "complementos" && Complementos == null)
                await CargarComplementos();
            if (tab == "resumen")
                await CargarResumenDetalle();
        }

        /// <summary>
        /// Changing the import reloads its movements, and also its summary when that tab is
        /// showing, so the tab never shows data from another import.
        /// </summary>
        private async Task SeleccionarImportacion(ImportacionResumenDTO importacion)
        {
            ImportacionSeleccionadaId = importacion.ImportacionEstadoCuentaId.ToString();
            await CargarMovimientos();
            if (Tab == "resumen")
                await CargarResumenDetalle();
        }

        private async Task CargarResumenDetalle()
        {
            // Cleared before the request so a failed load leaves no summary from a previous
            // import.
            ResumenDetalle = null;
            var importacion = ImportacionActual;
            if (importacion == null) return;

            CargandoResumen = true;
            StateHasChanged();

            var respuesta = await repositorio.Get<ResumenDetalleDTO>(
                $"api/ConciliacionBancaria/resumen-detalle?importacionId={importacion.ImportacionEstadoCuentaId}");
            if (respuesta.Error)
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            else
                ResumenDetalle = respuesta.Response;

            CargandoResumen = false;
        }

        /// <summary>
        /// Unlike CargarMovimientos, this leaves Complementos as it is on error, so the value
        /// loaded earlier stays on screen.
        /// </summary>
        private async Task CargarComplementos()
        {
            var importacion = ImportacionActual;
            if (importacion == null) return;
            CargandoComplementos = true;
            StateHasChanged();
            var respuesta = await repositorio.Get<List<ComplementoPendienteDTO>>(
                $"api/ConciliacionBancaria/{importacion.ImportacionEstadoCuentaId}/pagos-pendientes");
            if (respuesta.Error)
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            else
                Complementos = respuesta.Response ?? new List<ComplementoPendienteDTO>();
            CargandoComplementos = false;
        }

        private async Task ImportacionCambiada(ChangeEventArgs e)
        {
            ImportacionSeleccionadaId = e.Value?.ToString();
            await CargarMovimientos();
        }

        private void CuentaCambiada(ChangeEventArgs e) => CuentaSeleccionadaId = e.Value?.ToString();

        /// <summary>
        /// Returns null when no account is selected or the stored value is not a Guid.
        /// </summary>
        private Guid? CuentaGuid() => Guid.TryParse(CuentaSeleccionadaId, out var id) ? id : (Guid?)null;

        // ----------------------------- Importar -----------------------------

        private async Task ArchivoSeleccionado(InputFileChangeEventArgs e)
        {
            SubiendoArchivo = true;
            Preview = null;
            try
            {
                var archivo = e.File;
                // The limit passed to OpenReadStream is 5 MB; a larger file throws IOException,
                // which the catch turns into a size message.
                using var stream = archivo.OpenReadStream(5 * 1024 * 1024);
                using var memoria = new MemoryStream();
                await stream.CopyToAsync(memoria);

                // The content and name are kept so ConfirmarImportacion can send the same file
                // again without asking for it a second time.
                ArchivoBase64 = Convert.ToBase64String(memoria.ToArray());
                ArchivoNombre = archivo.Name;

                // First pass with SoloVistaPrevia true: the result is only shown as a preview in
                // Preview.
                var respuesta = await repositorio.Post<ImportarEstadoCuentaDTO, ImportarEstadoCuentaResultadoDTO>(
                    "api/ConciliacionBancaria/importar",
                    new ImportarEstadoCuentaDTO
                    {
                        CuentasBancariasId = CuentaGuid(),
                        NombreArchivo = ArchivoNombre,
                        ContenidoBase64 = ArchivoBase64,
                        SoloVistaPrevia = true
                    });

                if (respuesta.Error)
                    await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                else
                    Preview = respuesta.Response;
            }
            catch (IOException)
            {
                await mostrarMensajes.MostrarMensajeError("El archivo excede el tamaño máximo de 5 MB");
            }
            SubiendoArchivo = false;
        }

        /// <summary>
        /// Second pass over the stored file with SoloVistaPrevia false. A response that succeeds
        /// but carries Errores is shown as one message joined with " | ", and in that case the
        /// preview and stored file are kept.
        /// </summary>
        private async Task ConfirmarImportacion()
        {
            Importando = true;
            var respuesta = await repositorio.Post<ImportarEstadoCuentaDTO, ImportarEstadoCuentaResultadoDTO>(
                "api/ConciliacionBancaria/importar",
                new ImportarEstadoCuentaDTO
                {
                    CuentasBancariasId = CuentaGuid(),
                    NombreArchivo = ArchivoNombre,
                    ContenidoBase64 = ArchivoBase64,
                    SoloVistaPrevia = false
                });

            if (respuesta.Error)
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            else if (respuesta.Response.Errores.Any())
                await mostrarMensajes.MostrarMensajeError(string.Join(" | ", respuesta.Response.Errores));
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso($"Se importaron {respuesta.Response.MovimientosNuevos} movimientos");
                Preview = null;
                ArchivoBase64 = null;
                // Selects the new import before reloading; if the response carries no id, the
                // selection becomes null and CargarImportaciones falls back to the first import.
                ImportacionSeleccionadaId = respuesta.Response.ImportacionEstadoCuentaId?.ToString();
                await CargarImportaciones(recargarMovimientos: true);
            }
            Importando = false;
        }

        /// <summary>
        /// Drops the preview and the stored file content.
        /// </summary>
        private void CancelarPreview()
        {
            Preview = null;
            ArchivoBase64 = null;
        }

        private async Task EliminarImportacion()
        {
            var importacion = ImportacionActual;
            if (importacion == null) return;
            // Asks through the browser's confirm dialog and stops if the user cancels.
            if (!await JS.InvokeAsync<bool>("confirm",
                    $"¿Eliminar la importación \"{importacion.NombreArchivo}\" y sus {importacion.TotalMovimientos} movimientos?"))
                return;

            var respuesta = await repositorio.Delete(
                $"api/ConciliacionBancaria/importacion/{importacion.ImportacionEstadoCuentaId}");
            if (respuesta.Error)
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Importación eliminada");
                // With the selection cleared, CargarImportaciones selects the first remaining
                // import, if any.
                ImportacionSeleccionadaId = null;
                await CargarImportaciones(recargarMovimientos: true);
            }
        }

        // --------------------------- Conciliar depósitos ---------------------------

        private async Task ConciliarConPago(MovimientoBancarioDTO mov, Guid pagoId)
        {
            // Marks the movement as busy and renders before the request; it is unmarked whatever
            // the result.
            Procesando.Add(mov.MovimientoBancarioId);
            StateHasChanged();
            var respuesta = await repositorio.Post<ConciliarMovimientoDTO>(
                "api/ConciliacionBancaria/conciliar",
                new ConciliarMovimientoDTO
                {
                    MovimientoBancarioId = mov.MovimientoBancarioId,
                    PagoId = pagoId,
                    AprenderContraparte = true
                });
            if (respuesta.Error)
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            else
                await mostrarMensajes.MostrarMensajeExitoso("Depósito conciliado");
            Procesando.Remove(mov.MovimientoBancarioId);
            await RefrescarTodo();
        }

        /// <summary>
        /// Turns the suggestion's documents into payment lines, skipping those with no positive
        /// assigned amount. sug.ClienteId.Value throws when the suggestion has no client, so
        /// callers must check it first, as EsSugerenciaAutomatica does for the bulk run.
        /// </summary>
        private async Task CrearPagoDesdeSugerencia(MovimientoBancarioDTO mov, SugerenciaConciliacionDTO sug)
        {
            var detalles = sug.Documentos
                .Where(d => d.ImporteAsignado > 0)
                .Select(d => new CrearDetallePagoDTO
                {
                    OrdenId = d.OrdenId,
                    FacturaOrdenId = d.FacturaOrdenId,
                    ImportePagado = d.ImporteAsignado
                }).ToList();

            await CrearPagoYConciliar(mov, sug.ClienteId.Value, detalles);
        }

        private async Task CrearPagoYConciliar(MovimientoBancarioDTO mov, Guid clienteId, List<CrearDetallePagoDTO> detalles)
        {
            // Uses the current import's bank account first and the header selection only when the
            // import has none.
            var cuentaBancariaId = ImportacionActual?.CuentasBancariasId ?? CuentaGuid();
            if (cuentaBancariaId == null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona la cuenta bancaria (arriba a la derecha) para poder crear pagos");
                return;
            }

            var formaPagoId = FormaPagoPara(mov);
            var monedaId = MonedaPorDefecto();
            // FormaPagoPara and MonedaPorDefecto return null when no value is available; either
            // null stops the process before anything is sent.
            if (formaPagoId == null || monedaId == null)
            {
                await mostrarMensajes.MostrarMensajeError("No se pudieron cargar los catálogos SAT de forma de pago y moneda");
                return;
            }

            var totalAsignado = detalles.Sum(x => x.ImportePagado);
            // The lines must match the deposit within one cent. Example: deposit 1000.00 with
            // lines adding to 999.995 passes (difference 0.005); 999.98 is rejected (difference
            // 0.02).
            if (Math.Abs(totalAsignado - (mov.Deposito ?? 0m)) > 0.01m)
            {
                await mostrarMensajes.MostrarMensajeError(
                    $"Lo asignado ({Money(totalAsignado)}) no coincide con el depósito ({Money(mov.Deposito)})");
                return;
            }

            Procesando.Add(mov.MovimientoBancarioId);
            StateHasChanged();

            var crearPago = new CrearPagoDTO
            {
                ClienteId = clienteId,
                FechaPago = mov.Fecha,
                CuentasBancariasId = cuentaBancariaId.Value,
                FormadePagoId = formaPagoId.Value,
                MonedaId = monedaId.Value,
                ModalidaddePago = mov.EsCheque ? ModalidaddePago.Cheque : ModalidaddePago.Efectivo,
                Comentarios = $"Conciliación bancaria: mov. {mov.NumeroMovimiento} del {mov.Fecha:dd/MM/yyyy}",
                Detalles = detalles
            };

            // The payment is created first, and its returned Guid is then used to reconcile the
            // movement.
            var respuestaPago = await repositorio.Post<CrearPagoDTO, Guid>("api/Pagos/crear", crearPago);
            if (respuestaPago.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuestaPago.GetBody());
                // On a failed payment the busy mark is removed and the page re-rendered without
                // reloading, since nothing has changed.
                Procesando.Remove(mov.MovimientoBancarioId);
                StateHasChanged();
                return;
            }

            var respuestaConc = await repositorio.Post<ConciliarMovimientoDTO>(
                "api/ConciliacionBancaria/conciliar",
                new ConciliarMovimientoDTO
                {
                    MovimientoBancarioId = mov.MovimientoBancarioId,
                    PagoId = respuestaPago.Response,
                    AprenderContraparte = true
                });
            // If reconciling fails after the payment was created, this method does not undo the
            // payment; it only reports the error and reloads.
            if (respuestaConc.Error)
                await mostrarMensajes.MostrarMensajeError(await respuestaConc.GetBody());
            else
                await mostrarMensajes.MostrarMensajeExitoso("Pago creado y conciliado");

            Procesando.Remove(mov.MovimientoBancarioId);
            await RefrescarTodo();
        }

        /// <summary>
        /// Qualifies a movement for bulk reconciliation only with a high-confidence suggestion:
        /// ConfirmarPagoExistente always qualifies, while CrearPago also needs a client and at least one
        /// document with a positive assigned amount.
        /// </summary>
        private bool EsSugerenciaAutomatica(MovimientoBancarioDTO mov)
        {
            if (!Sugerencias.TryGetValue(mov.MovimientoBancarioId, out var s)) return false;
            if (s.Confianza != ConfianzaSugerencia.Alta) return false;
            if (s.Tipo == TipoSugerenciaConciliacion.ConfirmarPagoExistente) return true;
            return s.Tipo == TipoSugerenciaConciliacion.CrearPago && s.ClienteId.HasValue
                && s.Documentos.Any(d => d.ImporteAsignado > 0);
        }

        private async Task ConciliarConfianzaAlta()
        {
            ConciliandoLote = true;
            // The batch is fixed with ToList before the loop, so the reloads that
            // CrearPagoYConciliar starts do not change which movements are visited.
            var lote = DepositosPendientes.Where(EsSugerenciaAutomatica).ToList();
            var exitos = 0;
            foreach (var mov in lote)
            {
                // Sugerencias is read again on each pass, so the lookup uses whatever the latest
                // reload stored.
                if (!Sugerencias.TryGetValue(mov.MovimientoBancarioId, out var s)) continue;
                // An existing-payment suggestion without PagoId is skipped and not counted.
                if (s.Tipo == TipoSugerenciaConciliacion.ConfirmarPagoExistente && s.PagoId.HasValue)
                {
                    var respuesta = await repositorio.Post<ConciliarMovimientoDTO>(
                        "api/ConciliacionBancaria/conciliar",
                        new ConciliarMovimientoDTO
                        {
                            MovimientoBancarioId = mov.MovimientoBancarioId,
                            PagoId = s.PagoId.Value,
                            AprenderContraparte = true
                        });
                    if (!respuesta.Error) exitos++;
                }
                else if (s.Tipo == TipoSugerenciaConciliacion.CrearPago)
                {
                    // Runs the whole create-and-reconcile path, with its own messages and reload,
                    // one movement at a time.
                    await CrearPagoDesdeSugerencia(mov, s);
                    exitos++;
                }
            }
            ConciliandoLote = false;
            // Reports successes against the batch size; all requests run one after another, never
            // in parallel.
            await mostrarMensajes.MostrarMensajeExitoso($"Proceso terminado: {exitos} de {lote.Count} depósitos conciliados");
            await RefrescarTodo();
        }

        private async Task Reabrir(MovimientoBancarioDTO mov)
        {
            Procesando.Add(mov.MovimientoBancarioId);
            StateHasChanged();
            // Posts with no body; only errors produce a message, and the page reloads either way
            // to show the new state.
            var respuesta = await repositorio.Post<object>(
                $"api/ConciliacionBancaria/reabrir/{mov.MovimientoBancarioId}", null);
            if (respuesta.Error)
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            Procesando.Remove(mov.MovimientoBancarioId);
            await RefrescarTodo();
        }

        /// <summary>
        /// Shared final step for every reconciliation action: reloads imports and movements, and
        /// the summary when its tab is showing.
        /// </summary>
        private async Task RefrescarTodo()
        {
            await CargarImportaciones(recargarMovimientos: true);
            if (Tab == "resumen")
                await CargarResumenDetalle();
        }

        // --------------------------- Reglas ---------------------------

        private async Task AbrirReglas()
        {
            // The form is reset on every opening, and accounting accounts are fetched only the
            // first time, while ListaCuentasContables is still null.
            ModalReglasVisible = true;
            NuevaRegla();
            if (ListaCuentasContables == null)
            {
                var respuesta = await repositorio.Get<List<CuentasContables>>("api/CuentasContables/ListaCuentasContables");
                if (!respuesta.Error) ListaCuentasContables = respuesta.Response ?? new List<CuentasContables>();
            }
            await CargarReglas();
        }

        private void CerrarReglas() => ModalReglasVisible = false;

        private async Task CargarReglas()
        {
            var respuesta = await repositorio.Get<List<ReglaClasificacionDTO>>("api/ConciliacionBancaria/reglas");
            if (respuesta.Error)
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            else
                Reglas = respuesta.Response ?? new List<ReglaClasificacionDTO>();
            // Forces a render after the request, whether or not it succeeded.
            StateHasChanged();
        }

        private void NuevaRegla()
        {
            // A new rule starts active with ComplementoPago as its action, and the accounting
            // account choice is cleared.
            ReglaForm = new GuardarReglaClasificacionDTO
            {
                Activa = true,
                Accion = AccionReglaClasificacion.ComplementoPago
            };
            CuentaContableForm = null;
        }
    }
}
