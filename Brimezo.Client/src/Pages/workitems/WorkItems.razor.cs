/*
 * Loads one page of work items from the API and applies status changes to them. Cargar builds the
 * query from the bound filter fields and the page number, picks the own-tasks or all-tasks
 * endpoint from VerTodas, and replaces Items and the paging counters with the response.
 * CambiarEstado and Bloquear send a PUT and, on success, reload the current page so the list shows
 * the server's state. On any error the response body is shown and the list is left as it was. The
 * static helpers turn statuses, priorities and dates into display text and badge classes.
 */
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.workitems;

public partial class WorkItems
{
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;

    private List<WorkItemListadoDTO> Items { get; set; } = new();
    private bool Procesando { get; set; }
    private int PaginaActual { get; set; } = 1;
    private int PaginasTotales { get; set; }
    private int TotalRegistros { get; set; }
    private string Busqueda { get; set; } = string.Empty;
    private string EstadoFiltro { get; set; } = string.Empty;
    private string PrioridadFiltro { get; set; } = string.Empty;
    private bool VerTodas { get; set; }
    /// <summary>
    /// Built from the enum itself, so the status filter always offers every defined EstadoTarea,
    /// sent by its name.
    /// </summary>
    private List<EstadoTarea> Estados { get; } =
        Enum.GetValues(typeof(EstadoTarea)).Cast<EstadoTarea>().ToList();
    private List<PrioridadTarea> Prioridades { get; } =
        Enum.GetValues(typeof(PrioridadTarea)).Cast<PrioridadTarea>().ToList();

    protected override async Task OnInitializedAsync()
    {
        await Cargar();
    }

    /// <summary>
    /// Filter fields change without reloading; only the refresh, Aplicar and paging buttons call
    /// this, and the first two always go back to page 1.
    /// </summary>
    private async Task Cargar(int pagina = 1)
    {
        Procesando = true;
        // Only the admin-only view selector sets VerTodas, so other users always query mis-tareas.
        var endpoint = VerTodas ? "api/WorkItems" : "api/WorkItems/mis-tareas";
        var query = new List<string>
        {
            $"pagina={pagina}",
            "cantidadRegistros=20"
        };
        if (!string.IsNullOrWhiteSpace(EstadoFiltro)) query.Add($"estado={Uri.EscapeDataString(EstadoFiltro)}");
        if (!string.IsNullOrWhiteSpace(PrioridadFiltro)) query.Add($"prioridad={Uri.EscapeDataString(PrioridadFiltro)}");
        // Each value is escaped, so a search like a&b is sent as busqueda=a%26b instead of
        // splitting the query.
        if (!string.IsNullOrWhiteSpace(Busqueda)) query.Add($"busqueda={Uri.EscapeDataString(Busqueda)}");

        var respuesta = await repositorio.Get<PaginadorGenerico<WorkItemListadoDTO>>($"{endpoint}?{string.Join("&", query)}");
        // Cleared before the error check so the spinner also stops when the request fails.
        Procesando = false;

        if (respuesta.Error)
        {
            var mensaje = await respuesta.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensaje);
            return;
        }

        var paginador = respuesta.Response;
        Items = paginador?.Resultado?.ToList() ?? new();
        // Without a paginator the requested page is kept, the counts fall to zero and the empty
        // message shows.
        PaginaActual = paginador?.PaginaActual ?? pagina;
        PaginasTotales = paginador?.TotalPaginas ?? 0;
        TotalRegistros = paginador?.TotalRegistros ?? 0;
    }

    private async Task CambiarEstado(WorkItemListadoDTO item, EstadoTarea estado, string? comentario = null)
    {
        var respuesta = await repositorio.Put($"api/WorkItems/{item.TareaId}/estado",
            new WorkItemEstadoDTO { Estado = estado, Comentario = comentario });

        if (respuesta.Error)
        {
            var mensaje = await respuesta.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensaje);
            return;
        }

        // Reloads with the current filters and page rather than editing the row in place.
        await Cargar(PaginaActual);
    }

    private async Task Bloquear(WorkItemListadoDTO item)
    {
        await CambiarEstado(item, EstadoTarea.Bloqueada, "Bloqueada desde Work Items");
    }

    private static string FormatoFecha(DateTime? fecha)
        => fecha.HasValue ? fecha.Value.ToString("dd MMM yyyy") : "-";

    /// <summary>
    /// Only EnProceso gets a spaced label; every other status shows its enum name.
    /// </summary>
    private static string TextoEstado(EstadoTarea estado)
        => estado == EstadoTarea.EnProceso ? "En Proceso" : estado.ToString();

    private static string ClaseEstado(EstadoTarea estado) => estado switch
    {
        EstadoTarea.EnEspera => "badge badge-soft-secondary",
        EstadoTarea.Lista => "badge badge-soft-primary",
        EstadoTarea.Asignada => "badge badge-soft-info",
        EstadoTarea.EnProceso => "badge badge-soft-warning",
        EstadoTarea.Bloqueada => "badge badge-soft-danger",
        EstadoTarea.Completada => "badge badge-soft-success",
        EstadoTarea.Cancelada => "badge badge-soft-dark",
        _ => "badge badge-soft-secondary"
    };

    private static string ClasePrioridad(PrioridadTarea prioridad) => prioridad switch
    {
        PrioridadTarea.Baja => "badge badge-soft-secondary",
        PrioridadTarea.Normal => "badge badge-soft-info",
        PrioridadTarea.Alta => "badge badge-soft-warning",
        PrioridadTarea.Urgente => "badge badge-soft-danger",
        _ => "badge badge-soft-secondary"
    };
}
