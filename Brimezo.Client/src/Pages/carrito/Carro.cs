/*
 * Code-behind for the cart page: it takes the shared cart state from an ancestor as a cascading
 * parameter and removes a line from it when the markup's delete link fires, while the markup reads
 * the same list for rows and totals.
 */
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Client.Pages.carrito
{
    public partial class Carro
    {
        /// <summary>
        /// Null if no ancestor cascades a ProveedorEstado; RemoveItem's null-forgiving access would
        /// then throw.
        /// </summary>
        [CascadingParameter] private ProveedorEstado? ProveedorEstado { get; set; }
        private async Task RemoveItem(ArticuloCarrito Item)
        {
            // Changes the cascaded cart list in place, so anything else reading it sees the
            // removal too.
            ProveedorEstado!.Carrito.Articulos.Remove(Item);
        }
        [Inject] private NavigationManager? navigationManager { get; set; }
        [Inject] private IMostrarMensaje? mostrarMensajes { get; set; }
        [Inject] private IRepositorio? repositorio { get; set; }
    }
}
