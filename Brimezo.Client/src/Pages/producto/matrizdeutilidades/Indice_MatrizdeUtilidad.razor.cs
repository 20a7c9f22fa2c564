/*
 * Renders an admin-only page with two cards. The left card is a grid with one column per price
 * level and one row per specialty. Each cell shows the stored margin percentage, or a 0.0 %
 * placeholder when no entry exists. The right card holds a create or edit form. On start-up the
 * page loads the two concept lists and then the margin entries through IRepositorio. Clicking an
 * empty cell or the add button opens the create form bound to a shared model, while clicking a
 * filled cell opens the edit form bound to that entry. Every handler keeps EsNuevaMatriz and
 * EsEditarMatriz mutually exclusive, and each successful POST or PUT reloads the entries so the
 * grid matches the server.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Alerta;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Brimezo.Shared.Models.ConfigProducto.MatrizdeUtilidades;

namespace Brimezo.Client.Pages.producto.matrizdeutilidades
{
    /// <summary>
    /// The page is reachable only by users in the admin role, at the address given in the Route
    /// attribute.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/indice-matrizdeutilidades")]
    public class Indice_MatrizdeUtilidad : ComponentBase
    {
        /// <summary>
        /// Declared nullable, but CrearMatriz and EditarMatriz dereference it with the
        /// null-forgiving operator to show server errors and success messages.
        /// </summary>
        [Inject] protected IMostrarMensaje? mostrarMensajes { get; set; }
        [Inject] protected NavigationManager navigationManager { get; set; } = null!;
        /// <summary>
        /// Every request on this page goes through this repository. Each call returns a wrapper
        /// whose Error flag decides whether Response is used or GetBody is shown as an error.
        /// </summary>
        [Inject] protected IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// The integer passed to each builder call is a sequence number that Blazor uses to match
        /// frames between renders. Each number belongs to one source position and must stay the
        /// same on every render, which is why the loops below reuse the same numbers on each pass.
        /// Renumbering or reordering them without care makes diffing replace content instead of
        /// updating it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardDoble>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(doble =>
            {
                doble.OpenComponent<CardDobleIzquierda>(2);
                doble.AddAttribute(3, "ChildContent", (RenderFragment)(izquierda =>
                {
                    izquierda.OpenComponent<Card>(4);
                    izquierda.AddComponentParameter(5, "Style", "background-color:#fff;");
                    izquierda.AddComponentParameter(6, "Class", "card h-100");
                    izquierda.AddAttribute(7, "ChildContent", (RenderFragment)(tarjeta =>
                    {
                        tarjeta.OpenComponent<CardCabecera>(8);
                        tarjeta.AddComponentParameter(9, "Class", "card-header");
                        tarjeta.AddAttribute(10, "ChildContent", (RenderFragment)(cabecera =>
                        {
                            cabecera.OpenComponent<Texto>(11);
                            cabecera.AddComponentParameter(12, "Typo", Typo.h5);
                            cabecera.AddAttribute(13, "ChildContent", (RenderFragment)(titulo =>
                            {
                                titulo.AddContent(14, "Matriz de Utilidad");
                            }));
                            cabecera.CloseComponent();
                        }));
                        tarjeta.CloseComponent();
                        tarjeta.AddMarkupContent(15, "\n            ");
                        tarjeta.OpenComponent<CardContenido>(16);
                        tarjeta.AddComponentParameter(17, "Class", "card-body border-top");
                        tarjeta.AddAttribute(18, "ChildContent", (RenderFragment)(contenido =>
                        {
                            // The first render happens before OnInitializedAsync finishes, so the
                            // body stays empty until Cargar sets the price list. It also stays
                            // empty for good if that request failed.
                            if (ListadoPrecios == null)
                            {
                                return;
                            }
                            contenido.OpenElement(19, "div");
                            contenido.AddAttribute(20, "class", "table-responsive");
                            contenido.OpenElement(21, "table");
                            contenido.AddAttribute(22, "class", "table table-hover table-striped text-center");
                            contenido.OpenElement(23, "thead");
                            contenido.AddAttribute(24, "class", "thead-dark");
                            contenido.OpenElement(25, "tr");
                            // The top-left header cell sits above the column of specialty names.
                            contenido.AddMarkupContent(26, "<th scope=\"col\">#</th>");
                            // Column headers follow the order the API returned. The row loop below
                            // walks the same list in the same order, so each cell lines up under
                            // its price level.
                            foreach (var precio in ListadoPrecios)
                            {
                                contenido.OpenElement(27, "th");
                                contenido.AddAttribute(28, "scope", "col");
                                contenido.AddContent(29, precio.Valor);
                                contenido.CloseElement();
                            }
                            contenido.CloseElement();
                            contenido.CloseElement();
                            contenido.AddMarkupContent(30, "\n                            ");
                            contenido.OpenElement(31, "tbody");
                            // If the specialty request failed, the table shows only the header
                            // row.
                            if (ListadoEspecialidad != null)
                            {
                                foreach (var especialidad in ListadoEspecialidad)
                                {
                                    contenido.OpenElement(32, "tr");
                                    contenido.OpenElement(33, "th");
                                    contenido.AddAttribute(34, "scope", "row");
                                    contenido.AddContent(35, especialidad.Valor);
                                    contenido.CloseElement();
                                    foreach (var precio in ListadoPrecios)
                                    {
                                        // Does a linear search on both concept IDs for every cell,
                                        // and the first match wins if duplicates exist. The cost
                                        // grows as rows times columns times entries: for example,
                                        // 3 levels, 4 specialties and 12 entries give 12 cells ×
                                        // 12 comparisons = 144 comparisons per render.
                                        var elemento = ElementodeMatriz?
                                            .Where(x => x.TipoPrecioId == precio.ConceptoId && x.TipoEspecialidadId == especialidad.ConceptoId)
                                            .FirstOrDefault();
                                        // No entry exists for this pair, so the cell shows a fixed
                                        // 0.0 % in the info colour, and clicking it opens the
                                        // create form for this exact row and column.
                                        if (elemento == null)
                                        {
                                            contenido.OpenElement(36, "th");
                                            contenido.OpenElement(37, "a");
                                            contenido.AddAttribute(38, "class", "text-info");
                                            // C# foreach variables are scoped to each iteration,
                                            // so each cell's lambda captures its own precio and
                                            // especialidad rather than the last ones in the loop.
                                            contenido.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MostrarFormularioAgregarUtilidad(precio, especialidad)));
                                            contenido.AddContent(40, "0.0 %");
                                            contenido.CloseElement();
                                            contenido.CloseElement();
                                        }
                                        else
                                        {
                                            contenido.OpenElement(41, "th");
                                            contenido.OpenElement(42, "a");
                                            contenido.AddAttribute(43, "class", "text-success");
                                            // Passes the list's own object, not a copy, so any
                                            // change made through EditarMatrizdeUtilidades also
                                            // changes what this cell shows until the next reload.
                                            contenido.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ObtenerUnaMatriz(elemento)));
                                            // The stored Utilidad value is written as-is, followed
                                            // by a percent sign.
                                            contenido.AddContent(45, elemento.Utilidad);
                                            contenido.AddMarkupContent(46, " %\n                                                        ");
                                            contenido.CloseElement();
                                            contenido.CloseElement();
                                        }
                                    }
                                    contenido.CloseElement();
                                }
                            }
                            contenido.CloseElement();
                            contenido.CloseElement();
                            contenido.CloseElement();
                        }));
                        tarjeta.CloseComponent();
                        tarjeta.AddMarkupContent(47, "\n            ");
                        tarjeta.OpenComponent<CardAcciones>(48);
                        tarjeta.AddComponentParameter(49, "Class", "card-footer border-top d-flex justify-content-center");
                        // The footer renders with no content.
                        tarjeta.CloseComponent();
                    }));
                    izquierda.CloseComponent();
                }));
                doble.CloseComponent();
                doble.AddMarkupContent(50, "\n    ");
                doble.OpenComponent<CardDobleDerecha>(51);
                doble.AddAttribute(52, "ChildContent", (RenderFragment)(derecha =>
                {
                    derecha.OpenComponent<Card>(53);
                    derecha.AddComponentParameter(54, "Style", "background-color:#fff;");
                    derecha.AddComponentParameter(55, "Class", "card h-100");
                    derecha.AddAttribute(56, "ChildContent", (RenderFragment)(tarjeta =>
                    {
                        tarjeta.OpenComponent<CardCabecera>(57);
                        tarjeta.AddComponentParameter(58, "Class", "card-header");
                        tarjeta.AddAttribute(59, "ChildContent", (RenderFragment)(cabecera =>
                        {
                            cabecera.OpenComponent<Boton>(60);
                            cabecera.AddComponentParameter(61, "Class", "btn btn-falcon-default btn-sm");
                            // Opens the create form without setting a price level or specialty.
                            // The shared model keeps whatever it already holds from an earlier
                            // cell click or creation.
                            cabecera.AddComponentParameter(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MostrarFormularioNuevaMatriz()));
                            cabecera.AddAttribute(63, "ChildContent", (RenderFragment)(boton =>
                            {
                                boton.OpenComponent<Icono>(64);
                                boton.AddComponentParameter(65, "Class", "fas fa-plus");
                                boton.AddComponentParameter(66, "data-fa-transform", "shrink-3 down-2");
                                boton.CloseComponent();
                                boton.OpenComponent<Texto>(67);
                                boton.AddComponentParameter(68, "Typo", Typo.normal);
                                boton.AddComponentParameter(69, "Class", "d-none d-sm-inline-block ml-1");
                                boton.AddAttribute(70, "ChildContent", (RenderFragment)(texto =>
                                {
                                    texto.AddMarkupContent(71, "Añadir");
                                }));
                                boton.CloseComponent();
                            }));
                            cabecera.CloseComponent();
                        }));
                        tarjeta.CloseComponent();
                        tarjeta.AddMarkupContent(72, "\n            ");
                        tarjeta.OpenComponent<CardContenido>(73);
                        tarjeta.AddComponentParameter(74, "Class", "bg-light card-body");
                        tarjeta.AddAttribute(75, "ChildContent", (RenderFragment)(contenido =>
                        {
                            // Because the handlers never set both flags, at most one form renders.
                            // Both flags start false, so this card body is empty until the user
                            // clicks something.
                            if (EsNuevaMatriz)
                            {
                                contenido.OpenComponent<FormularioMatriz>(76);
                                // The create form receives the single shared model instance, and a
                                // valid submit runs CrearMatriz.
                                contenido.AddComponentParameter(77, "OnValidSubmit", EventCallback.Factory.Create(this, new Func<Task>(CrearMatriz)));
                                contenido.AddComponentParameter(78, "MatrizdeUtilidades", MatrizdeUtilidades);
                                contenido.AddComponentParameter(79, "Titulo", "Crear Matriz");
                                contenido.CloseComponent();
                            }
                            if (EsEditarMatriz)
                            {
                                contenido.OpenComponent<FormularioMatriz>(80);
                                // The edit form is bound to the entry chosen in the grid, and a
                                // valid submit runs EditarMatriz, which sends that same object.
                                contenido.AddComponentParameter(81, "OnValidSubmit", EventCallback.Factory.Create(this, new Func<Task>(EditarMatriz)));
                                contenido.AddComponentParameter(82, "MatrizdeUtilidades", EditarMatrizdeUtilidades);
                                contenido.AddComponentParameter(83, "Titulo", "Editar Matriz");
                                contenido.CloseComponent();
                            }
                        }));
                        tarjeta.CloseComponent();
                    }));
                    derecha.CloseComponent();
                }));
                doble.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The concept lists load before the entries. Blazor renders once when the first await
        /// yields and again when this method completes, so the grid's null check covers the gap.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Cargar();
            await CargarDatosdeMatriz();
        }

        /// <summary>
        /// Created once with the component and never replaced, so every creation and every
        /// empty-cell click reuses this instance. After a successful create, its values stay in
        /// place for the next submission.
        /// </summary>
        private MatrizdeUtilidades MatrizdeUtilidades = new MatrizdeUtilidades();
        /// <summary>
        /// Stays null until a filled cell is clicked. It is only rendered while EsEditarMatriz is
        /// true, and ObtenerUnaMatriz sets both together.
        /// </summary>
        private  MatrizdeUtilidades EditarMatrizdeUtilidades;
        /// <summary>
        /// Supplies the grid's columns. Each Concept's ConceptoId is matched against TipoPrecioId
        /// in the entries.
        /// </summary>
        public List<Concepto> ListadoPrecios { get; set; }
        /// <summary>
        /// Supplies the grid's rows. Each ConceptoId is matched against TipoEspecialidadId in the
        /// entries.
        /// </summary>
        public List<Concepto> ListadoEspecialidad { get; set; }
        private bool EsNuevaMatriz = false;
        private bool EsEditarMatriz = false;
        /// <summary>
        /// Runs two sequential GETs on the same endpoint, one for each TipoDeConcepto value. Each
        /// result is applied on its own, so one failure does not block the other. A failed list
        /// keeps its previous value, which is null on first load, and no message is shown.
        /// </summary>
        private async Task Cargar()
        {
            var Precios = await repositorio.Get<List<Concepto>>($"api/Concepto/ListaMatriz/{TipoDeConcepto.ListadoPrecios}");
            if (!Precios.Error)
            {
                ListadoPrecios = Precios.Response;
            }
            var Especialidades = await repositorio.Get<List<Concepto>>($"api/Concepto/ListaMatriz/{TipoDeConcepto.ListadoEspecialidad}");
            if (!Especialidades.Error)
            {
                ListadoEspecialidad = Especialidades.Response;
            }
        }
        /// <summary>
        /// Holds the margin entries. Each one links a TipoPrecioId and a TipoEspecialidadId to a
        /// Utilidad percentage that the grid looks up per cell.
        /// </summary>
        public List<MatrizdeUtilidades> ElementodeMatriz { get; set; }
        /// <summary>
        /// Replaces the whole entry list on success. On error it keeps the previous list, so a
        /// failed reload after a save leaves the grid as it was before the save.
        /// </summary>
        private async Task CargarDatosdeMatriz(int pagina = 1)
        {
            var responseHttp = await repositorio.Get<List<MatrizdeUtilidades>>("api/MatrizUtilidad");
            if (!responseHttp.Error)
            {
                ElementodeMatriz = responseHttp.Response!;
            }
        }
        /// <summary>
        /// Switches to create mode and leaves the shared model's contents unchanged.
        /// </summary>
        private async Task MostrarFormularioNuevaMatriz()
        {
            EsNuevaMatriz = true;
            EsEditarMatriz = false;
        }
        /// <summary>
        /// Posts the shared model. On error it shows the server's response body and returns without
        /// reloading, leaving the form open with its values. On success it shows a message and
        /// reloads the entries; the create form stays open because the flags are unchanged.
        /// </summary>
        private async Task CrearMatriz()
        {
            var httpResponse = await repositorio.Post<MatrizdeUtilidades>("api/MatrizUtilidad", MatrizdeUtilidades);
            if (httpResponse.Error)
            {
                await mostrarMensajes!.MostrarMensajeError(await httpResponse.GetBody());
                return;
            }

            await mostrarMensajes!.MostrarMensajeExitoso("Matriz Creada");
            await CargarDatosdeMatriz();
        }

        /// <summary>
        /// Puts the page in edit mode for an existing entry by holding a reference to it and hiding
        /// the create form.
        /// </summary>
        private async Task ObtenerUnaMatriz(MatrizdeUtilidades elemento)
        {       
            EsEditarMatriz = true;
            EditarMatrizdeUtilidades = elemento;
            EsNuevaMatriz = false;
        }

        /// <summary>
        /// Sends the selected entry with PUT to the same endpoint and follows the same pattern as
        /// CrearMatriz: on error it shows the body and stops; on success it shows a message and
        /// reloads.
        /// </summary>
        private async Task EditarMatriz()
        {
            var httpResponse = await repositorio.Put<MatrizdeUtilidades>("api/MatrizUtilidad", EditarMatrizdeUtilidades);
            if (httpResponse.Error)
            {
                await mostrarMensajes!.MostrarMensajeError(await httpResponse.GetBody());
                return;
            }

            await mostrarMensajes!.MostrarMensajeExitoso("Matriz Modificada");
            await CargarDatosdeMatriz();
            
        }


        /// <summary>
        /// Sets only the TipoPrecio and TipoEspecialidad concept objects on the shared model. It
        /// does not set the TipoPrecioId and TipoEspecialidadId fields that the grid matches on,
        /// and it leaves the Utilidad value from any earlier use.
        /// </summary>
        private async Task MostrarFormularioAgregarUtilidad(Concepto Precio, Concepto especialidad)
        {
            MatrizdeUtilidades.TipoPrecio = Precio;
            MatrizdeUtilidades.TipoEspecialidad = especialidad;
            EsNuevaMatriz = true; 
            EsEditarMatriz= false;
        }

        
    }
}
