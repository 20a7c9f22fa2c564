/*
 * Runs an admin page that lists tools and edits them in a modal. The page loads the tool list on
 * init, and loads purchase-type orders after the first render. New and edited tools are worked on
 * as a separate copy in Editando, which Guardar posts or puts before reloading the list. Choosing
 * an order in the picker goes through OrdenSeleccionada, which copies the order's id, date and
 * total into that copy. Deleting asks for confirmation first, then reloads the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Proyectos;
using Microsoft.JSInterop;

namespace Brimezo.Client.Pages.herramientas;

[Authorize(Roles = "admin")]
public partial class Herramientas : ComponentBase
{
    [Inject] private IJSRuntime js { get; set; } = default!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = default!;
    [Inject] private IRepositorio repositorio { get; set; } = default!;

    private List<Herramienta>? Lista;
    private Herramienta? Editando;
    private bool EsNueva = true;
    private bool VerModal;
    private List<Orden> OrdenesCompra { get; set; } = new();
    /// <summary>
    /// Backing field for the order picker. It is assigned directly when the modal opens, so opening
    /// the modal never overwrites stored purchase data.
    /// </summary>
    private Orden? _ordenSeleccionada;
    private Orden? OrdenSeleccionada
    {
        get => _ordenSeleccionada;
        // Only a non-null pick copies values into the form. Clearing the picker leaves the id,
        // date and cost already copied in place.
        set
        {
            _ordenSeleccionada = value;
            if (Editando != null && value != null)
            {
                Editando.OrdenCompraId  = value.OrdenId;
                if (value.FechaOrden.HasValue) Editando.FechaCompra = value.FechaOrden;
                Editando.CostoCompra = (decimal)value.Total;
            }
        }
    }

    protected override async Task OnInitializedAsync() => await Cargar();

    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            var result = await repositorio.Get<List<Orden>>("api/Orden?pagina=1");
            if (!result.Error && result.Response != null)
            {
                // Keeps only orders from the first page whose Modalidad is Compra, so the picker
                // shows only those.
                OrdenesCompra = result.Response
                    .Where(o => o.Modalidad == ModalidaddeEstado.OrdenDeCompra)
                    .ToList();
                StateHasChanged();
            }
        }
    }

    private async Task Cargar()
    {
        var result = await repositorio.Get<List<Herramienta>>("api/Herramienta");
        // On error Lista keeps its old value. On first load that is null, so the spinner stays.
        if (!result.Error) Lista = result.Response;
    }

    private void NuevaHerramienta()
    {
        Editando = new Herramienta { HerramientaId = Guid.NewGuid(), Estado = EstadoHerramienta.Disponible, FechaAlta = DateTime.Today };
        _ordenSeleccionada = null;
        EsNueva = true;
        VerModal = true;
    }

    private void Editar(Herramienta h)
    {
        // Copies the row so modal edits do not touch the listed item until Guardar succeeds and
        // the list reloads.
        Editando = new Herramienta
        {
            HerramientaId = h.HerramientaId, Nombre = h.Nombre, CodigoActivo = h.CodigoActivo,
            Categoria = h.Categoria, Estado = h.Estado,
            CostoReposicion = h.CostoReposicion, OrdenCompraId = h.OrdenCompraId,
            FechaCompra = h.FechaCompra, CostoCompra = h.CostoCompra, FechaAlta = h.FechaAlta
        };
        // The pick stays null when the order is not among OrdenesCompra, for example before orders
        // finish loading.
        _ordenSeleccionada = OrdenesCompra.FirstOrDefault(o => o.OrdenId == h.OrdenCompraId);
        EsNueva = false;
        VerModal = true;
    }

    private async Task Guardar()
    {
        if (string.IsNullOrWhiteSpace(Editando!.Nombre))
        {
            await mostrarMensajes.MostrarMensajeError("El nombre es requerido");
            return;
        }

        HttpResponseWrapper<object> result;
        // EsNueva picks POST for a new tool and PUT for an edit.
        if (EsNueva)
            result = await repositorio.Post("api/Herramienta", Editando);
        else
            result = await repositorio.Put("api/Herramienta", Editando);

        if (result.Error)
        {
            // On failure the modal stays open with the user's input.
            await mostrarMensajes.MostrarMensajeError(await result.GetBody());
            return;
        }

        VerModal = false;
        await Cargar();
    }

    private async Task Borrar(Herramienta h)
    {
        var confirm = await js.Confirm("Confirmar", $"¿Borrar la herramienta {h.Nombre}?",
            IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
        if (!confirm) return;
        var result = await repositorio.Delete($"api/Herramienta/{h.HerramientaId}");
        if (result.Error) { await mostrarMensajes.MostrarMensajeError(await result.GetBody()); return; }
        await Cargar();
    }

    private void CerrarModal() => VerModal = false;

    /// <summary>
    /// Maps each status to a badge class. Any other value falls back to the secondary style.
    /// </summary>
    private string ColorEstado(EstadoHerramienta estado) => estado switch
    {
        EstadoHerramienta.Disponible => "badge-soft-success",
        EstadoHerramienta.EnUso => "badge-soft-info",
        EstadoHerramienta.Mantenimiento => "badge-soft-warning",
        EstadoHerramienta.Baja => "badge-soft-danger",
        _ => "badge-soft-secondary"
    };
}
