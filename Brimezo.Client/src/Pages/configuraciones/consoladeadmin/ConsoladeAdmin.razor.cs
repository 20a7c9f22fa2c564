/*
 * Renders an admin-only settings page that fetches the concept list when it initializes, then
 * shows a FormularioConsola bound to a single ConfiguraciondelSistema instance. Until that fetch
 * finishes, MostrarFormulario stays false and only a loading text renders. A valid submit of the
 * form calls AgregarAjuste, which posts that same instance, shows either the error body or a
 * success message, and on success navigates to the console route.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Client.Pages.configuraciones.consoladeadmin
{

    [Authorize(Roles = "admin")]
    [Route("/consola")]
    public class CrearConfiguraciones : ComponentBase
    {
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        public ConfiguraciondelSistema ConfiguraciondelSistema { get; set; } = new ConfiguraciondelSistema { };
        private List<Concepto> ConceptoNoSeleccionados = new List<Concepto>();
        bool MostrarFormulario { get; set; } = false;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (MostrarFormulario)
            {
                builder.OpenComponent<FormularioConsola>(0);
                builder.AddComponentParameter(1, "ConfiguraciondelSistema", ConfiguraciondelSistema);
                // Creating the callback with this as receiver makes Blazor re-render this
                // component after AgregarAjuste completes.
                builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create(this, AgregarAjuste));
                builder.AddComponentParameter(3, "ConceptoNoSeleccionados", ConceptoNoSeleccionados);
                builder.CloseComponent();
                return;
            }

            // This uses a sequence number distinct from the form branch so the renderer diffs the
            // two branches as separate content.
            builder.AddContent(4, "Cargando...");
        }

        protected override async Task OnInitializedAsync()
        {
            var listaConceptos =
                  await repositorio.Get<List<Concepto>>("api/Concepto/ListaConceptos");
            ConceptoNoSeleccionados = listaConceptos.Response!;
            // Blazor renders once while the fetch is awaited, showing the loading text, and again
            // after this method returns, now showing the form.
            MostrarFormulario = true;
        }

        public async Task AgregarAjuste()
        {
            var httpResponse = await repositorio.Post("api/Consola", ConfiguraciondelSistema);

            // Returning early skips navigation, so the form stays open with the values the user
            // entered.
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError!);
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso("Ajustes Agregados");
            // This relative path resolves against the app base to this page's own "/consola"
            // route.
            navigationManager.NavigateTo("consola");
        }
    }

}
