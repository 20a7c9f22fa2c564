/*
 * Dropdown component that lists the subcategories of CategoriaId and links the chosen one to
 * Producto. Each time parameters are set, it reloads the list from the subcategory endpoint. The
 * markup renders one item per entry and passes the selection to OnSelected. OnSelected rejects a
 * subcategory the product already has; otherwise it posts a CategoriaProducto pairing and, on
 * success, invokes the parent's RefrescarPagina callback so the page can reload.
 */
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Client.Pages.categoria
{
    public partial class DropDownCategoria
    {
        [Parameter] public Guid CategoriaId { get; set; }
        [Parameter] public Categoria Categoria { get; set; } = default!;
        [Parameter] public Producto Producto { get; set; } = default!;
        [Parameter] public EventCallback RefrescarPagina { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; } = default!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = default!;
        [Inject] private IRepositorio repositorio { get; set; } = default!;
        private List<Categoria> ListaSubCategorias = new List<Categoria>();
        private Categoria SubCategoriaYaSeleccionada = new Categoria();
        private bool show;
        private string TipString = "Cargando....";
        private RenderFragment Tip = default!;

        protected override void OnInitialized()
        {
            // Set only once, at initialization, so the caption does not follow later changes to
            // the Categoria parameter; Categoria must already be non-null here.
            TipString = Categoria.Nombre;
        }

        protected override async Task OnParametersSetAsync()
        {
            await ObtenerSubCategorias();
        }
        private async Task ObtenerSubCategorias()
        {
            var responseHttp = await repositorio.Get<List<Categoria>>($"api/Categoria/Subcategoria/{CategoriaId}");
            // Replaces the whole list on every parameter change, so the items follow the current
            // CategoriaId.
            ListaSubCategorias = responseHttp.Response!;
        }
       private async Task OnSelected(Categoria categoriaSelection)
        {

            var body = new CategoriaProducto
            {
                Categoria = categoriaSelection,
                Producto = Producto
            };
            // Checks the product's existing links by CategoriaId. For example, if Producto already
            // links subcategory X, choosing X again shows the error and returns before any request
            // is sent.
            var YaEsta = Producto.CategoriaProducto.Where(x => x.CategoriaId == categoriaSelection.CategoriaId).Count();
            if (YaEsta > 0)
            {
                await mostrarMensajes.MostrarMensajeError($"Ya habías agregado '{categoriaSelection.Nombre}' al producto", null);
                return;
            }

            var httpResponse = await repositorio.Post<CategoriaProducto>("api/Categoria/TipodeProducto", body);

            if (httpResponse.Error)
            {
                // On failure, the response body is shown as the error text.
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError!, null);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Subcategoría Asignada");
                await Refrescar();
              
             }
        }
        private async Task Refrescar()
        {
            await RefrescarPagina.InvokeAsync(null);
           
        }



    }
}
