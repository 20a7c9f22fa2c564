/*
 * Code-behind for the admin board page. On start it loads the employee list and then the board
 * cards into Tarjetas, which every view helper reads. The markup calls PorEstado once per column,
 * narrowed by the two filter fields that FiltrarEmpleado sets. Every successful move, delete or
 * save reloads the whole board through CargarTablero instead of patching the list in place. A
 * failed request shows its response body as an error and leaves the list unchanged. The dialog
 * edits a separate Pendiente built from the card, so a card does not change until it is saved and
 * the board is reloaded.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Client.Pages.pendientes
{
    [Authorize(Roles = "admin")]
    [Route("/pendientes")]
    public partial class Pendientes : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// The markup compares this against "tablero" and shows the expenses component in its else
        /// branch, so any other value opens the services tab.
        /// </summary>
        private string Tab = "tablero";

        // ── Data ────────────────────────────────────────────────────────────
        private List<Empleado> Empleados = new();
        private List<PendienteDTO> Tarjetas = new();
        private bool CargandoTablero = true;
        /// <summary>
        /// When FiltroSinAsignar is true it wins over this value in PorEstado, and (null, false)
        /// means no filter.
        /// </summary>
        private Guid? FiltroEmpleadoId = null;
        private bool FiltroSinAsignar = false;

        // ── Columnas del pipeline ────────────────────────────────────────────
        private class ColumnaTablero
        {
            public EstadoPendiente Estado { get; set; }
            public string Nombre { get; set; } = "";
            public string ClaseCabecera { get; set; } = "";
        }

        /// <summary>
        /// The order of this list is the left-to-right order of the columns, and each Estado should
        /// appear only once.
        /// </summary>
        private readonly List<ColumnaTablero> Columnas = new()
        {
            new ColumnaTablero { Estado = EstadoPendiente.Pendiente,  Nombre = "Pendiente",  ClaseCabecera = "bg-soft-primary text-primary" },
            new ColumnaTablero { Estado = EstadoPendiente.EnCurso,    Nombre = "En curso",    ClaseCabecera = "bg-soft-warning text-warning" },
            new ColumnaTablero { Estado = EstadoPendiente.Hecha, Nombre = "Hecho",       ClaseCabecera = "bg-soft-success text-success" },
        };

        // ── Filtro: empleados que aparecen en el tablero ─────────────────────
        private IEnumerable<(Guid? EmpleadoId, string Nombre)> EmpleadosEnTablero =>
            Tarjetas
                .Where(x => x.EmpleadoId is not null)
                .GroupBy(x => x.EmpleadoId)
                .Select(g => (g.Key, Nombre: g.First().EmpleadoNombre))
                .OrderBy(x => x.Nombre);

        /// <summary>
        /// Builds a new list on every call. For example, with FiltroSinAsignar true a card assigned
        /// to the employee in FiltroEmpleadoId is still excluded, because the employee branch is
        /// skipped.
        /// </summary>
        private List<PendienteDTO> PorEstado(EstadoPendiente estado)
        {
            var query = Tarjetas.Where(x => x.Estado == estado);
            if (FiltroSinAsignar)
                query = query.Where(x => x.EmpleadoId is null);
            else if (FiltroEmpleadoId is not null)
                query = query.Where(x => x.EmpleadoId == FiltroEmpleadoId);
            return query.ToList();
        }

        private void FiltrarEmpleado(Guid? empleadoId, bool sinAsignar)
        {
            FiltroEmpleadoId = empleadoId;
            FiltroSinAsignar = sinAsignar;
        }

        private string ClaseFiltro(Guid? empleadoId, bool sinAsignar)
        {
            bool activo = FiltroSinAsignar == sinAsignar &&
                          FiltroEmpleadoId == empleadoId;
            return activo
                ? "btn btn-primary btn-sm mr-1 mb-1"
                : "btn btn-falcon-default btn-sm mr-1 mb-1";
        }

        /// <summary>
        /// Compares dates only, ignoring the time. A card due today is not overdue, and one due
        /// yesterday at 23:59 is. Completed cards are never marked overdue.
        /// </summary>
        private bool EstaVencido(PendienteDTO p) =>
            p.Estado != EstadoPendiente.Hecha &&
            p.FechaVencimiento.HasValue &&
            p.FechaVencimiento.Value.Date < DateTime.Today;

        // ── Carga ────────────────────────────────────────────────────────────

        protected override async Task OnInitializedAsync()
        {
            // A failure here shows no message and leaves Empleados empty, and the dialog hides the
            // employee selector when the list is empty.
            var r = await repositorio.Get<List<Empleado>>("api/Persona/ListaEmpleadosSencilla");
            if (!r.Error)
                Empleados = r.Response ?? new();
            // Runs after the employees load, so EditarPendiente can find the selected employee
            // when the board is first used.
            await CargarTablero();
        }

        // ── Board ────────────────────────────────────────────────────────────

        private async Task CargarTablero()
        {
            // While this is true the markup shows a spinner instead of the filters and columns.
            CargandoTablero = true;
            var result = await repositorio.Get<List<PendienteDTO>>("api/Pendiente/board");
            if (result.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await result.GetBody());
                // After an error the board shows empty columns and the filter buttons reset to
                // zero counts.
                Tarjetas = new();
            }
            else
            {
                Tarjetas = result.Response ?? new();
            }
            CargandoTablero = false;
            StateHasChanged();
        }

        // ── Mover entre columnas ──────────────────────────────────────────────

        /// <summary>
        /// Mueve la tarjeta a otra columna desde el menú desplegable de la tarjeta.
        /// </summary>
        private async Task MoverA(PendienteDTO p, EstadoPendiente estado)
        {
            // Reloads rather than setting p.Estado locally, so any fields the server changes along
            // with the state appear on the card.
            var result = await repositorio.Put<CambiarEstadoPendienteDTO>("api/Pendiente/estado",
                new CambiarEstadoPendienteDTO { PendienteId = p.PendienteId, Estado = estado });
            if (result.Error)
                await mostrarMensajes.MostrarMensajeError(await result.GetBody());
            else
                await CargarTablero();
        }

        private async Task EliminarPendiente(PendienteDTO p)
        {
            var result = await repositorio.Delete($"api/Pendiente/{p.PendienteId}");
            if (result.Error)
                await mostrarMensajes.MostrarMensajeError(await result.GetBody());
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Pendiente eliminado");
                await CargarTablero();
            }
        }

        // ── Modal nuevo/editar ────────────────────────────────────────────────

        private Pendiente PendienteEditando = null!;
        private Empleado? EmpleadoSeleccionado;
        private bool VerModalPendiente = false;
        private bool EsNuevoPendiente = true;

        private void NuevoPendiente()
        {
            // The id is created here and sent in the POST body.
            PendienteEditando = new Pendiente { PendienteId = Guid.NewGuid() };
            EmpleadoSeleccionado = null;
            EsNuevoPendiente = true;
            VerModalPendiente = true;
        }

        private void EditarPendiente(PendienteDTO p)
        {
            PendienteEditando = new Pendiente
            {
                PendienteId = p.PendienteId,
                Titulo = p.Titulo,
                Descripcion = p.Descripcion,
                Recurrencia = p.Recurrencia,
                FechaVencimiento = p.FechaVencimiento,
                EmpleadoId = p.EmpleadoId,
            };
            // Null when no employee in Empleados matches p.EmpleadoId, which includes unassigned
            // cards.
            EmpleadoSeleccionado = Empleados.FirstOrDefault(e => e.EmpleadoId == p.EmpleadoId);
            EsNuevoPendiente = false;
            VerModalPendiente = true;
        }

        private async Task GuardarPendiente()
        {
            // Checks the title before any request is made, and the dialog stays open.
            if (string.IsNullOrWhiteSpace(PendienteEditando.Titulo))
            {
                await mostrarMensajes.MostrarMensajeError("El título es requerido");
                return;
            }

            // The selector's current value, not the original card, decides the assignment that is
            // saved.
            PendienteEditando.EmpleadoId = EmpleadoSeleccionado?.EmpleadoId;
            // Clears the navigation object so only the id is sent in the body.
            PendienteEditando.Empleado = null;

            if (EsNuevoPendiente)
            {
                // The returned Guid is not used, because the reload below brings in the new card.
                var result = await repositorio.Post<Pendiente, Guid>("api/Pendiente", PendienteEditando);
                if (result.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await result.GetBody());
                    return;
                }
            }
            else
            {
                var result = await repositorio.Put("api/Pendiente", PendienteEditando);
                if (result.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await result.GetBody());
                    return;
                }
            }

            // The dialog closes only after a successful request. On error the earlier returns keep
            // it open with the user's edits.
            VerModalPendiente = false;
            await CargarTablero();
        }

        // ── Tab de gastos y servicios ────────────────────────────────────────

        private void CambiarATabServicios()
        {
            Tab = "servicios";
        }
    }
}
