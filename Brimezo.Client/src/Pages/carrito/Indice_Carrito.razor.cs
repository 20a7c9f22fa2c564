/*
 * Serves the /indice-carrito route by rendering a single Carro component with no parameters. The
 * page takes the shared ProveedorEstado from the enclosing cascade and has navigation, message and
 * repository services injected, but its render tree uses none of them.
 */
using Brimezo.Shared.Models.ConfigProducto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Authorization;
using System.Net.Http;
using System.Net.Http.Json;

namespace Brimezo.Client.Pages.carrito
{
    [Route("/indice-carrito")]
    public class Indice_Carrito : ComponentBase
    {
        /// <summary>
        /// Filled from the nearest CascadingValue&lt;ProveedorEstado&gt;, which that provider
        /// renders only after it has loaded.
        /// </summary>
        [CascadingParameter]
        private ProveedorEstado ProveedorEstado { get; set; } = null!;
        [Inject]
        private NavigationManager navigationManager { get; set; } = null!;
        [Inject]
        private Helpers.IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject]
        private Repositorios.IRepositorio repositorio { get; set; } = null!;

        private bool ShowItem;
        private Producto? SelectedProduct;

        private string Quantity = "1";

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Carro>(0);
            __builder.CloseComponent();
        }
    }
}
