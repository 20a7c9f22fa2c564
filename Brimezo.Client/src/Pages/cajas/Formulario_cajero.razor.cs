/*
 * Renders a fixed cashier-creation card as a routable Blazor page. The whole card is one constant
 * HTML string, emitted as a single markup frame during rendering: the name fields, the two numeric
 * cash-up fields, two permission blocks and the save button. The class has no fields, parameters,
 * bindings or event handlers, so anything a user types or ticks lives only in the browser DOM, and
 * none of this code reads it. Each permission block pairs a three-way radio group (all, none,
 * list) with checkboxes for two registers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;

namespace Brimezo.Client.Pages.cajas
{
    /// <summary>
    /// The route attribute makes the router treat this component as the page for this path. With no
    /// route parameters, every visit renders the same output.
    /// </summary>
    [Route("/formulario-cajero")]
    public class Formulario_cajero : ComponentBase
    {
        /// <summary>
        /// Verbatim string, so each doubled quote becomes one quote in the HTML. The two radio
        /// groups use different name values, customRadio and customRadioAbrir. A browser lets only
        /// one radio per name be selected, so sharing a name would make a choice in the opening
        /// block clear the choice in the operating block. No radio has a checked attribute, so each
        /// group starts with nothing selected. Every label points at its input through a for
        /// attribute that matches an id. All ids from customRadio1 to customRadio6 and customCheck1
        /// to customCheck4 are unique, so clicking a label toggles its own input. The
        /// custom-control-input and custom-control-label classes must stay on these pairs for that
        /// styling to apply.
        /// </summary>
        private const string Markup = @"<div class=""card mb-3"">
    <div class=""card-header"">
        <div class=""row align-items-center"">
            <div class=""col""><h5 class=""mb-0"">Crear Cajero</h5></div>
        </div>
    </div>
    <div class=""card-body bg-light border-top"">
        <form>
            <div class=""form-row"">
                <div class=""col-sm-4"">
                    <div class=""form-group"">
                        <label for=""nombre"">Nombre</label>
                        <input class=""form-control form-control-sm"" id=""nombre"" type=""text"" placeholder=""Nombre"" value=""mario"">
                    </div>
                </div>
                <div class=""col-sm-4"">
                    <div class=""form-group"">
                        <label for=""ap_paterno"">Apellido Paterno</label>
                        <input class=""form-control form-control-sm"" id=""ap_paterno"" type=""text"" placeholder=""Apellido Paterno"" value=""gomez"">
                    </div>
                </div>
                <div class=""col-sm-4"">
                    <div class=""form-group"">
                        <label for=""ap_materno"">Apellido Materno</label>
                        <input class=""form-control form-control-sm"" id=""ap_materno"" type=""text"" placeholder=""Apellido Materno"" value=""ruiz"">
                    </div>
                </div>

                <div class=""col-sm-6"">
                    <div class=""form-group"">
                        <label for=""corte"">Corte del Dia</label>
                        <input class=""form-control form-control-sm"" id=""corte"" type=""number"" placeholder=""Corte"">
                    </div>
                </div>
                <div class=""col-sm-6"">
                    <div class=""form-group"">
                        <label for=""total"">Total del Corte</label>
                        <input class=""form-control form-control-sm"" id=""total"" type=""number"" placeholder=""Total"">
                    </div>
                </div>
            </div>

            <h7>Autorizado para operar las siguientes cajas:</h7>
            <div class=""form-row col-sm-6"" style=""border-style: dashed; border-width: 1px; border-color: rgba(0, 0, 0, 0.1);"">
                <div class=""col-sm-3"">
                    <label>Operar Cajas</label>
                    <div class=""custom-control custom-radio"">
                        <input class=""custom-control-input"" id=""customRadio1"" type=""radio"" name=""customRadio"">
                        <label class=""custom-control-label"" for=""customRadio1"">Todas</label>
                    </div>
                    <div class=""custom-control custom-radio"">
                        <input class=""custom-control-input"" id=""customRadio2"" type=""radio"" name=""customRadio"">
                        <label class=""custom-control-label"" for=""customRadio2"">Ninguna</label>
                    </div>
                    <div class=""custom-control custom-radio"">
                        <input class=""custom-control-input"" id=""customRadio3"" type=""radio"" name=""customRadio"">
                        <label class=""custom-control-label"" for=""customRadio3"">Lista</label>
                    </div>
                </div>

                <div class=""col-sm-3"">
                    <label>Lista de Cajas</label>
                    <div class=""custom-control custom-checkbox"">
                        <input class=""custom-control-input"" id=""customCheck1"" type=""checkbox"">
                        <label class=""custom-control-label"" for=""customCheck1"">Caja de Ventas</label>
                    </div>
                    <div class=""custom-control custom-checkbox"">
                        <input class=""custom-control-input"" id=""customCheck2"" type=""checkbox"">
                        <label class=""custom-control-label"" for=""customCheck2"">Caja de Almacen</label>
                    </div>
                </div>
            </div>
            <br>

            <h7>Autorizado para abir y cerrar las siguientes cajas:</h7>
            <div class=""form-row col-sm-6"" style=""border-style: dashed; border-width: 1px; border-color: rgba(0, 0, 0, 0.1);"">
                <div class=""col-sm-3"">
                    <label>Abrir Cajas</label>
                    <div class=""custom-control custom-radio"">
                        <input class=""custom-control-input"" id=""customRadio4"" type=""radio"" name=""customRadioAbrir"">
                        <label class=""custom-control-label"" for=""customRadio4"">Todas</label>
                    </div>
                    <div class=""custom-control custom-radio"">
                        <input class=""custom-control-input"" id=""customRadio5"" type=""radio"" name=""customRadioAbrir"">
                        <label class=""custom-control-label"" for=""customRadio5"">Ninguna</label>
                    </div>
                    <div class=""custom-control custom-radio"">
                        <input class=""custom-control-input"" id=""customRadio6"" type=""radio"" name=""customRadioAbrir"">
                        <label class=""custom-control-label"" for=""customRadio6"">Lista</label>
                    </div>
                </div>

                <div class=""col-sm-3"">
                    <label>Lista de Cajas</label>
                    <div class=""custom-control custom-checkbox"">
                        <input class=""custom-control-input"" id=""customCheck3"" type=""checkbox"">
                        <label class=""custom-control-label"" for=""customCheck3"">Caja de Ventas</label>
                    </div>
                    <div class=""custom-control custom-checkbox"">
                        <input class=""custom-control-input"" id=""customCheck4"" type=""checkbox"">
                        <label class=""custom-control-label"" for=""customCheck4"">Caja de Almacen</label>
                    </div>
                </div>
            </div>
        </form>
    </div>
    <div class=""card-footer border-top text-right"">
        <button class=""btn btn-falcon-default btn-sm mr-2""><span class=""fas fa-check fs--2 mr-1""></span>Guardar</button>
    </div>
</div>";

        /// <summary>
        /// Overriding BuildRenderTree by hand replaces the Razor-generated method. This method is
        /// the component's only rendering logic, and it runs on every render the framework
        /// triggers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // AddMarkupContent inserts the string as raw HTML inside one frame at sequence 0.
            // Blazor does not build child frames for elements inside markup content, so it cannot
            // attach handlers or bindings to anything in it. Interactive behaviour would need
            // elements built through builder calls or Razor syntax instead. Because Markup is a
            // constant, every render produces an identical frame.
            builder.AddMarkupContent(0, Markup);
        }
    }
}
