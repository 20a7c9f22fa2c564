/*
 * Loads the dashboard's project list from the server and reloads it whenever the client selection
 * or the pending-only checkbox changes. Every filter change goes through Cargar, which builds the
 * query from both filters. The client list for the selector is fetched separately after the first
 * render. The remaining helpers turn each project's status and days remaining into the badge
 * classes and deadline text shown on its card.
 */
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Proyectos;


namespace Brimezo.Client.Shared.templatesistema;

[Route("/dash-proyecto")]
public partial class DashProyecto
{
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private IRepositorio repositorio { get; set; }

    private List<ProyectoDashboardDTO>? Proyectos;
    private bool SoloPendientes = false;

    private List<Cliente> ListaClientes { get; set; } = new();
    /// <summary>
    /// Backing field: assigning through ClienteSeleccionado triggers a reload, while LimpiarFiltro
    /// writes here directly so that clearing loads only once.
    /// </summary>
    private Cliente? _clienteSeleccionado;
    private Cliente? ClienteSeleccionado
    {
        get => _clienteSeleccionado;
        set { _clienteSeleccionado = value; Cargar(); }
    }

    protected override async Task OnInitializedAsync()
    {
        await Cargar();
    }

    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            var respuesta = await repositorio.Get<List<Cliente>>("api/Cliente");
            if (!respuesta.Error)
            {
                ListaClientes = respuesta.Response!;
                StateHasChanged();
            }
        }
    }

    private async Task Cargar()
    {
        // A bool interpolates as "True" or "False", giving for example
        // "soloPendientes=False&clienteId=7".
        var url = $"api/Proyecto/Dashboard?soloPendientes={SoloPendientes}";
        if (_clienteSeleccionado != null)
            url += $"&clienteId={_clienteSeleccionado.ClienteId}";

        var respuesta = await repositorio.Get<List<ProyectoDashboardDTO>>(url);
        // On error Proyectos keeps its previous value, so before the first successful load it
        // stays null and the spinner remains.
        if (!respuesta.Error)
        {
            Proyectos = respuesta.Response;
            StateHasChanged();
        }
    }

    private async Task LimpiarFiltro()
    {
        _clienteSeleccionado = null;
        await Cargar();
    }

    private async Task ToggleSoloPendientes(ChangeEventArgs e)
    {
        SoloPendientes = (bool)e.Value!;
        await Cargar();
    }

    private string ColorEstado(EstadoparaProyectos estado) => estado switch
    {
        EstadoparaProyectos.Iniciado => "badge-soft-primary",
        EstadoparaProyectos.PorVencer => "badge-soft-warning",
        EstadoparaProyectos.EnProceso => "badge-soft-info",
        EstadoparaProyectos.Completo => "badge-soft-success",
        EstadoparaProyectos.NoseCompleto => "badge-soft-danger",
        _ => "badge-soft-secondary"
    };

    /// <summary>
    /// Any state not listed falls back to its enum name.
    /// </summary>
    private string EstadoTexto(EstadoparaProyectos estado) => estado switch
    {
        EstadoparaProyectos.EnProceso => "En Proceso",
        EstadoparaProyectos.NoseCompleto => "Vencido",
        EstadoparaProyectos.PorVencer => "Por Vencer",
        _ => estado.ToString()
    };

    /// <summary>
    /// Negative days count as overdue: -3 yields "Vencido hace 3 d" and 0 yields "Vence hoy".
    /// </summary>
    private string VencimientoTexto(ProyectoDashboardDTO p)
    {
        if (p.DiasRestantes == null) return "";
        var dias = p.DiasRestantes.Value;
        if (dias < 0) return $"Vencido hace {-dias} d";
        if (dias == 0) return "Vence hoy";
        return $"Vence en {dias} d";
    }

    /// <summary>
    /// Overdue projects are shown in red and those due within 15 days in amber: 10 days gives
    /// text-warning, while 16 gives text-600.
    /// </summary>
    private string VencimientoClase(ProyectoDashboardDTO p)
    {
        if (p.DiasRestantes == null) return "text-600";
        if (p.DiasRestantes < 0) return "text-danger";
        if (p.DiasRestantes <= 15) return "text-warning";
        return "text-600";
    }
}
