/*
 * Lets an administrator edit an existing journal entry. OnInitializedAsync fetches a
 * PolizaContableActualizacionDTO from the Actualizar endpoint for the route id and keeps its
 * PolizaContable. The page then renders FormularioPoliza bound to that object, with PolizaEditar
 * set to true and Editar as the submit callback. Editar sends the same object back with a PUT and
 * returns to the entry index when it succeeds.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;
using System.Net;

namespace Brimezo.Client.Pages.polizas
{
    [Authorize(Roles = "admin")]
    [Route("/editar-poliza/{PolizaContableId:guid}")]
    public class EditarPoliza : ComponentBase
    {
        [Parameter] public Guid PolizaContableId { get; set; }
        /// <summary>
        /// Stays null until the load succeeds, which keeps the form from rendering before there is
        /// data to bind.
        /// </summary>
        PolizaContable PolizaContable;

        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensaje { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // If loading fails this text stays, because PolizaContable is only assigned on
            // success.
            if (PolizaContable == null)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }

            builder.OpenComponent<FormularioPoliza>(1);
            // The form gets this same instance, so its edits land in the object Editar sends.
            builder.AddComponentParameter(2, "PolizaContable", PolizaContable);
            builder.AddComponentParameter(3, "OnValidSubmit", EventCallback.Factory.Create(this, Editar));
            builder.AddComponentParameter(4, "PolizaEditar", true);
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            var httpResponse = await repositorio.Get<PolizaContableActualizacionDTO>($"api/PolizaContable/Actualizar/{PolizaContableId}");
            if (httpResponse.Error)
            {
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    // A relative path resolved against the app's base URI; a missing entry returns
                    // the user to the index.
                    navigationManager.NavigateTo("indice-polizas");
                }
                else
                {
                    var mensajeError = await httpResponse.GetBody();
                    await mostrarMensaje.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                PolizaContableActualizacionDTO model = httpResponse.Response;
                PolizaContable = model.PolizaContable;
            }
        }

        private async Task Editar()
        {
            // The PUT goes to the collection URL, so the entry's identity travels only inside the
            // serialized body.
            var httpResponse = await repositorio.Put<PolizaContable>("api/PolizaContable", PolizaContable);
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensaje.MostrarMensajeError(mensajeError);
            }
            else
            {
                // Unlike creation, a successful save goes straight to the index with no
                // confirmation message.
                navigationManager.NavigateTo("indice-polizas");
            }
        }
    }
}
