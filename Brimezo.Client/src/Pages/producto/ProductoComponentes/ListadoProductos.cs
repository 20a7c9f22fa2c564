/*
 * The products of one search page as a list: one row each with the image, the name linked to its
 * details, the SKU, the sale price, the status badge, and edit and delete actions. Delete asks
 * for confirmation, removes the product on the server (api/Producto/{id}) and drops it from the
 * list. While Productos is still null (the first load) the loading spinner shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Client.Pages.producto.ProductoComponentes
{
    public class ListadoProductos : ComponentBase
    {
        [Inject] protected IRepositorio repositorio { get; set; }
        [Inject] protected IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] protected IJSRuntime JS { get; set; }

        /// <summary>
        /// Null means the first load is still running and only the spinner renders, while an empty
        /// list renders no rows at all. A deletion removes the item from this same list object, so
        /// the parent that passed it in sees the removal too.
        /// </summary>
        [Parameter] public List<Producto> Productos { get; set; }

        /// <summary>
        /// The steps run in order: confirm, then delete on the server, then remove locally. The
        /// local list changes only after the server reports success, so a failed delete leaves the
        /// row in place and shows the server's message instead. The callbacks that call this are
        /// created against this component, so Blazor re-renders it once the task completes.
        /// </summary>
        protected async Task EliminarProducto(Producto producto)
        {
            // If the user declines the confirmation, nothing is sent to the server.
            if (!await JS.Confirm("Confirmar", $"¿Desea borrar el producto {producto.Nombre}?", IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question))
                return;
            var respuesta = await repositorio.Delete($"api/Producto/{producto.ProductoId}");
            if (respuesta.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                return;
            }
            // This removes the very object that was clicked. The re-render after the event then
            // drops its keyed row.
            Productos.Remove(producto);
        }

        /// <summary>
        /// Guid.Empty means the product has no stored image, so the placeholder is used. Any other
        /// id gives "/api/Imagenes/original/{id}/".
        /// </summary>
        protected static string ImagenSrc(Producto producto) => producto.Img_Producto == Guid.Empty
            ? "/Img/img_notfound.png"
            : $"/api/Imagenes/original/{producto.Img_Producto}/";

        /// <summary>
        /// Only EnVenta and Nuevo get a colour. Every other status yields an empty string, so its
        /// badge carries just "badge rounded-capsule".
        /// </summary>
        protected static string ColorStatus(Producto producto) => producto.StatusdelProducto switch
        {
            StatusdelProducto.EnVenta => "badge-success",
            StatusdelProducto.Nuevo => "badge-info",
            _ => ""
        };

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
                builder.OpenElement(2, "div");
                // Keying by ProductoId lets the diff drop exactly the deleted row instead of
                // shifting the contents of the rows after it. For this to work, ids must be unique
                // within the list.
                builder.SetKey(producto.ProductoId);
                builder.AddAttribute(3, "class", "col-12 p-3 border-bottom d-flex align-items-center");
                builder.OpenElement(4, "a");
                builder.AddAttribute(5, "href", $"detalles-producto/{producto.ProductoId}");
                builder.OpenElement(6, "img");
                builder.AddAttribute(7, "class", "img-fluid rounded mr-3");
                builder.AddAttribute(8, "style", "width: 5rem;");
                builder.AddAttribute(9, "src", ImagenSrc(producto));
                builder.AddAttribute(10, "alt", "");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "flex-1");
                builder.OpenElement(13, "h5");
                builder.AddAttribute(14, "class", "fs-0 mb-1");
                builder.OpenElement(15, "a");
                builder.AddAttribute(16, "class", "text-dark");
                builder.AddAttribute(17, "href", $"detalles-producto/{producto.ProductoId}");
                builder.AddContent(18, producto.NombreCortado);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(19, "p");
                builder.AddAttribute(20, "class", "fs--1 mb-0 text-500");
                builder.AddContent(21, producto.CodigoSKU);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "text-right mr-3");
                builder.OpenElement(24, "h5");
                builder.AddAttribute(25, "class", "fs-0 text-warning mb-1");
                // The price is formatted with the en-US culture whatever the browser's culture is,
                // so 1234.5 shows as "$1,234.50".
                builder.AddContent(26, producto.Precio_de_Venta.ToString("C", new CultureInfo("en-US").NumberFormat));
                builder.CloseElement();
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "badge rounded-capsule " + ColorStatus(producto));
                // The badge shows the raw enum member name. It does not read a Display attribute
                // the way the project list does.
                builder.AddContent(29, producto.StatusdelProducto.ToString());
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(30, "a");
                builder.AddAttribute(31, "class", "btn btn-sm btn-info mr-2");
                builder.AddAttribute(32, "href", $"editar-producto/{producto.ProductoId}");
                builder.AddMarkupContent(33, "<span class=\"far fa-edit\"></span>");
                builder.CloseElement();
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "btn btn-sm btn-danger");
                // In C# each foreach iteration gets its own producto variable, so each button's
                // lambda deletes the product of its own row.
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EliminarProducto(producto)));
                builder.AddMarkupContent(38, "<span class=\"fas fa-trash\"></span>");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }
}
