/*
 * Code-behind for the category admin page. It loads the top-level categories into the dropdown
 * when the page starts. Picking one calls CargarSubCategorias, which stores the selection and
 * fetches one page of its subcategories, with the page count read from a response header. Pairs of
 * boolean flags choose which form the right-hand panels show. Creates and edits send the bound
 * Categoria object to the API and then reload the matching list, while a confirmed delete removes
 * the item from both local lists without fetching again.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Microsoft.JSInterop;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.categoria
{

   [Authorize(Roles = "admin")]
    [Route("/indice-categorias")]
    public partial class Indice_Categorias:ComponentBase
    {

        /// <summary>
        /// Bound to the create form. It is set only by the form, and after a successful create the
        /// list is reloaded from the server.
        /// </summary>
        private Categoria NuevaCategoria = new();
        /// <summary>
        /// Each panel's "new" and "edit" flags are always set as a pair, one true and one false, so
        /// a panel never shows both forms.
        /// </summary>
        private bool EsNuevaCategoria;

        private Categoria NuevaSubCategoria = new();
        private bool EsNuevaSubCategoria;

        private bool EsEditarSubCategoria;
        /// <summary>
        /// Stays null until ObtenerSubcategoria succeeds. While it is null and the edit flag is on,
        /// the markup shows "Cargando...".
        /// </summary>
        private Categoria EditarSubCategoria;

        private bool EsEditarCategoria;
        private Categoria EditarCategoria;
        /// <summary>
        /// Passed to the Paginacion component. It is updated both by the paginator callback and by
        /// every subcategory load.
        /// </summary>
        private int paginaActual = 1;
        /// <summary>
        /// Zero until the first subcategory load reads the totalPaginas header.
        /// </summary>
        private int paginasTotales = 0;

        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }   
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// When null, the markup hides the edit and delete buttons and the whole subcategory
        /// section.
        /// </summary>
        public Categoria CategoriaSeleccionada { get; set; }
        private List<Categoria> Listacategorias { get; set; } = new();

        /// <summary>
        /// Null until a category is selected and its first page has loaded.
        /// </summary>
        public List<Categoria> ListaSubCategorias { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await Cargar();
        }

        private async Task Cargar()
        {
            var respondedatos = await repositorio.Get<List<Categoria>>("api/Categoria");
            // The Response is assigned as returned. The error flag is not checked here.
            Listacategorias = respondedatos.Response;
        }

        /// <summary>
        /// Callback for the paginator. For example, clicking page 3 sets paginaActual to 3 and
        /// requests ?pagina=3 for the selected category.
        /// </summary>
        private async Task paginaSeleccionada(int pagina)
        {
            paginaActual = pagina;
            await CargarSubCategorias(CategoriaSeleccionada, pagina);
        }

        private async Task MostrarFormularioNuevaCategoria()
        {
            EsNuevaCategoria = true;
            EsEditarCategoria = false;
        }

        //Creamos la nueva Categoria Padre
        private async Task CrearCategoria()
        {
            //Obtenemos la respuesta que recibimos Success o Error
            var response = await repositorio.Post<Categoria>("api/Categoria", NuevaCategoria);

            if (response.Error)
            {
                //Leemos la respuesta
                var mensaje = await response.GetBody();
                //Mostramos el mensaje de error
                await mostrarMensajes.MostrarMensajeError(mensaje);
            }
            else
            {
                //Mostramos el mensaje de éxito
                await mostrarMensajes.MostrarMensajeExitoso("Categoría Creada");
                //Volvemos a mostrar la lista
                EsNuevaCategoria = false;
                //Refrescamos la página
                this.navigationManager.NavigateTo("/indice-categorias", forceLoad: false, replace: false);
                // Fetching again makes the new category appear in the dropdown.
                await Cargar();

            }
        }


        /// <summary>
        /// The edit flag is raised before the request is awaited, so the panel appears at once and
        /// shows "Cargando..." while EditarCategoria is still null.
        /// </summary>
        private async Task ObtenerCategorias(Guid id)
        {
            //Desactivamos los parametros
            EsEditarCategoria = true;
            EsNuevaCategoria = false;

            var respondedatos = await repositorio.Get<Categoria>($"api/Categoria/{id}");

            if (respondedatos.Error)
            {
                // A missing category sends the admin back to this page's route instead of showing
                // a message.
                if (respondedatos.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("indice-categorias", forceLoad: false, replace: false);
                }
                else
                {
                    var mensaje = await respondedatos.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensaje);
                }
            }
            else
            {
                // This same object is edited by the form and later sent by EditarCategorias.
                EditarCategoria = respondedatos.Response;
            }
        }

        private async Task EditarCategorias()
        {
            //Mandamos al editor la categoria con sus parametros modificados
            var responderesult = await repositorio.Put<Categoria>("api/Categoria", EditarCategoria);

            if (responderesult.Error)
            {
                //Leemos la respuesta
                var mensaje = await responderesult.GetBody();
                //Mostramos el mensaje de error
                await mostrarMensajes.MostrarMensajeError(mensaje);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Categoría Modificada");
                //Volvemos a mostrar la lista
                EsEditarCategoria = false;
                await Cargar();
            }
        }

        /// <summary>
        /// Default page is 1. The selection is stored before the null check, so clearing the
        /// dropdown also hides the subcategory section.
        /// </summary>
        private async Task CargarSubCategorias(Categoria item, int pagina = 1)
        {
           this.CategoriaSeleccionada = item;
            if (item == null)
            {
                return;
            }

            paginaActual = pagina;
            var responsedatos = await repositorio.Get<List<Categoria>>($"api/Categoria/Subcategoria/{item.CategoriaId}?pagina={pagina}");

            if (responsedatos.Error)
            {
                var mensaje = await responsedatos.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
                return;
            }

            // The response must carry a totalPaginas header with an integer value. For example, a
            // header of "4" makes the paginator show four pages.
            paginasTotales = int.Parse(responsedatos.HttpResponseMessage.Headers.GetValues("totalPaginas").FirstOrDefault());
            ListaSubCategorias = responsedatos.Response;
        }

        private async Task MostrarFormularioNuevaSubCategoria()
        {
            EsNuevaSubCategoria = true;
            EsEditarSubCategoria = false;
            // The reused object is linked to the selected parent and placed one level deeper. A
            // parent with Nivel 1 gives a subcategory with Nivel 2. The name is cleared so an
            // earlier entry does not reappear.
            NuevaSubCategoria.SubId = CategoriaSeleccionada.CategoriaId;
            NuevaSubCategoria.Nivel = CategoriaSeleccionada.Nivel+1;
            NuevaSubCategoria.Nombre = "";
        }

        private async Task CrearSubCategoria()
        {
            // This is the same endpoint as top-level creation. Only the SubId and Nivel set in
            // MostrarFormularioNuevaSubCategoria make the item a child.
            var response = await repositorio.Post<Categoria>("api/Categoria", NuevaSubCategoria);

            if (response.Error)
            {
                //Leemos la respuesta
                var mensaje = await response.GetBody();
                //Mostramos el mensaje de error
                await mostrarMensajes.MostrarMensajeError(mensaje);
            }
            else
            {
                //Mostramos el mensaje de éxito
                await mostrarMensajes.MostrarMensajeExitoso("Subcategoría Creada");
                //Volvemos a mostrar la lista
                EsNuevaSubCategoria = false;
                //Refrescamos la página
                await CargarSubCategorias(CategoriaSeleccionada, 1);
                
            }
        }

        /// <summary>
        /// A subcategory is fetched by both its id and its level, which the table row passes from
        /// the listed item.
        /// </summary>
        private async Task ObtenerSubcategoria(Guid Id,int Nivel)
        {
            //Desactivamos los parametros
            EsEditarSubCategoria = true;
            EsNuevaSubCategoria = false;

            var respondedatos = await repositorio.Get<Categoria>($"api/Categoria/Sub/{Id}/{Nivel}");

            if (respondedatos.Error)
            {
                if (respondedatos.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("indice-categorias", forceLoad: false, replace: false);
                }
                else
                {
                    var mensaje = await respondedatos.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensaje);
                }
            }
            else
            {
                EditarSubCategoria = respondedatos.Response;
            }
        }

        private async Task EditarSubcategoria()
        {
            //Mandamos al editor la categoria con sus parametros modificados
            var responserpta = await repositorio.Put<Categoria>("api/Categoria", EditarSubCategoria);

            if (responserpta.Error)
            {
                //Leemos la respuesta
                var mensaje = await responserpta.GetBody();
                //Mostramos el mensaje de error
                await mostrarMensajes.MostrarMensajeError(mensaje);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Subcategoría Modificada");
                //Volvemos a mostrar la lista
                EsEditarSubCategoria = false;
                // After an edit the list goes back to page 1, not the page being viewed.
                await CargarSubCategorias(CategoriaSeleccionada, 1);
            }
        }

        /// <summary>
        /// Serves both the selected top-level category and each subcategory row. Both are deleted
        /// through the same endpoint by CategoriaId.
        /// </summary>
        private async Task BorrarSubCategoria(Categoria categoria)
        {
            var mensaje = $"¿Desea borrar esta categoría: {categoria.Nombre}?";

            // Nothing is sent unless the admin confirms the question dialog.
            if (await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question))
            {
                var response = await repositorio.Delete($"/api/Categoria/{categoria.CategoriaId}");

                if (response.Error)
                {
                    var mensajeError = await response.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
                else
                {
                    // The item is removed from both lists because it sits in only one of them.
                    // List.Remove on the other list just returns false.
                    Listacategorias.Remove(categoria);
                    ListaSubCategorias.Remove(categoria);
                    // Asks for a render so the removed entry disappears from the dropdown or the
                    // table.
                    StateHasChanged();
                }
            }
        }


    }
}
