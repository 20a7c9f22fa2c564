/*
 * Shows the vacation list as a fixed card. The header holds an Agendar link to the scheduling form
 * and a bulk-action selector that starts hidden. Below it is a striped table of three hard-coded
 * employee rows, each with a checkbox and an edit/delete dropdown. The component holds no state
 * and registers no event handlers: the whole card is one constant string passed to the renderer.
 * Sorting, paging, bulk selection and the dropdowns can therefore only come from client scripts
 * that read the classes and data attributes inside the markup, never from C# code here.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.vacaciones
{
    /// <summary>
    /// The Agendar link uses the relative href formulario-vacaciones. It reaches the
    /// /formulario-vacaciones route of the scheduling form only while the document base address is
    /// the application root. Renaming that route or moving the base path breaks the link with no
    /// compile-time error, because the href is plain text inside the string.
    /// </summary>
    [Route("/vacaciones")]
    public class Vacaciones : ComponentBase
    {
        /// <summary>
        /// The four-quote raw literal lets the markup contain runs of quotes, and backslashes stay
        /// literal, so \" reaches the browser unchanged as a JSON escape inside the paginate icons.
        /// The data-options value is single-quoted so its JSON can use plain double quotes. The
        /// apostrophes that the dom layout needs are written as &amp;#39;, which the HTML parser
        /// decodes before any script reads the attribute, turning &amp;#39;row mx-1&amp;#39; into
        /// 'row mx-1'. Typing a raw apostrophe there instead would end the attribute early and cut
        /// the JSON short.
        /// </summary>
        private const string Tabla = """"
<div class="card mb-3">
    <div class="card-header">
        <div class="row align-items-center justify-content-between">
            <div class="col-4 col-sm-auto d-flex align-items-center pr-0">
                <h5 class="fs-0 mb-0 text-nowrap py-2 py-xl-0">Vacaciones</h5>
            </div>
            <div class="col-8 col-sm-auto ml-auto text-right pl-0">
                <div class="d-none" id="orders-actions">
                    <div class="input-group input-group-sm">
                        <select class="custom-select cus" aria-label="Bulk actions">
                            <option selected="">Acciones</option>
                            <option value="Archive">Archivar</option>
                            <option value="Eliminar">Eliminar</option>
                        </select>
                        <button class="btn btn-falcon-default btn-sm ml-2" type="button">Aplicar</button>
                    </div>
                </div>
                <div id="dashboard-actions">
                    <a class="btn btn-falcon-default btn-sm" href="formulario-vacaciones">
                        <span class="fas fa-plus" data-fa-transform="shrink-3 down-2"></span>
                        <span class="d-none d-sm-inline-block ml-1">Agendar</span>
                    </a>
                </div>
            </div>
        </div>
    </div>
    <div class="card-body p-0">
        <div class="falcon-data-table">
            <table class="table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200" data-options='{"searching":false,"responsive":false,"info":false,"lengthChange":false,"sWrapper":"falcon-data-table-wrapper","dom":"<&#39;row mx-1&#39;<&#39;col-sm-12 col-md-6&#39;l><&#39;col-sm-12 col-md-6&#39;f>><&#39;table-responsive&#39;tr><&#39;row no-gutters px-1 py-3 align-items-center justify-content-center&#39;<&#39;col-auto&#39;p>>","language":{"paginate":{"next":"<span class=\"fas fa-chevron-right\"></span>","previous":"<span class=\"fas fa-chevron-left\"></span>"}}}'>
                <thead class="bg-200 text-900">
                    <tr>
                        <th class="align-middle no-sort">
                            <div class="custom-control custom-checkbox">
                                <input class="custom-control-input checkbox-bulk-select" id="checkbox-bulk-purchases-select" type="checkbox" data-checkbox-body="#orders" data-checkbox-actions="#orders-actions" data-checkbox-replaced-element="#dashboard-actions">
                                <label class="custom-control-label" for="checkbox-bulk-purchases-select"></label>
                            </div>
                        </th>
                        <th class="align-middle sort">Empleado</th>
                        <th class="align-middle sort">Fecha de Inicio</th>
                        <th class="align-middle sort">Dias</th>
                        <th class="no-sort"></th>
                    </tr>
                </thead>
                <tbody id="orders">
                    <tr class="btn-reveal-trigger">
                        <td class="py-2 align-middle">
                            <div class="custom-control custom-checkbox">
                                <input class="custom-control-input checkbox-bulk-select-target" type="checkbox" id="checkbox-0">
                                <label class="custom-control-label" for="checkbox-0"></label>
                            </div>
                        </td>
                        <td class="py-2 align-middle">Ana</td>
                        <td class="py-2 align-middle">13/08/2020</td>
                        <td class="py-2 align-middle">7</td>
                        <td class="py-2 align-middle white-space-nowrap">
                            <div class="dropdown text-sans-serif">
                                <button class="btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3" type="button" id="order-dropdown-0" data-toggle="dropdown" data-boundary="viewport" aria-haspopup="true" aria-expanded="false">
                                    <span class="fas fa-ellipsis-h fs--1"></span>
                                </button>
                                <div class="dropdown-menu dropdown-menu-right border py-0" aria-labelledby="order-dropdown-0">
                                    <div class="bg-white py-2">
                                        <a class="dropdown-item" href="#!">Editar</a>
                                        <a class="dropdown-item" href="#!">Eliminar</a>
                                    </div>
                                </div>
                            </div>
                        </td>
                    </tr>
                    <tr class="btn-reveal-trigger">
                        <td class="py-2 align-middle">
                            <div class="custom-control custom-checkbox">
                                <input class="custom-control-input checkbox-bulk-select-target" type="checkbox" id="checkbox-1">
                                <label class="custom-control-label" for="checkbox-1"></label>
                            </div>
                        </td>
                        <td class="py-2 align-middle">Luis</td>
                        <td class="py-2 align-middle">13/08/2020</td>
                        <td class="py-2 align-middle">7</td>
                        <td class="py-2 align-middle white-space-nowrap">
                            <div class="dropdown text-sans-serif">
                                <button class="btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3" type="button" id="order-dropdown-0" data-toggle="dropdown" data-boundary="viewport" aria-haspopup="true" aria-expanded="false">
                                    <span class="fas fa-ellipsis-h fs--1"></span>
                                </button>
                                <div class="dropdown-menu dropdown-menu-right border py-0" aria-labelledby="order-dropdown-0">
                                    <div class="bg-white py-2">
                                        <a class="dropdown-item" href="#!">Editar</a>
                                        <a class="dropdown-item" href="#!">Eliminar</a>
                                    </div>
                                </div>
                            </div>
                        </td>
                    </tr>
                    <tr class="btn-reveal-trigger">
                        <td class="py-2 align-middle">
                            <div class="custom-control custom-checkbox">
                                <input class="custom-control-input checkbox-bulk-select-target" type="checkbox" id="checkbox-2">
                                <label class="custom-control-label" for="checkbox-2"></label>
                            </div>
                        </td>
                        <td class="py-2 align-middle">Marta</td>
                        <td class="py-2 align-middle">13/08/2020</td>
                        <td class="py-2 align-middle">7</td>
                        <td class="py-2 align-middle white-space-nowrap">
                            <div class="dropdown text-sans-serif">
                                <button class="btn btn-link text-600 btn-sm dropdown-toggle btn-reveal mr-3" type="button" id="order-dropdown-0" data-toggle="dropdown" data-boundary="viewport" aria-haspopup="true" aria-expanded="false">
                                    <span class="fas fa-ellipsis-h fs--1"></span>
                                </button>
                                <div class="dropdown-menu dropdown-menu-right border py-0" aria-labelledby="order-dropdown-0">
                                    <div class="bg-white py-2">
                                        <a class="dropdown-item" href="#!">Editar</a>
                                        <a class="dropdown-item" href="#!">Eliminar</a>
                                    </div>
                                </div>
                            </div>
                        </td>
                    </tr>
                </tbody>
            </table>
        </div>
    </div>
</div>
"""";

        /// <summary>
        /// Emits the same card on every render. The header checkbox's data-checkbox-body,
        /// data-checkbox-actions and data-checkbox-replaced-element attributes name the ids
        /// #orders, #orders-actions and #dashboard-actions found elsewhere in this same string.
        /// Renaming any of those ids means changing the matching attribute too, since nothing
        /// checks the pairing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // With one markup frame at sequence 0 and an unchanging string, later renders produce
            // no DOM edits. Changes made by scripts, such as reordered rows, ticked checkboxes or
            // revealing the bulk-action selector, therefore survive re-renders.
            builder.AddMarkupContent(0, Tabla);
        }
    }
}
