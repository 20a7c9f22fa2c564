/*
 * The products of one search page as grid tiles (ProductoIndividualGrid, which also adds to the
 * cart). A tile's delete button goes through ListadoProductos.EliminarProducto.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Client.Pages.producto.ProductoComponentes
{
    /// <summary>
    /// This class inherits the injected services, the Productos parameter and EliminarProducto, and
    /// changes only how each product is drawn.
    /// </summary>
    public class ListadoProductosGrid : ListadoProductos
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Productos == null)
            {
                builder.OpenComponent<BarraProgresivaCircular>(0);
                builder.AddComponentParameter(1, "IsLoading", true);
                builder.CloseComponent();
                return;
            }
            foreach (var producto in Productos)
            {
                builder.OpenComponent<ProductoIndividualGrid>(2);
                // It is keyed by ProductoId like the list rows, so removing one product drops only
                // its tile.
                builder.SetKey(producto.ProductoId);
                builder.AddComponentParameter(3, "producto", producto);
                // The tile hands its product back through this callback. Because the callback
                // targets this grid, the grid re-renders after the delete finishes and the removed
                // tile disappears.
                builder.AddComponentParameter(4, "EliminarProducto", EventCallback.Factory.Create<Producto>(this, EliminarProducto));
                builder.CloseComponent();
            }
        }
    }
}
