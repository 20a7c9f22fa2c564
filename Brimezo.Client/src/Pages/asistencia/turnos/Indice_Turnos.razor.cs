/*
 * Code-behind for the shifts page: it keeps two flags that choose which form the right-hand card
 * shows, sends creates, edits and deletes through the injected repository, shows server error
 * bodies or success messages through the message service, and then refreshes the table through its
 * component reference. Only one form is visible at a time, because every method that turns one
 * flag on turns the other off.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Client.Pages.asistencia.turnos;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;

namespace Brimezo.Client.Pages.asistencia.turnos
{
    [Authorize(Roles = "admin")]

    [Route("/indice-turnos")]
    public partial class Indice_Turnos
    {
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private NavigationManager navigationManager { get; set; } = default!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = default!;
        [Inject] private IRepositorio repositorio { get; set; } = default!;


        /// <summary>
        /// Bound to the new-shift form and posted as is by CrearTurno.
        /// </summary>
        Turnos NuevoTurno = new Turnos();


        private bool EsNuevoTurno = false;
        private bool EsEditarTurno = false;
        /// <summary>
        /// Null until ObtenerTurno's GET succeeds; while it is null and EsEditarTurno is true, the
        /// markup shows "Cargando..." instead of the form.
        /// </summary>
        private Turnos? EditarTurno;
        private TablaDiseño<Turnos>? TablaTurnos;
        /// <summary>
        /// Rows handed to the table's Listado; BorrarTurnos removes from it by reference.
        /// </summary>
        private List<Turnos>? ListaTurnos { get; set; }
        private async Task BorrarTurnos(Turnos turno)
        {
            string mensajeBorrar = $"¿Desea borrar este turno: {turno.Nombre}?";
            var confirmar = await JS.Confirm("Confirmar", mensajeBorrar, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            // A cancelled confirmation leaves the list and the server untouched.
            if (confirmar)
            {
                var borrarPegadas = await repositorio.Delete($"/api/Turnos/{turno.TurnosId}");
                if (borrarPegadas.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await borrarPegadas.GetBody());
                }
                else
                {
                    // Removing the same instance the row came from keeps the table in step with
                    // the server without refetching.
                    ListaTurnos!.Remove(turno);
                    await TablaTurnos!.RefrescarAlBorrar();
                    StateHasChanged();
                }
            }
        }





        /// <summary>
        /// Loads the company's shifts into the table's list, on start and after each save.
        /// </summary>
        private async Task CargarTurnos()
        {
            var http = await repositorio.Get<List<Turnos>>("api/Turnos");
            if (!http.Error) ListaTurnos = http.Response;
        }

        protected override Task OnInitializedAsync() => CargarTurnos();

        private async Task MostrarFormularioNuevoTurno()
        {
            EsNuevoTurno = true;
            EsEditarTurno = false;
        }

        private async Task CrearTurno()
        {
            var http = await repositorio.Post<Turnos>("api/Turnos", NuevoTurno);
            if (http.Error)
            {
                var mensajeError = await http.GetBody()!;
                await mostrarMensajes.MostrarMensajeError(mensajeError!);
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Turno Creado");
            EsNuevoTurno = false;
            // false means no forced reload, so the component stays alive for the table refresh
            // below.
            navigationManager.NavigateTo("/indice-turnos", false);

            await CargarTurnos();
            await TablaTurnos!.RefrescarAlBorrar();
        }



        private async Task ObtenerTurno(Guid id)
        {
            EsEditarTurno = true;
            EsNuevoTurno = false;


            var http = await repositorio.Get<Turnos>($"api/Turnos/{id}");
            if (http.Error)
            {
                // A shift that no longer exists sends the user back to the index without an error
                // message.
                if (http.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo($"indice-turnos", false);
                    return;
                }
                var mensajeError = await http.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError!);
                return;

            }
            EditarTurno = http.Response;


        }

        private async Task EditarTurnos()
        {
            // The PUT goes to the collection URL, so the shift is identified only by the ID inside
            // EditarTurno.
            var httpResponse = await repositorio.Put<Turnos>("api/Turnos", EditarTurno!);
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError!);
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Turno Modificado");
            EsEditarTurno = false;

            await CargarTurnos();
            await TablaTurnos!.RefrescarAlBorrar();

        }

    }
}
