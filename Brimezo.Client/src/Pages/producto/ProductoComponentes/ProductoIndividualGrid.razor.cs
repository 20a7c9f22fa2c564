/*
 * Renders one catalogue product as a grid tile and adds it to the shared cart. On initialization
 * it builds the detail link, starts loading store settings from "api/Consola" and picks the badge
 * class from the product status. The add button builds a cart entry whose tax display flag comes
 * from those settings. It then raises the quantity of the matching entry in the cascaded cart, or
 * appends the new entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Client.Pages.producto.ProductoComponentes
{
    public partial class ProductoIndividualGrid
    {
        string urlProducto = string.Empty;
        int cantidad = 1;
        [Inject]
        private IAjustesdelSistema ajuste { get; set; }
        [Inject]
        private IRepositorio repositorio { get; set; }

        [Parameter]
        public Producto producto { get; set; }
        [Parameter]
        public bool MostrarBotones { get; set; }


        [Parameter]
        public EventCallback<Producto> EliminarProducto { get; set; }

        [CascadingParameter]
        private ProveedorEstado ProveedorEstado { get; set; }

        protected override void OnInitialized()
        {
            urlProducto = $"detalles-producto/{producto?.ProductoId}";
            ObtenerAjuste();

            // Only Activo and Nuevo get a class; any other status leaves ColorStatus empty, so the
            // badge has no colour class.
            switch (producto.StatusdelProducto)
            {
                case StatusdelProducto.EnVenta:
                    ColorStatus = "badge-success";
                    break;
                case StatusdelProducto.Nuevo:
                    ColorStatus = "badge-info";
                    break;
            }
         
        }
        public List<ConfiguracionAjustes> Ajustes { get; set; }
        public async Task ObtenerAjuste()
        {
            var respuesta = await repositorio.Get<List<ConfiguracionAjustes>>("api/Consola");
            Ajustes = respuesta.Response;
        }

        private async Task AñadirAlCarrito()
        {
            // Falls back to the pre-tax price when the sale price is zero or less: a sale price of
            // 0 with a pre-tax price of 50 stores 50 as the taxed price.
            decimal precioConImpuestos = producto.Precio_de_Venta;
            if(precioConImpuestos <= 0 && producto.Precio_de_Venta_SinImpuesto > 0)
            {
                precioConImpuestos = producto.Precio_de_Venta_SinImpuesto;
            }

            var articulo = new ArticuloCarrito()
            {
                Cantidad = Convert.ToInt32(cantidad),
                Producto = producto,
                PrecioSinImpuestos = producto.Precio_de_Venta_SinImpuesto,
                PrecioConImpuestos = precioConImpuestos,
                VerPrecioConImpuestos = ajuste.ObtenerAjustesGlobalesBoolPrecioConImpuestos(Ajustes)
                
            };

            // Entries match by ProductoId. With 2 already in the cart and 3 typed, the entry
            // becomes 5, and the new entry with its prices is dropped.
            if (ProveedorEstado.Carrito.Articulos.Any(x => x.Producto.ProductoId == producto.ProductoId))
            { ProveedorEstado.Carrito.Articulos.Where(x => x.Producto.ProductoId == producto.ProductoId).First().Cantidad += cantidad; }
            else
            {
                ProveedorEstado.Carrito.Articulos.Add(articulo);
            }

        }
        string ColorStatus = "";
    }
}
