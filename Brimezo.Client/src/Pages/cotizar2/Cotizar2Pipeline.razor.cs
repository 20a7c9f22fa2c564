/*
 * Admin page that loads quotations and live quoting activity through the repository and builds its
 * whole UI by hand with a RenderTreeBuilder. Start-up hooks the presence change event, subscribes,
 * loads the pipeline and then the activity, and starts a 15-second timer. The timer redraws on
 * every tick and reloads activity on every fourth tick. Each quotation falls into exactly one
 * stage through ObtenerEtapa, and the columns, counters, sums and conversion rate all come from
 * that one function on every render. Row actions call the server, show a message, then reload the
 * pipeline or go to the editor. Two modals keep their form state in fields.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Switch;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Client.Services.Presencia;
using Microsoft.JSInterop;

namespace Brimezo.Client.Pages.cotizar2
{
    /// <summary>
    /// Only users in the admin role reach this page, and it is routed at /cotizar2. It is disposed
    /// asynchronously so the presence unsubscription can be awaited.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/cotizar2")]
    public class Cotizar2Pipeline : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Raises CotizacionActividadCambio. The handler is attached in OnInitializedAsync and
        /// detached in DisposeAsync, and the subscription is paired the same way.
        /// </summary>
        [Inject] private PresenceClient presenceClient { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        /// <summary>
        /// Shows every error and success message on the page. On a failed request the page displays
        /// the response body as it is.
        /// </summary>
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        /// <summary>
        /// Carries every HTTP call here. Each response is checked through Error, read through
        /// Response, or read raw through GetBody.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Holds the whole loaded pipeline. CargarPipeline replaces it and never mutates it, and it
        /// falls back to an empty list, so it is never null.
        /// </summary>
        private List<CotizacionPipelineDTO> Cotizaciones = new();
        /// <summary>
        /// Starts true so the first render shows the spinner until the first pipeline load
        /// finishes.
        /// </summary>
        private bool Cargando = true;
        /// <summary>
        /// Holds the last successful activity list. It can contain stale entries, which
        /// ActividadesVigentes filters out by age.
        /// </summary>
        private List<CotizacionActividadDTO> Actividades = new();
        /// <summary>
        /// Used as a non-blocking gate with one slot, so the timer, presence events and start-up
        /// never run two activity loads at the same time.
        /// </summary>
        private readonly SemaphoreSlim RecargaActividad = new(1, 1);
        /// <summary>
        /// Bound to the switch in the header. It only decides whether the Canceladas column is
        /// added, and the stage counters ignore it.
        /// </summary>
        private bool MostrarCanceladas = false;
        /// <summary>
        /// Fires on a thread-pool thread, so its callback goes back to the renderer through
        /// InvokeAsync.
        /// </summary>
        private System.Threading.Timer TimerActividades;
        /// <summary>
        /// Counts timer ticks so that only every fourth tick reloads activity.
        /// </summary>
        private int TicksActividad;

        /// <summary>
        /// Bound to the cancel textarea and cleared each time the cancel modal opens.
        /// </summary>
        private string MotivoCancelacion = "";
        /// <summary>
        /// Set first in DisposeAsync so that presence events arriving after disposal are ignored.
        /// </summary>
        private bool Dispuesto;
        private bool VerModalCancelar = false;
        /// <summary>
        /// The quotation chosen when the cancel modal opened. CancelarCotizacion reads its OrdenId
        /// and FolioCotizacion.
        /// </summary>
        private CotizacionPipelineDTO CotizacionACancelar;

        // Modal enviar cotización
        private bool VerModalCorreo = false;
        /// <summary>
        /// Replaced by a fresh prefilled object each time the email modal opens. The modal's inputs
        /// then write into its fields.
        /// </summary>
        private EnviarCotizacion2DTO CorreoEnviar = new();
        /// <summary>
        /// Set during a send so that a second click on Enviar returns at once.
        /// </summary>
        private bool EnviandoCorreo = false;

        /// <summary>
        /// The handler is attached before subscribing, so changes pushed right after the
        /// subscription reach it. The pipeline loads before the activity, and the timer starts only
        /// after both loads, with its first tick 15 seconds later.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            presenceClient.CotizacionActividadCambio += AlCambiarActividad;
            await presenceClient.SuscribirCotizacionesAsync();
            if (Dispuesto)
            {
                await presenceClient.DesuscribirCotizacionesAsync();
                return;
            }
            await CargarPipeline();
            await CargarActividad();
            if (Dispuesto)
                return;
            // The InvokeAsync task is discarded on purpose because a timer callback cannot await.
            // For example, at 15, 30 and 45 seconds the page only redraws, which refreshes the
            // "actualizada hace" texts and the 90-second cutoff. At 60 seconds it also reloads
            // activity, so activity refreshes every minute even with no presence events.
            TimerActividades = new System.Threading.Timer(_ => _ = InvokeAsync(async () =>
            {
                TicksActividad++;
                if (TicksActividad % 4 == 0) await CargarActividad();
                StateHasChanged();
            }), null,
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }

        /// <summary>
        /// Sets Cargando before the request so any render during the await shows the spinner. On
        /// error it shows the body and empties the list, so old data never stays on screen under an
        /// error. It ends with StateHasChanged because it is also called from InvokeAsync work,
        /// where no automatic render follows.
        /// </summary>
        private async Task CargarPipeline()
        {
            Cargando = true;
            var response = await repositorio.Get<List<CotizacionPipelineDTO>>("api/cotizar2/pipeline");

            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                Cotizaciones = new();
            }
            else
            {
                // A successful response with a null body becomes an empty list, so the LINQ in the
                // stage helpers never sees null.
                Cotizaciones = response.Response ?? new();
            }

            Cargando = false;
            StateHasChanged();
        }

        /// <summary>
        /// Keeps only activity updated in the last 90 seconds, with the user's own entries first
        /// and then the newest. For example, an entry last updated 100 seconds ago stays in
        /// Actividades but disappears here. It is rebuilt on every access, so each count, loop and
        /// conflict check filters again. Times are converted to UTC before subtracting from UtcNow.
        /// </summary>
        private List<CotizacionActividadDTO> ActividadesVigentes => Actividades
            .Where(x => DateTime.UtcNow - x.UltimaActividadUtc.ToUniversalTime() <= TimeSpan.FromSeconds(CotizacionActividadTiempos.VIGENCIA_SEGUNDOS))
            .OrderByDescending(x => x.EsPropia)
            .ThenByDescending(x => x.UltimaActividadUtc)
            .ToList();

        /// <summary>
        /// WaitAsync(0) returns false immediately when another load holds the slot, and this call
        /// then returns without waiting and relies on the load already in flight. Unlike
        /// CargarPipeline, a failed or empty-bodied response leaves the previous list in place. It
        /// never renders by itself, so callers call StateHasChanged.
        /// </summary>
        private async Task CargarActividad()
        {
            if (!await RecargaActividad.WaitAsync(0))
                return;
            try
            {
                var response = await repositorio.Get<List<CotizacionActividadDTO>>("api/cotizar2/actividad");
                if (!response.Error && response.Response != null)
                    Actividades = response.Response;
            }
            finally
            {
                // Released in finally so an exception from the request cannot leave the gate
                // closed, which would silently stop every later refresh.
                RecargaActividad.Release();
            }
        }

        /// <summary>
        /// Called by presenceClient, possibly outside the renderer's context, so the work is
        /// marshalled through InvokeAsync. Activity is always reloaded, and the pipeline only when
        /// the change sets RefrescarPipeline to true. A null change reloads activity only.
        /// </summary>
        private void AlCambiarActividad(CotizacionActividadCambioDTO cambio)
        {
            if (Dispuesto)
                return;
            _ = InvokeAsync(async () =>
            {
                await CargarActividad();
                if (cambio?.RefrescarPipeline == true)
                    await CargarPipeline();
                StateHasChanged();
            });
        }

        /// <summary>
        /// Counts live entries with the same OrdenId, including this one. For example, two users on
        /// the same order give a count of 2, so both cards are flagged. Entries without an OrdenId,
        /// which are new quotations, never conflict.
        /// </summary>
        private bool TieneConflictoDeCotizacion(CotizacionActividadDTO actividad) =>
            actividad.OrdenId.HasValue &&
            ActividadesVigentes.Count(x => x.OrdenId == actividad.OrdenId) > 1;

        /// <summary>
        /// Uses the same counting rule on ClienteId. The card shows it only when there is no
        /// OrdenId conflict, so at most one warning appears.
        /// </summary>
        private bool TienePosibleDuplicado(CotizacionActividadDTO actividad) =>
            actividad.ClienteId.HasValue &&
            ActividadesVigentes.Count(x => x.ClienteId == actividad.ClienteId) > 1;

        /// <summary>
        /// The pattern `is &gt; 0` is false for null and for 0, so both show "Nueva cotización".
        /// Only a positive folio counts as editing an existing quotation.
        /// </summary>
        private static string TituloActividad(CotizacionActividadDTO actividad) =>
            actividad.FolioCotizacion is > 0
                ? $"Editando cotización #{actividad.FolioCotizacion.Value}"
                : "Nueva cotización";

        /// <summary>
        /// Builds the relative age from a UTC difference. For example, 10 seconds gives
        /// "actualizada ahora", 40 seconds gives "hace 40 s", and 130 seconds gives "hace 2 min"
        /// because minutes are truncated. Activity cards are filtered at 90 seconds, so they show
        /// at most "hace 1 min".
        /// </summary>
        private static string TiempoDesde(DateTime fechaUtc)
        {
            var diferencia = DateTime.UtcNow - fechaUtc.ToUniversalTime();
            if (diferencia.TotalSeconds < 15)
                return "actualizada ahora";
            return diferencia.TotalMinutes < 1
                ? $"actualizada hace {(int)diferencia.TotalSeconds} s"
                : $"actualizada hace {(int)diferencia.TotalMinutes} min";
        }

        /// <summary>
        /// Disposes in this order: set the flag so AlCambiarActividad ignores events, stop the
        /// timer, detach the handler, then await the server-side unsubscription.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Dispuesto = true;
            TimerActividades?.Dispose();
            presenceClient.CotizacionActividadCambio -= AlCambiarActividad;
            await presenceClient.DesuscribirCotizacionesAsync();
        }

        /// <summary>
        /// The flags take precedence in this order: Cancelada, then Aceptada, then Borrador, and
        /// only then the due date. Only the date part is compared against the local DateTime.Today.
        /// For example, a quotation due yesterday is Vencidas, due today or in 7 days is Por
        /// vencer, due in 8 days is Vigentes, and one with no due date is Vigentes. A cancelled
        /// quotation is always Canceladas, whatever its date.
        /// </summary>
        private string ObtenerEtapa(CotizacionPipelineDTO cot)
        {
            if (cot.Cancelada) return "Canceladas";
            if (cot.Aceptada) return "Aceptadas";
            if (cot.EsBorrador) return "Borradores";
            if (cot.FechaVencimiento.HasValue)
            {
                if (cot.FechaVencimiento.Value.Date < DateTime.Today) return "Vencidas";
            }
            if (cot.FechaVencimiento.HasValue)
            {
                // La cota es inclusiva: "por vencer en 7 días" incluye el día 7.
                if (cot.FechaVencimiento.Value.Date <= DateTime.Today.AddDays(7)) return "Por vencer";
            }
            return "Vigentes";
        }

        /// <summary>
        /// These three helpers each rescan the full list through ObtenerEtapa. The stage label must
        /// match one of its returned strings exactly, or the result is empty or zero.
        /// </summary>
        private List<CotizacionPipelineDTO> PorEtapa(string etapa) => Cotizaciones.Where(x => ObtenerEtapa(x) == etapa).ToList();
        private int ContarEtapa(string etapa) => Cotizaciones.Count(x => ObtenerEtapa(x) == etapa);
        private decimal SumarEtapa(string etapa) => Cotizaciones.Where(x => ObtenerEtapa(x) == etapa).Sum(x => x.Total);

        /// <summary>
        /// Divides accepted quotations by accepted plus open non-draft quotations (Vigentes, Por
        /// vencer and Vencidas). For example, 3 accepted and 9 open give 3·100/12 = 25, shown as
        /// "25%". One accepted and 2 open give 33.33…, shown as "33.3%" using the current culture's
        /// decimal separator. An empty base returns "0%" instead of dividing by zero.
        /// </summary>
        private string TasaDeConversion
        {
            get
            {
                var aceptadas = ContarEtapa("Aceptadas");
                // Canceladas y borradores no son seguimiento comercial vigente.
                var enSeguimiento = Cotizaciones.Count(x => !x.Aceptada && !x.Cancelada && !x.EsBorrador);
                var total = aceptadas + enSeguimiento;
                if (total == 0) return "0%";
                return ((decimal)aceptadas * 100m / total).ToString("0.#") + "%";
            }
        }

        /// <summary>
        /// Describes one pipeline column. Nombre must be one of the stage strings from
        /// ObtenerEtapa, and ClaseCabecera styles the header.
        /// </summary>
        private class ColumnaPipeline
        {
            public string Nombre { get; set; }
            public string ClaseCabecera { get; set; }
        }

        /// <summary>
        /// The column order is fixed. Borradores appears only when drafts exist and Canceladas only
        /// when the switch is on. The four middle stages always appear, even when empty.
        /// </summary>
        private List<ColumnaPipeline> ColumnasVisibles
        {
            get
            {
                var lista = new List<ColumnaPipeline>();
                if (ContarEtapa("Borradores") > 0)
                    lista.Add(new() { Nombre = "Borradores", ClaseCabecera = "bg-soft-secondary text-secondary" });
                lista.Add(new() { Nombre = "Vigentes", ClaseCabecera = "bg-soft-primary text-primary" });
                lista.Add(new() { Nombre = "Por vencer", ClaseCabecera = "bg-soft-warning text-warning" });
                lista.Add(new() { Nombre = "Vencidas", ClaseCabecera = "bg-soft-danger text-danger" });
                lista.Add(new() { Nombre = "Aceptadas", ClaseCabecera = "bg-soft-success text-success" });
                if (MostrarCanceladas) lista.Add(new() { Nombre = "Canceladas", ClaseCabecera = "bg-200 text-600" });
                return lista;
            }
        }

        /// <summary>
        /// The navigation helpers pass relative paths, which NavigationManager resolves against the
        /// app's base URI. VerDetalle and EditarCotizacion take an order id, and VerCliente takes a
        /// client id.
        /// </summary>
        private void NuevaCotizacion() => navigationManager.NavigateTo("cotizar2/nueva");

        private void VerDetalle(Guid Id) => navigationManager.NavigateTo($"orden-detalles/{Id}");

        private void VerCliente(Guid id) => navigationManager.NavigateTo($"detalles-cliente/{id}");

        private void EditarCotizacion(Guid Id) => navigationManager.NavigateTo($"cotizar2/editar/{Id}");

        /// <summary>
        /// Fetches a file object holding a name and bytes, Base64-encodes the bytes and passes both
        /// to the JavaScript function saveAsFile. On error it shows the body and downloads nothing.
        /// </summary>
        private async Task DescargarPDF(Guid Id)
        {
            var response = await repositorio.Get<ArchivoMongo>($"api/cotizar2/pdf/{Id}");
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }
            var archivo = response.Response!;
            await JS.InvokeAsync<object>("saveAsFile", archivo.NombreArchivo, Convert.ToBase64String(archivo.ArchivoEnBytes));
        }

        /// <summary>
        /// Quotations whose client is a supplier (Proveedor) use the purchase workflow endpoint,
        /// and all others use the sales one. Both ask for confirmation first. An error returns
        /// before the reload, so the pipeline refreshes only after a successful accept.
        /// </summary>
        private async Task AceptarCotizacion(CotizacionPipelineDTO cot)
        {
            var esCompra = cot.ClienteProveedor == Brimezo.Shared.Models.ClienteModel.ClienteProveedor.Proveedor;
            var mensaje = esCompra
                ? $"¿Desea emitir la cotización #{cot.FolioCotizacion} como orden de compra?"
                : $"¿Desea aceptar la cotización #{cot.FolioCotizacion} y convertirla en orden?";
            var confirm = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (!confirm) return;

            if (esCompra)
            {
                var compra = await repositorio.Post<object, OrdenCompraResultadoDTO>(
                    $"api/Orden/{cot.OrdenId}/compra-workflow/aceptar", null);
                if (compra.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await compra.GetBody());
                    return;
                }
                await mostrarMensajes.MostrarMensajeExitoso(
                    $"Cotización #{cot.FolioCotizacion} convertida a orden de compra #{compra.Response!.FolioOrden}.");
            }
            else
            {
                var response = await repositorio.Post<object, AceptarOrdenResultadoDTO>(
                    $"api/Orden/{cot.OrdenId}/workflow/aceptar", null);
                if (response.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                    return;
                }
                var resultado = response.Response!;
                // The "pendiente por faltantes" text appears only when RequiereEnvio is true and
                // ReservaCompleta is false. Every other combination gets the plain success text.
                var texto = resultado.RequiereEnvio && !resultado.ReservaCompleta
                    ? $"Cotización #{cot.FolioCotizacion} convertida a orden #{resultado.FolioOrden}; quedó pendiente por faltantes de inventario."
                    : $"Cotización #{cot.FolioCotizacion} convertida a orden #{resultado.FolioOrden}.";
                await mostrarMensajes.MostrarMensajeExitoso(texto);
            }
            await CargarPipeline();
        }

        /// <summary>
        /// After confirmation it fetches the full order, posts it to CopiarCotizacion and opens the
        /// editor on the returned id. The pipeline is not reloaded because the page navigates away.
        /// Any failed step shows its body and stops before navigating.
        /// </summary>
        private async Task ReCotizar(CotizacionPipelineDTO cot)
        {
            var confirm = await JS.Confirm("Confirmar",
                $"¿Desea re-cotizar la cotización #{cot.FolioCotizacion}? La cotización original será cancelada y podrás ajustar la nueva.",
                IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (!confirm) return;

            var getResponse = await repositorio.Get<Brimezo.Shared.Models.Ordenes.Orden>($"api/Orden/{cot.OrdenId}");
            if (getResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await getResponse.GetBody());
                return;
            }

            var postResponse = await repositorio.Post<Brimezo.Shared.Models.Ordenes.Orden>("api/Orden/CopiarCotizacion", getResponse.Response!);
            if (postResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await postResponse.GetBody());
                return;
            }

            var body = await postResponse.GetBody();
            // The body is a JSON string, so the surrounding quotes are trimmed before parsing.
            // Guid.Parse throws if what remains is not a GUID.
            var nuevoId = Guid.Parse(body.Trim('"'));
            await mostrarMensajes.MostrarMensajeExitoso($"Cotización #{cot.FolioCotizacion} re-cotizada, ajusta la vigencia de la nueva cotización");
            navigationManager.NavigateTo($"cotizar2/editar/{nuevoId}");
        }

        /// <summary>
        /// Follows the same fetch, post and open steps as ReCotizar but posts to
        /// CopiarOrdenACotizacion. The menu offers it only in the Vigentes column.
        /// </summary>
        private async Task CopiarCotizacion(CotizacionPipelineDTO cot)
        {
            var confirm = await JS.Confirm("Confirmar",
                $"¿Desea copiar la cotización #{cot.FolioCotizacion} a una nueva cotización? La original no se modifica.",
                IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (!confirm) return;

            var getResponse = await repositorio.Get<Brimezo.Shared.Models.Ordenes.Orden>($"api/Orden/{cot.OrdenId}");
            if (getResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await getResponse.GetBody());
                return;
            }

            var postResponse = await repositorio.Post<Brimezo.Shared.Models.Ordenes.Orden>("api/Orden/CopiarOrdenACotizacion", getResponse.Response!);
            if (postResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await postResponse.GetBody());
                return;
            }

            var body = await postResponse.GetBody();
            var nuevoId = Guid.Parse(body.Trim('"'));
            await mostrarMensajes.MostrarMensajeExitoso($"Cotización #{cot.FolioCotizacion} copiada a una nueva cotización");
            navigationManager.NavigateTo($"cotizar2/editar/{nuevoId}");
        }

        /// <summary>
        /// Stores the target quotation and clears any reason left from a previous opening before
        /// showing the modal.
        /// </summary>
        private void AbrirModalCancelar(CotizacionPipelineDTO cot)
        {
            CotizacionACancelar = cot;
            MotivoCancelacion = "";
            VerModalCancelar = true;
        }

        private void CerrarModalCancelar() => VerModalCancelar = false;

        /// <summary>
        /// A reason that is empty or only whitespace stops here with an error, and the modal stays
        /// open. A server error also keeps the modal open so the user can retry. Only success
        /// closes it and reloads the pipeline.
        /// </summary>
        private async Task CancelarCotizacion()
        {
            if (string.IsNullOrWhiteSpace(MotivoCancelacion))
            {
                await mostrarMensajes.MostrarMensajeError("El motivo de cancelación es requerido");
                return;
            }

            var cancelDto = new CancelarOrdenDTO
            {
                OrdenId = CotizacionACancelar.OrdenId,
                MotivoCancelacion = MotivoCancelacion
            };

            var response = await repositorio.Put<CancelarOrdenDTO>("api/Orden/CancelarOrden", cancelDto);
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso($"Cotización #{CotizacionACancelar.FolioCotizacion} cancelada correctamente");
                VerModalCancelar = false;
                await CargarPipeline();
            }
        }

        /// <summary>
        /// Builds a new DTO on every opening, so edits from an earlier opening are discarded. The
        /// recipient is prefilled with the client's email and the subject with the folio.
        /// </summary>
        private void AbrirModalCorreo(CotizacionPipelineDTO cot)
        {
            CorreoEnviar = new EnviarCotizacion2DTO
            {
                OrdenId = cot.OrdenId,
                Destinatario = cot.ClienteEmail,
                Asunto = $"Cotización #{cot.FolioCotizacion} — Brimezo",
                Mensaje = "Estimado cliente:\n\nLe enviamos adjunta la cotización solicitada. Quedamos atentos a sus comentarios.\n\nSaludos cordiales."
            };
            VerModalCorreo = true;
        }

        private void CerrarModalCorreo() => VerModalCorreo = false;

        /// <summary>
        /// The busy flag is set before the await, so a second click during the send returns. A
        /// missing recipient stops before any request is made. The modal closes only on success,
        /// and the flag is cleared after either result.
        /// </summary>
        private async Task EnviarCorreo()
        {
            if (EnviandoCorreo) return;
            if (string.IsNullOrWhiteSpace(CorreoEnviar.Destinatario))
            {
                await mostrarMensajes.MostrarMensajeError("El destinatario es requerido");
                return;
            }

            EnviandoCorreo = true;
            var response = await repositorio.Post<EnviarCotizacion2DTO, Guid>("api/cotizar2/enviar", CorreoEnviar);
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Cotización enviada a " + CorreoEnviar.Destinatario);
                VerModalCorreo = false;
            }
            EnviandoCorreo = false;
        }

        /// <summary>
        /// Each section sits in its own region, so the sequence numbers inside each helper start at
        /// 0 without clashing with the other sections. The sections render top to bottom in this
        /// order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenRegion(0);
            RenderEncabezado(builder);
            builder.CloseRegion();

            builder.OpenRegion(1);
            RenderActividad(builder);
            builder.CloseRegion();

            builder.OpenRegion(2);
            RenderPipeline(builder);
            builder.CloseRegion();

            builder.OpenRegion(3);
            RenderModalCancelar(builder);
            builder.CloseRegion();

            builder.OpenRegion(4);
            RenderModalCorreo(builder);
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders the title card with the "Mostrar canceladas" switch and the new-quotation
        /// button.
        /// </summary>
        private void RenderEncabezado(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(0);
                tarjeta.AddComponentParameter(1, "Class", "card-header");
                tarjeta.AddComponentParameter(2, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(0, "div");
                    cabecera.AddAttribute(1, "class", "row");

                    cabecera.OpenElement(2, "div");
                    cabecera.AddAttribute(3, "class", "col");
                    AgregarTexto(cabecera, Typo.h5, "mb-0", Contenido("Cotizar 2 — Pipeline de Cotizaciones"));
                    AgregarTexto(cabecera, Typo.body2, "fs--1 text-500 mb-0", Contenido("Da seguimiento a tus cotizaciones por etapa"));
                    cabecera.CloseElement();

                    cabecera.OpenElement(4, "div");
                    cabecera.AddAttribute(5, "class", "col-auto d-flex align-items-center");
                    cabecera.OpenComponent<Switch<bool>>(6);
                    cabecera.AddComponentParameter(7, "Label", "Mostrar canceladas");
                    cabecera.AddComponentParameter(8, "id", "switchCanceladas");
                    cabecera.AddComponentParameter(9, "name", "switchCanceladas");
                    cabecera.AddComponentParameter(10, "Value", MostrarCanceladas);
                    // The callback is created with this component as its receiver, so toggling
                    // re-renders the page and the Canceladas column appears or disappears at once.
                    cabecera.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => MostrarCanceladas = valor));
                    cabecera.CloseComponent();
                    cabecera.CloseElement();

                    cabecera.OpenElement(12, "div");
                    cabecera.AddAttribute(13, "class", "col-auto d-flex align-items-center");
                    AgregarBoton(cabecera, "btn btn-primary btn-sm", EventCallback.Factory.Create<MouseEventArgs>(this, NuevaCotizacion), boton =>
                    {
                        boton.OpenComponent<Icono>(0);
                        boton.AddComponentParameter(1, "Icon", "fas fa-plus");
                        boton.AddComponentParameter(2, "data-fa-transform", "shrink-3 down-2");
                        boton.CloseComponent();
                        AgregarTexto(boton, Typo.normal, "d-none d-sm-inline-block ml-1", Contenido("Nueva Cotización"));
                    });
                    cabecera.CloseElement();

                    cabecera.CloseElement();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The header chip counts the same 90-second filtered list that the cards below use, so the
        /// number always matches the cards shown.
        /// </summary>
        private void RenderActividad(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(0);
                tarjeta.AddComponentParameter(1, "Class", "card-header py-2");
                tarjeta.AddComponentParameter(2, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(0, "div");
                    cabecera.AddAttribute(1, "class", "d-flex align-items-center justify-content-between");
                    cabecera.OpenElement(2, "div");
                    AgregarTexto(cabecera, Typo.h6, "mb-0", titulo =>
                    {
                        AgregarIcono(titulo, "fas fa-users text-info mr-2");
                        titulo.AddContent(1, "Trabajo de cotizaciones en curso");
                    });
                    AgregarTexto(cabecera, Typo.body2, "fs--1 text-500 mb-0", Contenido("Consulta quién está cotizando y evita duplicar trabajo."));
                    cabecera.CloseElement();
                    AgregarChip(cabecera, "badge badge-pill badge-soft-success fs--2", "fas fa-circle ml-1", $"{ActividadesVigentes.Count} · En vivo");
                    cabecera.CloseElement();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-body p-3");
                tarjeta.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderTarjetasActividad);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// With no live activity it shows an empty state with a start button and returns. Otherwise
        /// it renders one card per live entry. The border is red for an OrdenId conflict, amber for
        /// a possible client duplicate, and info-coloured otherwise.
        /// </summary>
        private void RenderTarjetasActividad(RenderTreeBuilder builder)
        {
            if (ActividadesVigentes.Count == 0)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "text-center py-2");
                AgregarTexto(builder, Typo.body2, "text-500 mb-2", Contenido("No hay cotizaciones en curso."));
                AgregarBoton(builder, "btn btn-falcon-default btn-sm", EventCallback.Factory.Create<MouseEventArgs>(this, NuevaCotizacion), boton =>
                {
                    AgregarIcono(boton, "fas fa-plus mr-1");
                    boton.AddContent(1, "Iniciar cotización");
                });
                builder.CloseElement();
                return;
            }

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "row");
            foreach (var act in ActividadesVigentes)
            {
                var conflicto = TieneConflictoDeCotizacion(act);
                // Duplicates are checked only when there is no conflict, so a card never shows
                // both badges.
                var duplicado = !conflicto && TienePosibleDuplicado(act);
                var borde = conflicto ? "border-danger" : duplicado ? "border-warning" : "border-info";

                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "col-12 col-lg-6 col-xl-4 mb-2");
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "border rounded h-100 p-3 " + borde);

                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "d-flex justify-content-between align-items-start mb-1");
                AgregarTexto(builder, Typo.strong, "fs--1 mb-0", usuario =>
                {
                    AgregarIcono(usuario, "fas fa-user-edit text-info mr-1");
                    usuario.AddContent(1, act.EsPropia ? "Tú" : act.UsuarioNombre);
                });
                // The step count is shown out of a fixed 4.
                AgregarChip(builder, "badge badge-pill badge-soft-info fs--2", null, $"Paso {act.PasoActual} de 4");
                builder.CloseElement();

                AgregarTexto(builder, Typo.body2, "mb-1", titulo =>
                {
                    titulo.OpenElement(0, "b");
                    titulo.AddContent(1, TituloActividad(act));
                    titulo.CloseElement();
                });
                AgregarTexto(builder, Typo.body2, "fs--1 text-600 mb-1",
                    Contenido(string.IsNullOrWhiteSpace(act.ClienteNombre) ? "Sin cliente todavía" : act.ClienteNombre));
                AgregarTexto(builder, Typo.body2, "fs--2 text-500 mb-2", resumen =>
                {
                    resumen.AddContent(0, act.CantidadArticulos);
                    resumen.AddContent(1, " artículos · ");
                    // Amounts are formatted with the en-US culture, so every browser shows the
                    // same symbol and separators. For example, 1234.5 becomes "$1,234.50".
                    resumen.AddContent(2, act.TotalEstimado.ToString("C", new CultureInfo("en-US").NumberFormat));
                    resumen.AddContent(3, " · ");
                    resumen.AddContent(4, TiempoDesde(act.UltimaActividadUtc));
                });

                if (conflicto)
                    AgregarChip(builder, "badge badge-pill badge-soft-danger fs--2 mb-2", "fas fa-exclamation-circle ml-1", "Edición simultánea");
                else if (duplicado)
                    AgregarChip(builder, "badge badge-pill badge-soft-warning fs--2 mb-2", "fas fa-exclamation-triangle ml-1", "Posible duplicado");

                // When the entry can be opened and has an order, it offers "Continuar edición" for
                // the user's own work and "Ver cotización" for someone else's. When it has only a
                // client, it links to that client. Otherwise it shows no button.
                if (act.PuedeAbrir && act.OrdenId.HasValue)
                {
                    builder.OpenElement(10, "div");
                    builder.AddAttribute(11, "class", "text-right");
                    if (act.EsPropia)
                        AgregarBoton(builder, "btn btn-primary btn-sm",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => EditarCotizacion(act.OrdenId.Value)),
                            Contenido("Continuar edición"));
                    else
                        AgregarBoton(builder, "btn btn-falcon-default btn-sm",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalle(act.OrdenId.Value)),
                            Contenido("Ver cotización"));
                    builder.CloseElement();
                }
                else if (act.ClienteId.HasValue)
                {
                    builder.OpenElement(12, "div");
                    builder.AddAttribute(13, "class", "text-right");
                    AgregarBoton(builder, "btn btn-falcon-default btn-sm",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => VerCliente(act.ClienteId.Value)),
                        Contenido("Ver cliente"));
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Shows only the spinner while loading, and only an empty-state card when nothing was
        /// loaded. Otherwise it renders the indicator row, an optional limit notice, and the stage
        /// columns.
        /// </summary>
        private void RenderPipeline(RenderTreeBuilder builder)
        {
            if (Cargando)
            {
                builder.OpenComponent<BarraProgresivaCircular>(0);
                builder.AddComponentParameter(1, "IsLoading", Cargando);
                builder.CloseComponent();
                return;
            }

            if (Cotizaciones.Count == 0)
            {
                builder.OpenComponent<Card>(2);
                builder.AddComponentParameter(3, "Class", "card mb-3");
                builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardContenido>(0);
                    tarjeta.AddComponentParameter(1, "Class", "card-body text-center py-5");
                    tarjeta.AddComponentParameter(2, "ChildContent", (RenderFragment)(contenido =>
                    {
                        AgregarIcono(contenido, "fas fa-file-invoice-dollar fs-4 text-300 mb-3");
                        AgregarTexto(contenido, Typo.h5, "mb-2", Contenido("Aún no hay cotizaciones"));
                        AgregarTexto(contenido, Typo.body2, "text-500 mb-3", Contenido("Crea tu primera cotización para comenzar a darle seguimiento en el pipeline."));
                        AgregarBoton(contenido, "btn btn-primary btn-sm", EventCallback.Factory.Create<MouseEventArgs>(this, NuevaCotizacion), boton =>
                        {
                            AgregarIcono(boton, "fas fa-plus mr-1");
                            boton.AddContent(1, "Nueva Cotización");
                        });
                    }));
                    tarjeta.CloseComponent();
                }));
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row mb-3");
            AgregarIndicador(builder, "Vigentes", ContarEtapa("Vigentes"),
                SumarEtapa("Vigentes").ToString("C", new CultureInfo("en-US").NumberFormat), "fs--1 text-primary mb-0");
            AgregarIndicador(builder, "Por vencer", ContarEtapa("Por vencer"),
                SumarEtapa("Por vencer").ToString("C", new CultureInfo("en-US").NumberFormat), "fs--1 text-warning mb-0");
            AgregarIndicador(builder, "Vencidas", ContarEtapa("Vencidas"),
                SumarEtapa("Vencidas").ToString("C", new CultureInfo("en-US").NumberFormat), "fs--1 text-danger mb-0");
            AgregarIndicador(builder, "Aceptadas", ContarEtapa("Aceptadas"),
                SumarEtapa("Aceptadas").ToString("C", new CultureInfo("en-US").NumberFormat), "fs--1 text-success mb-0");
            // Passes the conversion rate as a preformatted string, which works because
            // AgregarIndicador takes its value as object.
            AgregarIndicador(builder, "Tasa de conversión", TasaDeConversion, "Aceptadas vs enviadas", "fs--1 text-500 mb-0");
            builder.CloseElement();

            // Appears whenever the loaded list has 300 or more entries. Its text states that the
            // summary covers only those quotations.
            if (Cotizaciones.Count >= 300)
                AgregarTexto(builder, Typo.body2, "fs--1 text-500 mb-2",
                    Contenido("Mostrando las 300 cotizaciones más recientes; el resumen se calcula solo sobre ellas."));

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "pipeline-strip");
            foreach (var columna in ColumnasVisibles)
            {
                // Computed once per column and captured by both the header count and the body
                // lambdas, so the badge and the cards always agree.
                var tarjetas = PorEtapa(columna.Nombre);
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "pipeline-col");
                builder.OpenComponent<Card>(11);
                builder.AddComponentParameter(12, "Class", "card");
                builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(0);
                    tarjeta.AddComponentParameter(1, "Class", "card-header py-2 " + columna.ClaseCabecera);
                    tarjeta.AddComponentParameter(2, "ChildContent", (RenderFragment)(cabecera =>
                        AgregarTexto(cabecera, Typo.h6, "mb-0", titulo =>
                        {
                            titulo.AddContent(0, columna.Nombre);
                            titulo.AddContent(1, " ");
                            titulo.OpenElement(2, "span");
                            titulo.AddAttribute(3, "class", "badge badge-pill badge-light ml-1");
                            titulo.AddContent(4, tarjetas.Count);
                            titulo.CloseElement();
                        })));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardContenido>(3);
                    tarjeta.AddComponentParameter(4, "Class", "card-body p-2");
                    tarjeta.AddComponentParameter(5, "ChildContent", (RenderFragment)(contenido => RenderTarjetasColumna(contenido, columna, tarjetas)));
                    tarjeta.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// A quotation counts as open when it is neither accepted nor cancelled, so drafts and
        /// expired quotations count as open. Accepted cards show the order folio and its type, and
        /// all others show the quotation folio.
        /// </summary>
        private void RenderTarjetasColumna(RenderTreeBuilder builder, ColumnaPipeline columna, List<CotizacionPipelineDTO> tarjetas)
        {
            if (tarjetas.Count == 0)
            {
                AgregarTexto(builder, Typo.body2, "fs--1 text-500 text-center mb-0 py-2", Contenido("Sin cotizaciones"));
                return;
            }

            foreach (var cot in tarjetas)
            {
                var esCompra = cot.ClienteProveedor == Brimezo.Shared.Models.ClienteModel.ClienteProveedor.Proveedor;
                var abierta = !cot.Aceptada && !cot.Cancelada;

                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "border rounded p-2 mb-2");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-start");
                if (cot.Aceptada)
                {
                    AgregarTexto(builder, Typo.strong, "fs--1", folio =>
                    {
                        folio.AddContent(0, "#");
                        folio.AddContent(1, cot.FolioOrden);
                        folio.AddContent(2, " → ");
                        folio.AddContent(3, esCompra ? "Orden de compra" : "Orden");
                    });
                }
                else
                {
                    AgregarTexto(builder, Typo.strong, "fs--1", folio =>
                    {
                        folio.AddContent(0, "#");
                        folio.AddContent(1, cot.FolioCotizacion);
                    });
                }

                // Menu entries depend on two things. Editing, email and cancelling appear for open
                // quotations only. Accepting depends on the column: Vigentes and Por vencer can
                // accept, Vencidas can requote, and only Vigentes can copy, so drafts get none of
                // these three.
                builder.OpenComponent<Desplegable<string>>(4);
                builder.AddComponentParameter(5, "Class", "btn btn-link text-600 btn-sm btn-reveal p-0");
                builder.AddComponentParameter(6, "ClassDropdown", "dropdown text-sans-serif");
                builder.AddComponentParameter(7, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
                builder.AddComponentParameter(8, "InitialTip", (RenderFragment)(icono => AgregarIcono(icono, "fas fa-ellipsis-h fs--1")));
                builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(menu =>
                {
                    AgregarOpcion(menu, EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalle(cot.OrdenId)), "Ver Detalles");
                    if (abierta)
                        AgregarOpcion(menu, EventCallback.Factory.Create<MouseEventArgs>(this, () => EditarCotizacion(cot.OrdenId)), "Editar");
                    AgregarOpcion(menu, EventCallback.Factory.Create<MouseEventArgs>(this, () => DescargarPDF(cot.OrdenId)), "Descargar PDF");
                    if (abierta)
                        AgregarOpcion(menu, EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalCorreo(cot)), "Enviar Correo");
                    if (columna.Nombre == "Vigentes" || columna.Nombre == "Por vencer")
                        AgregarOpcion(menu, EventCallback.Factory.Create<MouseEventArgs>(this, () => AceptarCotizacion(cot)),
                            esCompra ? "Emitir orden de compra" : "Aceptar");
                    if (columna.Nombre == "Vencidas")
                        AgregarOpcion(menu, EventCallback.Factory.Create<MouseEventArgs>(this, () => ReCotizar(cot)), "Re-cotizar");
                    if (columna.Nombre == "Vigentes")
                        AgregarOpcion(menu, EventCallback.Factory.Create<MouseEventArgs>(this, () => CopiarCotizacion(cot)), "Copiar");
                    if (abierta)
                        AgregarOpcion(menu, EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalCancelar(cot)), "Cancelar");
                }));
                builder.CloseComponent();
                builder.CloseElement();

                AgregarTexto(builder, Typo.body2, "fs--1 mb-1", Contenido(cot.ClienteNombre));
                if (esCompra)
                    AgregarChip(builder, "badge badge-pill badge-soft-info fs--2 mb-1", "fas fa-truck-loading ml-1", "Proveedor");
                if (!string.IsNullOrWhiteSpace(cot.CreadoPorNombre))
                {
                    AgregarTexto(builder, Typo.body2, "fs--2 text-500 mb-1", creador =>
                    {
                        AgregarIcono(creador, "fas fa-user fs--2 mr-1");
                        creador.AddContent(1, cot.CreadoPorNombre);
                    });
                }
                AgregarTexto(builder, Typo.strong, "fs--1 d-block mb-1",
                    Contenido(cot.Total.ToString("C", new CultureInfo("en-US").NumberFormat)));
                if (cot.FechaCotizacion.HasValue)
                    AgregarTexto(builder, Typo.body2, "fs--2 text-500 mb-1", Contenido(cot.FechaCotizacion.Value.ToString("dd-MMM-yyyy")));

                // The chip is based on the whole-day difference from today. For example, 3 days
                // past due gives -3 and "Vencida hace 3 días", 0 gives "Vence hoy", 1 to 7 give a
                // warning chip, and 8 or more give a success chip. The 7-day limit matches
                // ObtenerEtapa, so every Por vencer card gets a warning chip.
                if (abierta)
                {
                    if (cot.FechaVencimiento.HasValue)
                    {
                        var dias = (cot.FechaVencimiento.Value.Date - DateTime.Today).Days;
                        if (dias < 0)
                            AgregarChip(builder, "badge badge-pill badge-soft-danger fs--2", "fas fa-exclamation-circle ml-1", $"Vencida hace {Math.Abs(dias)} días");
                        else if (dias == 0)
                            AgregarChip(builder, "badge badge-pill badge-soft-warning fs--2", "fas fa-clock ml-1", "Vence hoy");
                        else if (dias <= 7)
                            AgregarChip(builder, "badge badge-pill badge-soft-warning fs--2", "fas fa-clock ml-1", $"Vence en {dias} días");
                        else
                            AgregarChip(builder, "badge badge-pill badge-soft-success fs--2", "fas fa-check ml-1", $"Vence en {dias} días");
                    }
                    else
                    {
                        AgregarChip(builder, "badge badge-pill badge-soft-secondary fs--2", "fas fa-minus ml-1", "Sin vencimiento");
                    }
                }

                builder.CloseElement();
            }
        }

        /// <summary>
        /// The modal uses the Ok button, and a valid submit runs CancelarCotizacion while closing
        /// calls CerrarModalCancelar. The textarea is bound by hand instead of through a component.
        /// </summary>
        private void RenderModalCancelar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalContent>(0);
            builder.AddComponentParameter(1, "EsVisible", VerModalCancelar);
            builder.AddComponentParameter(2, "Titulo", "Cancelar Cotización");
            builder.AddComponentParameter(3, "BotonesModal", ModalContent.TiposdeBoton.Ok);
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalCancelar));
            builder.AddComponentParameter(5, "OnValidSubmit", EventCallback.Factory.Create(this, CancelarCotizacion));
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenElement(0, "div");
                contenido.AddAttribute(1, "class", "form-group");
                contenido.OpenComponent<InputLabel>(2);
                contenido.AddComponentParameter(3, "ChildContent", Contenido("Motivo de Cancelación"));
                contenido.CloseComponent();
                contenido.OpenElement(4, "textarea");
                contenido.AddAttribute(5, "class", "form-control");
                contenido.AddAttribute(6, "rows", "3");
                contenido.AddAttribute(7, "placeholder", "Ingresa el motivo de cancelación...");
                contenido.AddAttribute(8, "value", BindConverter.FormatValue(MotivoCancelacion));
                // Binds on the change event, so MotivoCancelacion updates when the textarea loses
                // focus, not on every keystroke. SetUpdatesAttributeName marks "value" as updated
                // from the DOM side.
                contenido.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, valor => MotivoCancelacion = valor, MotivoCancelacion));
                contenido.SetUpdatesAttributeName("value");
                contenido.CloseElement();
                contenido.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The modal has no built-in buttons. Its own footer provides Cerrar and Enviar, and the
        /// three fields write straight into CorreoEnviar through their callbacks.
        /// </summary>
        private void RenderModalCorreo(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalContent>(0);
            builder.AddComponentParameter(1, "EsVisible", VerModalCorreo);
            builder.AddComponentParameter(2, "Titulo", "Enviar Cotización por Correo");
            builder.AddComponentParameter(3, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalCorreo));
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(contenido =>
            {
                AgregarCampoCorreo(contenido, "destinatario", "Destinatario", null, CorreoEnviar.Destinatario, valor => CorreoEnviar.Destinatario = valor);
                AgregarCampoCorreo(contenido, "asunto", "Asunto", null, CorreoEnviar.Asunto, valor => CorreoEnviar.Asunto = valor);
                AgregarCampoCorreo(contenido, "mensaje", "Mensaje", 4, CorreoEnviar.Mensaje, valor => CorreoEnviar.Mensaje = valor);
            }));
            builder.AddComponentParameter(6, "ModalPie", (RenderFragment)(pie =>
            {
                AgregarBoton(pie, "btn btn-sm btn-secondary", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarModalCorreo), Contenido("Cerrar"));
                AgregarBoton(pie, "btn btn-sm btn-primary", EventCallback.Factory.Create<MouseEventArgs>(this, EnviarCorreo), boton =>
                {
                    AgregarIcono(boton, "fas fa-paper-plane mr-1");
                    boton.AddContent(1, "Enviar");
                });
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders a label and a text field inside a form group. The rows parameter is added only
        /// when filas has a value, which is 4 for the message field. ValueChanged runs the closure
        /// that stores the text into the matching DTO property.
        /// </summary>
        private void AgregarCampoCorreo(RenderTreeBuilder builder, string id, string etiqueta, int? filas, string valor, Action<string> alCambiar)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-group");
            builder.OpenComponent<InputLabel>(2);
            builder.AddComponentParameter(3, "for", id);
            builder.AddComponentParameter(4, "ChildContent", Contenido(etiqueta));
            builder.CloseComponent();
            builder.OpenComponent<CampoTexto<string>>(5);
            builder.AddComponentParameter(6, "id", id);
            if (filas.HasValue)
                builder.AddComponentParameter(7, "rows", filas.Value);
            builder.AddComponentParameter(8, "Value", valor);
            builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, alCambiar));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// The value is typed as object so that integer counts and the conversion-rate string go
        /// through the same card. AddContent then renders it as text.
        /// </summary>
        private static void AgregarIndicador(RenderTreeBuilder builder, string titulo, object valor, string detalle, string claseDetalle)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-6 col-md mb-2 mb-md-0");
            builder.OpenComponent<Card>(2);
            builder.AddComponentParameter(3, "Class", "card h-100");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardContenido>(0);
                tarjeta.AddComponentParameter(1, "Class", "card-body py-3");
                tarjeta.AddComponentParameter(2, "ChildContent", (RenderFragment)(contenido =>
                {
                    AgregarTexto(contenido, Typo.body2, "fs--1 text-600 mb-1", Contenido(titulo));
                    AgregarTexto(contenido, Typo.h5, "mb-0", cifra => cifra.AddContent(0, valor));
                    AgregarTexto(contenido, Typo.body2, claseDetalle, Contenido(detalle));
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps a fixed string as a RenderFragment so the helpers can take either plain text or
        /// custom markup.
        /// </summary>
        private static RenderFragment Contenido(string texto) => builder => builder.AddContent(0, texto);

        private static void AgregarTexto(RenderTreeBuilder builder, Typo typo, string clase, RenderFragment contenido)
        {
            builder.OpenComponent<Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            builder.AddComponentParameter(2, "Class", clase);
            builder.AddComponentParameter(3, "ChildContent", contenido);
            builder.CloseComponent();
        }

        private static void AgregarIcono(RenderTreeBuilder builder, string icono)
        {
            builder.OpenComponent<Icono>(0);
            builder.AddComponentParameter(1, "Icon", icono);
            builder.CloseComponent();
        }

        /// <summary>
        /// The Icon parameter is passed only when one is given, so a null leaves the component's
        /// own default in place.
        /// </summary>
        private static void AgregarChip(RenderTreeBuilder builder, string clase, string icono, string texto)
        {
            builder.OpenComponent<Chips>(0);
            builder.AddComponentParameter(1, "Class", clase);
            if (icono != null)
                builder.AddComponentParameter(2, "Icon", icono);
            builder.AddComponentParameter(3, "Text", texto);
            builder.CloseComponent();
        }

        /// <summary>
        /// Always passes ButtonType.Button, and the click callback is attached as onclick.
        /// </summary>
        private static void AgregarBoton(RenderTreeBuilder builder, string clase, EventCallback<MouseEventArgs> alDarClic, RenderFragment contenido)
        {
            builder.OpenComponent<Boton>(0);
            builder.AddComponentParameter(1, "Class", clase);
            builder.AddComponentParameter(2, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(3, "onclick", alDarClic);
            builder.AddComponentParameter(4, "ChildContent", contenido);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders one entry of a quotation's dropdown menu with a plain text label.
        /// </summary>
        private static void AgregarOpcion(RenderTreeBuilder builder, EventCallback<MouseEventArgs> alDarClic, string texto)
        {
            builder.OpenComponent<DesplegableLink>(0);
            builder.AddComponentParameter(1, "onclick", alDarClic);
            builder.AddComponentParameter(2, "ChildContent", Contenido(texto));
            builder.CloseComponent();
        }
    }
}
