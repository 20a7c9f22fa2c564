/*
 * Draws the branch-creation page at /crear-sucursal, open only to the admin role. It renders
 * FormularioSucursal and passes it this component's Sucursal instance and the Crear handler from
 * the partial class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Pages;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Client.Pages.sucursal {
    [Authorize(Roles = "admin")]
    [Route("/crear-sucursal")]
    public partial class CrearSucursal : ComponentBase {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
            __builder.OpenComponent<FormularioSucursal>(0);
            // Creating the callback with this as receiver lets the page re-render once Crear
            // finishes after a valid submit.
            __builder.AddComponentParameter(1, "OnValidSubmit", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Crear)));
            __builder.AddComponentParameter(2, "Sucursal", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Brimezo.Shared.Models.Nomina.Sucursal>(Sucursal));
            __builder.CloseComponent();
        }
    }
}
