/*
 * Loads an existing activity by the id in the route, shows it in the shared activity form in edit
 * mode, then saves it back with a PUT. Until the GET in OnInitializedAsync returns, Actividad is
 * null and only a loading text is drawn. Blazor re-renders once initialization finishes, and the
 * form then edits the loaded instance that Editar sends.
 */
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Proyectos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Net;

namespace Brimezo.Client.Pages.proyecto.actividades
{
    [Authorize(Roles = "admin")]
    [Route("/editar-actividades/{ActividadId:guid}")]
    public class EditarActividad : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensaje { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        [Parameter] public Guid ActividadId { get; set; }

        private Actividad Actividad;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Also stays here if loading fails with anything but 404, since Actividad is then
            // never set.
            if (Actividad == null)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }

            builder.OpenComponent<FormularioActividades>(1);
            builder.AddComponentParameter(2, "Actividad", Actividad);
            builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
            // TareaId comes from the loaded activity, not the route; EditarActividad true shows
            // the comments field and stops the form from resetting the start date.
            builder.AddComponentParameter(4, "TareaId", Actividad.TareaId);
            builder.AddComponentParameter(5, "EditarActividad", true);
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            var respuestaHTTP = await repositorio.Get<Actividad>($"api/Proyecto/ObtenerActividad/{ActividadId}");
            if (respuestaHTTP.Error)
            {
                // A 404 navigates to indice-etapas with no message; other errors show the response
                // body.
                if (respuestaHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("indice-etapas");
                }
                else
                {
                    var mensajeError = await respuestaHTTP.GetBody();
                    await mostrarMensaje.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                Actividad = respuestaHTTP.Response;
            }
        }

        private async Task Editar()
        {
            // Unlike creation, there are no date checks here; only the form's data annotations
            // apply before the PUT.
            var RespuestaHTTP = await repositorio.Put("api/Proyecto/PutActividad", Actividad);
            if (RespuestaHTTP.Error)
            {
                var body = await RespuestaHTTP.GetBody();
                await mostrarMensaje.MostrarMensajeError(body);
            }
            else
            {
                navigationManager.NavigateTo("indice-etapas");
            }
        }
    }
}
