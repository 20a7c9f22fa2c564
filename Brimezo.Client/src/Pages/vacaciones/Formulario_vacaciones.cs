/*
 * Renders a fixed vacation-scheduling card with four text inputs (seniority, days granted, days
 * taken and days planned) and a save button. The whole card is emitted as one static markup block
 * with no bindings or handlers, so nothing typed into it is read or sent by this component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.vacaciones
{
    [Route("/formulario-vacaciones")]
    public class Formulario_vacaciones : ComponentBase
    {
        /// <summary>
        /// Raw string with four-quote delimiters. The closing delimiter sits at column zero, so no
        /// indentation is stripped and the markup keeps its leading spaces exactly as written.
        /// </summary>
        private const string Formulario = """"
<div class="card mb-3">
    <div class="card-header">
        <div class="row align-items-center">
            <div class="col">
                <h5 class="mb-0">Agendar Vacaciones</h5>
            </div>
        </div>
    </div>
    <div class="card-body bg-light border-top">
        <form>
            <div class="form-row">
                <div class="col-sm-3">
                    <div class="form-group">
                        <label for="antiguedad">Antiguedad</label>
                        <input class="form-control" id="antiguedad" type="text" placeholder="Antiguedad">
                    </div>
                </div>
                <div class="col-sm-3">
                    <div class="form-group">
                        <label for="dias-vacaciones">Días de Vacaciones</label>
                        <input class="form-control" id="dias-vacaciones" type="text" placeholder="Días de Vacaciones">
                    </div>
                </div>
                <div class="col-sm-3">
                    <div class="form-group">
                        <label for="dias-tomados">Días Tomados</label>
                        <input class="form-control" id="dias-tomados" type="text" placeholder="Días Tomados">
                    </div>
                </div>
                <div class="col-sm-3">
                    <div class="form-group">
                        <label for="dias-programados">Días Programados</label>
                        <input class="form-control" id="dias-programados" type="text" placeholder="Días Programados">
                    </div>
                </div>
            </div>
        </form>
    </div>
    <div class="card-footer border-top text-right">
        <button class="btn btn-falcon-default btn-sm mr-2"><span class="fas fa-check fs--2 mr-1"></span>Guardar</button>
    </div>
</div>
"""";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The form is a single markup frame at sequence 0 whose string never changes, so a
            // re-render finds nothing to diff and leaves whatever the user typed in place.
            builder.AddMarkupContent(0, Formulario);
        }
    }
}
