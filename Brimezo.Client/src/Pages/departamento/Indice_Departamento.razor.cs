/*
 * Renders an admin screen for departments entirely in hand-written render-tree code, with a table
 * of departments on the left and a create or edit form on the right. Two flags,
 * EsNuevoDepartamento and EsEditarDepartamento, decide which form the right pane shows. The Añadir
 * button and each row's Editar link set these flags, and each one clears the other. The list, and
 * create, update and delete requests go through the injected repository to api/Departamento. Each reports either
 * the response body as an error or a success message, and on success reloads the list and calls RefrescarAlBorrar on
 * the table component captured during rendering. Deleting first waits for a JavaScript
 * confirmation dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Nomina;
using System.Net;

namespace Brimezo.Client.Pages.departamento
{
    [Authorize(Roles = "admin")]
    [Route("/indice-departamento")]
    public class Indice_Departamento : ComponentBase
    {

        [Inject] private IRepositorio repositorio { get; set; }
        [Inject] NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IJSRuntime JS { get; set; }

        /// <summary>
        /// Set by the reference capture in PintarTabla, so it stays null until the table has
        /// rendered once; the create, edit and delete handlers call it only after a successful
        /// request.
        /// </summary>
        private TablaDiseño<Departamento> TablaDpto { get; set; }
        private List<Departamento> Departamentos { get; set; }
        /// <summary>
        /// Both false leaves the right pane with only its header; the handlers never set both true
        /// together.
        /// </summary>
        private bool EsNuevoDepartamento = false;
        private bool EsEditarDepartamento = false;
        /// <summary>
        /// One instance is bound to every create form and CrearDpto does not replace it, so a later
        /// create starts from the values last posted.
        /// </summary>
        private Departamento NuevoDepartamento = new Departamento();
        /// <summary>
        /// Null until ObtenerDptos receives a response; while editing and still null, the form pane
        /// shows "Cargando..." instead of the form.
        /// </summary>
        private Departamento EditarDepartamento;

        /// <summary>
        /// Each nested lambda writes to its own builder, so sequence numbers restart at 0 inside
        /// every fragment; they must stay constant for each position so the diff can match frames
        /// across renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardDoble>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(doble =>
            {
                doble.OpenComponent<CardDobleIzquierda>(0);
                // Passing the methods as fragments means the listing and the form are rebuilt on
                // every render of this component, so flag changes show up without extra wiring.
                doble.AddAttribute(1, "ChildContent", (RenderFragment)PintarListado);
                doble.CloseComponent();
                doble.OpenComponent<CardDobleDerecha>(2);
                doble.AddAttribute(3, "ChildContent", (RenderFragment)PintarFormulario);
                doble.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void PintarListado(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(0);
                card.AddAttribute(1, "Class", "card-header");
                card.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenComponent<Texto>(0);
                    cabecera.AddAttribute(1, "Typo", Typo.h5);
                    cabecera.AddAttribute(2, "ChildContent", (RenderFragment)(texto => texto.AddContent(0, " Departamentos")));
                    cabecera.CloseComponent();
                }));
                card.CloseComponent();

                card.OpenComponent<CardContenido>(3);
                card.AddAttribute(4, "Class", "card-body p-0");
                card.AddAttribute(5, "ChildContent", (RenderFragment)PintarTabla);
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void PintarTabla(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TablaDiseño<Departamento>>(0);
            builder.AddAttribute(1, "Listado", Departamentos);
            builder.AddAttribute(2, "Cabecera", (RenderFragment)(cabecera =>
            {
                cabecera.AddMarkupContent(0, "<th class=\"sort pr-1 align-middle\">Nombre</th>");
                cabecera.AddMarkupContent(1, "<th class=\"sort pr-1 align-middle\">Clave</th>");
            }));
            // The outer lambda takes the row's department and returns a fragment, so every row
            // gets its own cells from PintarFila with that department captured.
            builder.AddAttribute(3, "Filas", (RenderFragment<Departamento>)(dpto => fila => PintarFila(fila, dpto)));
            // An empty fragment, so the table writes nothing extra when the list has no rows.
            builder.AddAttribute(4, "SinRegistros", (RenderFragment)(vacio => { }));
            builder.AddComponentReferenceCapture(5, referencia => TablaDpto = (TablaDiseño<Departamento>)referencia);
            builder.CloseComponent();
        }

        /// <summary>
        /// Writes three cells per row: name, code, and an ellipsis dropdown holding the Editar and
        /// Borrar actions for this department.
        /// </summary>
        private void PintarFila(RenderTreeBuilder builder, Departamento dpto)
        {
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "align-middle");
            builder.AddContent(2, dpto.Nombre);
            builder.CloseElement();

            builder.OpenElement(3, "td");
            builder.AddAttribute(4, "class", "align-middle");
            builder.AddContent(5, dpto.Clave);
            builder.CloseElement();

            builder.OpenElement(6, "td");
            builder.AddAttribute(7, "class", "py-2 align-middle white-space-nowrap");
            builder.OpenComponent<Desplegable<string>>(8);
            builder.AddAttribute(9, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
            builder.AddAttribute(10, "ClassDropdown", "dropdown text-sans-serif");
            builder.AddAttribute(11, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            builder.AddAttribute(12, "InitialTip", (RenderFragment)(tip =>
            {
                tip.OpenComponent<Icono>(0);
                tip.AddAttribute(1, "Icon", "fas fa-ellipsis-h fs--1");
                tip.CloseComponent();
            }));
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<DesplegableLink>(0);
                // The lambda captures this row's dpto, so Editar loads that department by its
                // DepartamentoId rather than whatever row was last rendered.
                menu.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ObtenerDptos(dpto.DepartamentoId)));
                menu.AddAttribute(2, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(0, "Editar")));
                menu.CloseComponent();

                menu.OpenComponent<DesplegableLink>(3);
                menu.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BorrarDpto(dpto)));
                menu.AddAttribute(5, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(0, "Borrar")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void PintarFormulario(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card h-100");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(0);
                card.AddAttribute(1, "Class", "card-header");
                card.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenComponent<Enlace>(0);
                    cabecera.AddAttribute(1, "Class", "btn btn-falcon-default btn-sm");
                    cabecera.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MostrarFormularioNuevoDpto()));
                    cabecera.AddAttribute(3, "ChildContent", (RenderFragment)(enlace =>
                    {
                        enlace.OpenComponent<Texto>(0);
                        enlace.AddAttribute(1, "Typo", Typo.normal);
                        enlace.AddAttribute(2, "Class", "fas fa-plus");
                        enlace.AddAttribute(3, "data-fa-transform", "shrink-3 down-2");
                        enlace.CloseComponent();

                        enlace.OpenComponent<Texto>(4);
                        enlace.AddAttribute(5, "Typo", Typo.normal);
                        enlace.AddAttribute(6, "Class", "d-none d-sm-inline-block ml-1");
                        enlace.AddAttribute(7, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(0, "Añadir")));
                        enlace.CloseComponent();
                    }));
                    cabecera.CloseComponent();
                }));
                card.CloseComponent();

                card.OpenComponent<CardContenido>(3);
                card.AddAttribute(4, "Class", "bg-light card-body");
                card.AddAttribute(5, "ChildContent", (RenderFragment)(contenido =>
                {
                    // These two checks are independent, and each branch uses its own sequence
                    // numbers (0, 3 and 4) so that switching between create and edit replaces the
                    // frames instead of confusing the diff.
                    if (EsNuevoDepartamento)
                    {
                        contenido.OpenComponent<FormularioDepartamento>(0);
                        contenido.AddAttribute(1, "Departamento", NuevoDepartamento);
                        contenido.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create(this, CrearDpto));
                        contenido.CloseComponent();
                    }
                    if (EsEditarDepartamento)
                    {
                        if (EditarDepartamento == null)
                        {
                            contenido.AddContent(3, "Cargando...");
                        }
                        else
                        {
                            contenido.OpenComponent<FormularioDepartamento>(4);
                            contenido.AddAttribute(5, "Departamento", EditarDepartamento);
                            contenido.AddAttribute(6, "OnValidSubmit", EventCallback.Factory.Create(this, EditarDpto));
                            contenido.CloseComponent();
                        }
                    }
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync() => await CargarDepartamentos();

        private async Task CargarDepartamentos()
        {
            Departamentos = (await repositorio.Get<List<Departamento>>("api/Departamento")).Response;
        }

        /// <summary>
        /// Only flips the flags; the render that Blazor runs after the event callback then shows
        /// the empty create form bound to NuevoDepartamento.
        /// </summary>
        private async Task MostrarFormularioNuevoDpto()
        {
            EsNuevoDepartamento = true;
            EsEditarDepartamento = false;
        }

        private async Task CrearDpto()
        {
            // On failure the response body text is shown as the error, and the form stays open
            // with the entered values.
            var rr_dpto = await repositorio.Post("api/Departamento", NuevoDepartamento);
            if (rr_dpto.Error)
            {
                var mensajeError = await rr_dpto.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Departamento Creado");
                EsNuevoDepartamento = false;
                // Navigates to this page's own route without forcing a full reload, then asks the
                // captured table to refresh.
                navigationManager.NavigateTo("/indice-departamento", false, false);
                await CargarDepartamentos();
                await TablaDpto.RefrescarAlBorrar();
            }
        }

        private async Task ObtenerDptos(Guid id)
        {
            // The flags are set before the request, so the edit branch renders at once. If
            // EditarDepartamento still holds an earlier department, that form shows until the
            // response replaces it. On the first edit it shows "Cargando..." instead.
            EsEditarDepartamento = true;
            EsNuevoDepartamento = false;
            var rr_dpto = await repositorio.Get<Departamento>($"api/Departamento/{id}");
            if (rr_dpto.Error)
            {
                // A 404 sends the user back to the list route with no message, and
                // EsEditarDepartamento stays true; any other error shows the response body.
                if (rr_dpto.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("indice-departamento", false, false);
                }
                else
                {
                    var mensajeError = await rr_dpto.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                EditarDepartamento = rr_dpto.Response;
            }
        }

        private async Task EditarDpto()
        {
            // PUT goes to the collection URL with the whole object in the body, so the
            // department's identity travels inside EditarDepartamento rather than in the path.
            var rr_dpto = await repositorio.Put("api/Departamento", EditarDepartamento);
            if (rr_dpto.Error)
            {
                var mensajeError = await rr_dpto.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Departamento Modificado");
                // The form is hidden, but EditarDepartamento keeps the saved object until the next
                // Editar click replaces it.
                EsEditarDepartamento = false;
                await CargarDepartamentos();
                await TablaDpto.RefrescarAlBorrar();
            }
        }

        private async Task BorrarDpto(Departamento dpto)
        {
            var mensaje = "¿Desea borrar este Departamento: " + dpto.Nombre + "?";
            // The extension call shows a dialog with a title, the message naming the department
            // and a question type, and yields true only when the user confirms.
            var confirmado = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);

            if (confirmado)
            {
                // Deletes by the row's DepartamentoId; declining the dialog skips the request
                // entirely.
                var rr_dpto = await repositorio.Delete($"/api/Departamento/{dpto.DepartamentoId}");
                if (rr_dpto.Error)
                {
                    var mensajeError = await rr_dpto.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
                else
                {
                    // A successful delete only refreshes the table and shows no success message,
                    // unlike create and edit.
                    await CargarDepartamentos();
                    await TablaDpto.RefrescarAlBorrar();
                }
            }
        }
    }
}
