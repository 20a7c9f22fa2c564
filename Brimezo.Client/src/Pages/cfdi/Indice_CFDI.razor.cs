/*
 * Drives a page that searches stored invoice metadata with filters and paging, and lets admins
 * queue replacement invoices, send cancellation requests and start maintenance jobs. Filter fields
 * are bound from the markup, turned into a query string by ConstruirUrlBusqueda, and Buscar loads
 * one page into _paginador and _resultado. Each modal flag (_verRelaciones, _verReemitir,
 * _verCancelar, _verMuestra) pairs with an open method and a close method. Busy flags stop a modal
 * from closing while its request runs. Starting a maintenance job also starts a polling loop that
 * reloads run status and the integrity report every five seconds until it ends, is restarted or
 * the component is disposed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.Ordenes;
using System.Net;

namespace Brimezo.Client.Pages.cfdi;

[Route("/cfdi")]
public partial class Indice_CFDI : ComponentBase, IDisposable
{
    [Inject] private HttpClient http { get; set; }
    [Inject] private IJSRuntime JS { get; set; }
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
    [Inject] private IRepositorio repositorio { get; set; }

    //Filtros
    private string _estado = "todos";

    // Catálogo estable y ordenado.
    private readonly Dictionary<string, string> _tiposCatalogo = new()
    {
        { "I", "Ingreso" },
        { "E", "Egreso" },
        { "P", "Pago" },
        { "N", "Nómina" },
    };
    /// <summary>
    /// Starts with every catalog key, so by default all four types are selected and no tipos filter
    /// is sent.
    /// </summary>
    private readonly HashSet<string> _tiposSeleccionados = new() { "I", "E", "P", "N" };
    private DateTime? _fechaDesde;
    private DateTime? _fechaHasta;
    private string _rfcEmisor;
    private string _rfcReceptor;
    private string _buscar;

    //Resultado
    private PaginadorGenerico<CFDImetadata> _paginador;
    /// <summary>
    /// Null until the first search; the markup shows a prompt while null and a no-results message
    /// when empty.
    /// </summary>
    private List<CFDImetadata> _resultado;
    private int _pagina = 1;
    private const int RegistrosPorPagina = 25;

    //Integridad + mantenimiento
    private bool _mantenimientoAbierto = true;
    /// <summary>
    /// Recent maintenance runs from the status endpoint; UltimaCorrida reads it per kind.
    /// </summary>
    private List<CFDIMaintenanceRun> _runs = new();
    private CFDIIntegrityReport _integridad;
    private List<OperacionMantenimiento> _operaciones;
    /// <summary>
    /// Owns the current polling loop; replaced by each ArrancarPolling call and cancelled by
    /// Dispose.
    /// </summary>
    private CancellationTokenSource _polling;
    //Consulta SAT read-only
    private DateTime? _satDesde;
    /// <summary>
    /// Together with _satDesde, the date range sent with the status query job; null when its input
    /// is empty.
    /// </summary>
    private DateTime? _satHasta;

    //Modal de relaciones
    private bool _verRelaciones;
    private string _relacionesTitulo;
    private List<CFDIPagoRelacion> _relaciones;
    /// <summary>
    /// True when the opened row is a payment (type P), so the modal lists the invoices it paid
    /// instead of the payments on an invoice.
    /// </summary>
    private bool _relacionDirReverso;
    private bool _verCancelar;
    private bool _cancelando;

    //Reemisión
    private bool _verReemitir;
    private bool _reemitiendo;
    private CFDImetadata _cfdiAReemitir;

    //Modal de muestra
    private bool _verMuestra;
    private string _muestraTitulo;
    private List<Guid> _muestraUuids;
    /// <summary>
    /// Newest run of the given kind by StartedAt, or null when none exists or _runs is null; only
    /// runs returned by the status call (requested with top=20) are considered.
    /// </summary>
    private CFDIMaintenanceRun UltimaCorrida(CFDIMaintenanceKind kind) => _runs?.Where(r => r.Kind == kind).OrderByDescending(r => r.StartedAt).FirstOrDefault();
    protected override async Task OnInitializedAsync()
    {
        // The four job cards are fixed here; each Kind must map to an endpoint in EjecutarOp.
        _operaciones = new()
        {
            new() { Kind = CFDIMaintenanceKind.RebuildMetadata,   Titulo = "Reconstruir metadatos",   Descripcion = "Crea filas CFDImetadata faltantes desde los XMLs en Mongo." },
            new() { Kind = CFDIMaintenanceKind.BackfillPagoLinks,  Titulo = "Backfill enlaces de pago", Descripcion = "Recorre los CFDIs tipo P y persiste las relaciones DoctoRelacionado." },
            new() { Kind = CFDIMaintenanceKind.DetectIntegrityIssues,    Titulo = "Detectar problemas de integridad", Descripcion = "Cuenta orfanos SQL↔Mongo y UUIDs duplicados." },
            new() { Kind = CFDIMaintenanceKind.ConsultSatCancelStatus,   Titulo = "Consultar SAT (solo estado)", Descripcion = "Consulta de solo lectura para actualizar el estado de cancelación; no envía cancelaciones al SAT." },
        };
        // Loads status and the integrity report once at start; the result list stays empty until
        // the user searches.
        await RefrescarEstado();
    }

    // ─── Resultados ─────────────────────────────────────────────────────────

    private async Task Buscar(int pagina)
    {
        // Clamps page numbers below 1, so Buscar(0) or Buscar(-3) loads page 1.
        _pagina = pagina < 1 ? 1 : pagina;
        var url = ConstruirUrlBusqueda(_pagina);
        var resp = await repositorio.Get<PaginadorGenerico<CFDImetadata>>(url);
        // On failure the previous page stays on screen and only the error body is shown.
        if (resp.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
            return;
        }
        _paginador = resp.Response;
        // A null Resultado becomes an empty list, which shows the no-results message instead of
        // the prompt.
        _resultado = _paginador.Resultado?.ToList() ?? new();
        StateHasChanged();
    }

    private string ConstruirUrlBusqueda(int pagina)
    {
        var qs = new List<string>
        {
            $"pagina={pagina}",
            $"registros_por_pagina={RegistrosPorPagina}",
            "orden=FechaEmision",
            "tipo_orden=desc",
            "estado=" + WebUtility.UrlEncode(_estado ?? "todos"),
        };

        // Dates are sent as yyyy-MM-dd with no time part.
        if (_fechaDesde.HasValue) qs.Add($"fechaDesde={_fechaDesde.Value:yyyy-MM-dd}");
        if (_fechaHasta.HasValue) qs.Add($"fechaHasta={_fechaHasta.Value:yyyy-MM-dd}");

        // Sent only for a partial selection; with all four or none checked it is omitted, so an
        // empty selection searches every type.
        if (_tiposSeleccionados.Count > 0 && _tiposSeleccionados.Count < _tiposCatalogo.Count)
            qs.Add("tipos=" + string.Join(",", _tiposSeleccionados));

        // Blank or whitespace text filters are left out; the others are URL-encoded.
        if (!string.IsNullOrWhiteSpace(_rfcEmisor)) qs.Add("rfcEmisor=" + WebUtility.UrlEncode(_rfcEmisor));
        if (!string.IsNullOrWhiteSpace(_rfcReceptor)) qs.Add("rfcReceptor=" + WebUtility.UrlEncode(_rfcReceptor));
        if (!string.IsNullOrWhiteSpace(_buscar)) qs.Add("filtro=true&buscar=" + WebUtility.UrlEncode(_buscar));

        return "api/CFDImetadata?" + string.Join("&", qs);
    }

    /// <summary>
    /// Restores every filter to its default, including all four types, and clears the results so
    /// the prompt shows again; _pagina is not reset but the next Buscar overwrites it.
    /// </summary>
    private void LimpiarFiltros()
    {
        _fechaDesde = null;
        _fechaHasta = null;
        _rfcEmisor = null;
        _rfcReceptor = null;
        _buscar = null;
        _estado = "todos";
        _tiposSeleccionados.Clear();
        foreach (var k in _tiposCatalogo.Keys) _tiposSeleccionados.Add(k);
        _paginador = null;
        _resultado = null;
        StateHasChanged();
    }

    /// <summary>
    /// The date input reports yyyy-MM-dd, or an empty string when cleared, which becomes null.
    /// </summary>
    private void OnFechaDesdeChanged(ChangeEventArgs e) => _fechaDesde = ParseDate((string)e.Value);
    private void OnFechaHastaChanged(ChangeEventArgs e) => _fechaHasta = ParseDate((string)e.Value);

    /// <summary>
    /// Empty, whitespace or unparsable text yields null, which removes that date filter; the
    /// invariant culture keeps parsing independent of the browser locale.
    /// </summary>
    private static DateTime? ParseDate(string s)
        => string.IsNullOrWhiteSpace(s) ? null : DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    private void ToggleTipo(string tipo, bool on)
    {
        if (on) _tiposSeleccionados.Add(tipo);
        else _tiposSeleccionados.Remove(tipo);
    }

    private static string TipoBadgeClass(string tipo) => tipo switch
    {
        "I" => "badge-soft-success",
        "E" => "badge-soft-warning",
        "P" => "badge-soft-info",
        "N" => "badge-soft-primary",
        _ => "badge-soft-secondary",
    };

    /// <summary>
    /// Pending means not cancelled and EstadoCancelacion holds any value other than Vigente,
    /// compared case-insensitively. Example: "En proceso" is pending, "vigente" or null is not.
    /// </summary>
    private static bool TieneSolicitudPendiente(CFDImetadata item)
        => item != null
           && !item.Cancelada
           && !string.IsNullOrWhiteSpace(item.EstadoCancelacion)
           && !string.Equals(item.EstadoCancelacion, "Vigente", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cancelled rows and rows with a pending request both hide the cancel link.
    /// </summary>
    private static bool PuedeSolicitarCancelacion(CFDImetadata item)
        => item != null
           && !item.Cancelada
           && !TieneSolicitudPendiente(item);

    private static bool PuedeSolicitarReemision(CFDImetadata item)
        => PuedeSolicitarCancelacion(item)
           && string.Equals(item.TipoDeComprobante, "I", StringComparison.OrdinalIgnoreCase)
           && !item.SustituidoPorComprobanteId.HasValue;

    private void AbrirReemision(CFDImetadata item)
    {
        _cfdiAReemitir = item;
        _verReemitir = true;
    }

    private void CerrarReemision()
    {
        // Ignored while a request is in flight, so the modal and its spinner stay until the
        // response arrives.
        if (_reemitiendo) return;
        _verReemitir = false;
        _cfdiAReemitir = null;
    }

    /// <summary>
    /// Queues a replacement for _cfdiAReemitir and shows the returned Guid; the list is not
    /// reloaded here.
    /// </summary>
    private async Task SolicitarReemision()
    {
        if (_cfdiAReemitir == null) return;
        try
        {
            // Set before the await so the button renders disabled and a second click cannot queue
            // a duplicate.
            _reemitiendo = true;
            StateHasChanged();
            var resp = await repositorio.Post<SolicitudReemisionCFDIRequest, Guid>(
                "api/Factura/SolicitarReemision",
                new SolicitudReemisionCFDIRequest { ComprobanteId = _cfdiAReemitir.ComprobanteId });
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            _verReemitir = false;
            await mostrarMensajes.MostrarMensajeExitoso(
                $"Reemisión encolada ({resp.Response}). Al terminar, cancele el CFDI original con motivo 01.");
        }
        finally
        {
            // Runs on success, error response or exception alike.
            _reemitiendo = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Motivo 0 stands for no selection, matching the default option in the cancel modal.
    /// </summary>
    private CancelarCFDIDTO _cancelarDto = new();
    private string _folioSustitucion = string.Empty;

    private void AbrirCancelar(CFDImetadata item)
    {
        // A fresh DTO per open drops any motive or folio left from a previous row.
        _cancelarDto = new CancelarCFDIDTO
        {
            ComprobanteId = item.ComprobanteId,
            Motivo = 0,
        };
        _folioSustitucion = string.Empty;

        _verCancelar = true;
    }

    private void CerrarCancelar()
    {
        // Same in-flight guard as CerrarReemision.
        if (_cancelando) return;
        _verCancelar = false;
    }
    private async Task CancelarCFDI()
    {
        // Accepts only motives 1 through 4; 0 or any other value stops before a request is made.
        if (_cancelarDto.Motivo < 1 || _cancelarDto.Motivo > 4)
        {
            await mostrarMensajes.MostrarMensajeError("Seleccione un motivo de cancelación.");
            return;
        }

        // Motive 1 needs the UUID of the replacement invoice: it must parse, must not be
        // Guid.Empty and must differ from the invoice being cancelled.
        if (_cancelarDto.Motivo == 1)
        {
            if (!Guid.TryParse(_folioSustitucion, out var guidSustitucion) || guidSustitucion == Guid.Empty)
            {
                await mostrarMensajes.MostrarMensajeError("El UUID del CFDI de sustitución no es válido.");
                return;
            }

            if (guidSustitucion == _cancelarDto.ComprobanteId)
            {
                await mostrarMensajes.MostrarMensajeError("El UUID de sustitución debe ser diferente al CFDI que se cancela.");
                return;
            }

            _cancelarDto.FolioSustitucion = guidSustitucion;
        }
        else
        {
            // Cleared for other motives so a folio typed earlier under motive 1 is not sent.
            _cancelarDto.FolioSustitucion = null;
        }

        try
        {
            // Raised only after validation, so validation messages never leave the button
            // disabled.
            _cancelando = true;
            StateHasChanged();

            var resp = await repositorio.Put<CancelarCFDIDTO, CancelarCFDIResultadoDTO>(
                "api/Factura/CancelarCFDI",
                _cancelarDto);

            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }

            _verCancelar = false;
            await mostrarMensajes.MostrarMensajeExitoso(resp.Response?.Mensaje ?? "Solicitud de cancelación procesada.");
            // Reloads the current page so the row shows its new cancellation state.
            await Buscar(_pagina);
        }
        finally
        {
            _cancelando = false;
            StateHasChanged();
        }
    }

    // ─── Modal de relaciones de pago (P ↔ I) ────────────────────────────────

    private async Task AbrirRelaciones(CFDImetadata item)
    {
        // A P row looks up the invoices it paid; any other row looks up the payments applied to
        // it.
        _relacionDirReverso = string.Equals(item.TipoDeComprobante, "P", StringComparison.OrdinalIgnoreCase);
        _relacionesTitulo = _relacionDirReverso
            ? $"Facturas pagadas por pago {item.ComprobanteId}"
            : $"Pagos sobre la factura {item.ComprobanteId}";
        // Null makes the modal show its loading text; rendering before the request opens the modal
        // at once.
        _relaciones = null;
        _verRelaciones = true;
        StateHasChanged();

        var endpoint = _relacionDirReverso
            ? $"api/cfdi/relaciones/pago/{item.ComprobanteId}"
            : $"api/cfdi/relaciones/factura/{item.ComprobanteId}";

        var resp = await repositorio.Get<List<CFDIPagoRelacion>>(endpoint);
        if (resp.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
            // On failure the modal closes rather than showing an empty list.
            _verRelaciones = false;
            return;
        }
        _relaciones = resp.Response ?? new();
        StateHasChanged();
    }

    private void CerrarRelaciones() => _verRelaciones = false;

    // ─── Mantenimiento asíncrono ────────────────────────────────────────────

    private async Task EjecutarOp(OperacionMantenimiento op)
    {
        try
        {
            // Disables only this card's button during the request; other cards stay usable.
            op.EnEjecucion = true;
            StateHasChanged();

            CFDIMaintenanceJobResponse resp;
            // Only the status query sends a body, the date range; the other jobs post an empty
            // object.
            if (op.Kind == CFDIMaintenanceKind.ConsultSatCancelStatus)
            {
                var req = new ConsultSatRequest { RangeStart = _satDesde, RangeEnd = _satHasta };
                var r = await repositorio.Post<ConsultSatRequest, CFDIMaintenanceJobResponse>(
                    "api/cfdi/maintenance/consult-sat", req);
                if (r.Error) { await mostrarMensajes.MostrarMensajeError(await r.GetBody()); return; }
                resp = r.Response;
            }
            else
            {
                // A kind without a case here throws, so a new entry in _operaciones needs a
                // matching endpoint.
                var endpoint = op.Kind switch
                {
                    CFDIMaintenanceKind.RebuildMetadata => "api/cfdi/maintenance/rebuild-metadata",
                    CFDIMaintenanceKind.BackfillPagoLinks => "api/cfdi/maintenance/backfill-pago-links",
                    CFDIMaintenanceKind.DetectIntegrityIssues => "api/cfdi/maintenance/detect-integrity",
                    _ => throw new InvalidOperationException(),
                };
                var r = await repositorio.Post<object, CFDIMaintenanceJobResponse>(endpoint, new { });
                if (r.Error) { await mostrarMensajes.MostrarMensajeError(await r.GetBody()); return; }
                resp = r.Response;
            }

            // The job id is read with ?. so a null response still yields a message, with an empty
            // id.
            await mostrarMensajes.MostrarMensajeExitoso($"Tarea encolada (job {resp?.HangfireJobId}).");
            ArrancarPolling();
        }
        finally
        {
            op.EnEjecucion = false;
            StateHasChanged();
        }
    }

    private void ArrancarPolling()
    {
        // Cancels any running loop first, so at most one loop refreshes the page at a time.
        _polling?.Cancel();
        _polling = new CancellationTokenSource();
        var token = _polling.Token;

        // Up to 60 rounds of 5 s, about five minutes, counted from the last queued job whether or
        // not it has finished.
        _ = Task.Run(async () =>
        {
            try
            {
                // Poll hasta 60 veces, cada 5 s.
                for (var i = 0; i < 60 && !token.IsCancellationRequested; i++)
                {
                    // The delay comes first, so the first refresh is 5 s after queuing; cancelling
                    // the token ends the wait and the exception ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                    // InvokeAsync runs the refresh and render on the component's dispatcher,
                    // needed because the loop is outside an event handler.
                    await InvokeAsync(async () =>
                    {
                        await RefrescarEstado();
                        StateHasChanged();
                    });
                }
            }
            catch (TaskCanceledException) { /* componente desmontado */ }
        }, token);
    }

    private async Task RefrescarEstado()
    {
        // The two calls run in sequence; a failed call keeps the previous data and shows no
        // message, so background polls never raise error popups.
        var statusResp = await repositorio.Get<List<CFDIMaintenanceRun>>("api/cfdi/maintenance/status?top=20");
        if (!statusResp.Error) _runs = statusResp.Response ?? new();

        var intResp = await repositorio.Get<CFDIIntegrityReport>("api/cfdi/maintenance/integrity-report");
        if (!intResp.Error) _integridad = intResp.Response;
    }

    private void MostrarMuestra(string titulo, List<Guid> uuids)
    {
        _muestraTitulo = titulo;
        _muestraUuids = uuids;
        _verMuestra = true;
    }

    public void Dispose()
    {
        // Stops the polling loop so it no longer refreshes a disposed component.
        _polling?.Cancel();
    }

    /// <summary>
    /// View state for one maintenance card; EnEjecucion is changed in place and read by the markup.
    /// </summary>
    private class OperacionMantenimiento
    {
        public CFDIMaintenanceKind Kind { get; set; }
        public string Titulo { get; set; }
        public string Descripcion { get; set; }
        public bool EnEjecucion { get; set; }
    }
}
