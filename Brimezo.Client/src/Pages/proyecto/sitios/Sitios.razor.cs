/*
 * Loads the project named in the route, then lists the sites registered for that project's client
 * and lets staff add or edit one through a single dialog. OnInitializedAsync fetches the project
 * first because CargarSitios needs its ClienteId, and a failed fetch sends the user back to the
 * dashboard. NuevoSitio and Editar both fill Editando, open the dialog and set EsNuevo so that
 * Guardar knows whether to POST or PUT. After a successful save the dialog closes and the list is
 * fetched again, so the table shows what the server holds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.proyecto.sitios {
    [Authorize(Roles = "admin")]
    [Route("/proyecto-sitios/{ProyectoId:guid}")]
    public partial class Sitios {
        [Parameter]
        public Guid ProyectoId { get; set; }

        [Inject]
        private NavigationManager navigationManager { get; set; }
        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject]
        private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Stays null until the project fetch succeeds, and CargarSitios returns early while it is
        /// null.
        /// </summary>
        private Proyecto Proyecto;
        /// <summary>
        /// Null means still loading, so the markup shows a spinner; an empty list means the client
        /// has no sites. A failed fetch keeps the previous value.
        /// </summary>
        private List<Direccion> ListaSitios;
        private Direccion Editando;
        private bool EsNuevo = true;
        private bool VerModal = false;

        protected override async Task OnInitializedAsync() {
            var resp = await repositorio.Get<Proyecto>($"api/Proyecto/ObtenerProyecto/{ProyectoId}");
            if (resp.Error) {
                navigationManager.NavigateTo("dash-proyecto");
                return;
            }
            Proyecto = resp.Response;
            await CargarSitios();
        }

        private async Task CargarSitios() {
            if (Proyecto == null)
                return;
            var resp = await repositorio.Get<List<Direccion>>($"api/Direccion/PorCliente/{Proyecto.ClienteId}");
            if (!resp.Error)
                ListaSitios = resp.Response;
        }

        private void NuevoSitio() {
            // The id is generated here on the client and sent with the POST body.
            Editando = new Direccion() {
                DireccionId = Guid.NewGuid(),
            };
            EsNuevo = true;
            VerModal = true;
        }

        private void Editar(Direccion s) {
            // Copies the fields into a new object so that typing in the dialog leaves the row in
            // ListaSitios unchanged until the save and reload.
            Editando = new Direccion {
                DireccionId = s.DireccionId, NombreDireccion = s.NombreDireccion,
                Calle = s.Calle, Num_int = s.Num_int, Num_ext = s.Num_ext,
                Colonia = s.Colonia, Codigo_postal = s.Codigo_postal,
                Ciudad = s.Ciudad, Estado = s.Estado, Latitud = s.Latitud, Longitud = s.Longitud
            };
            EsNuevo = false;
            VerModal = true;
        }

        private async Task Guardar() {
            if (string.IsNullOrWhiteSpace(Editando.NombreDireccion)) {
                await mostrarMensajes.MostrarMensajeError("El nombre del sitio es requerido");
                return;
            }

            // A new site is posted to the client-scoped route, which ties it to
            // Proyecto.ClienteId. An edit is sent by PUT to the plain route and identified by its
            // own DireccionId.
            if (EsNuevo) {
                var respuesta = await repositorio.Post<Direccion, Guid>($"api/Direccion/PorCliente/{Proyecto.ClienteId}", Editando);
                // On error the dialog stays open with the user's input, and the response body is
                // shown as the message.
                if (respuesta.Error) {
                    var mensajeError = await respuesta.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                    return;
                }
            }
            else {
                var respuesta = await repositorio.Put<Direccion>("api/Direccion", Editando);
                if (respuesta.Error) {
                    var mensajeError = await respuesta.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                    return;
                }
            }

            // Reached only after the POST or PUT succeeded.
            VerModal = false;
            await CargarSitios();
        }
    }
}
