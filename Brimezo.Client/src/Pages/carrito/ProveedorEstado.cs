/*
 * Holds the client-side shopping cart, contract-installment cart, current quote order and contract
 * order, and shares itself with all child content through a cascading value. OnParametersSetAsync
 * creates either cart when it is missing and gives only that new cart a new Guid. The save methods
 * post the shared objects to the API and report an error or success through IMostrarMensaje. On
 * success they fetch the stored record by the Guid in the response and open its detail page. Quote
 * methods work on Orden and contract methods on OrdenParaContrato, so callers must fill those first.
 */
using Brimezo.Shared.Models.ConfigProducto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using System;
using System.Collections.Generic;

namespace Brimezo.Client.Pages.carrito
{
    public class ProveedorEstado : ComponentBase
    {
        [Inject]
        private NavigationManager navigationManager { get; set; } = null!;
        [Inject]
        private Helpers.IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject]
        private Repositorios.IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// False until OnParametersSetAsync runs. While false the component renders only a loading
        /// text and no children, so nothing downstream receives a provider whose carts are still
        /// null.
        /// </summary>
        private bool hasLoaded;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (hasLoaded)
            {
                // Passes this same instance as the cascaded value, so every descendant with a
                // [CascadingParameter] of this type works on one shared set of carts and orders.
                __builder.OpenComponent<CascadingValue<ProveedorEstado>>(0);
                __builder.AddAttribute(1, "Value", this);
                __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) =>
                {
                    __builder2.AddContent(3, ChildContent);
                }
                ));
                __builder.CloseComponent();
            }
            else
            {
                __builder.AddContent(4, "Cargando...");
            }
        }

        [Parameter]
        public RenderFragment ChildContent { get; set; } = null!;

        public Brimezo.Shared.Models.ConfigProducto.Carrito Carrito { get; set; } = null!;

        /// <summary>
        /// Not created here. A consumer must assign it before GuardarOrden, EditarCotizacion or the
        /// copy methods. A successful load in CargarDetalleOrden replaces it with the server copy.
        /// </summary>
        public Brimezo.Shared.Models.Ordenes.Orden Orden { get; set; } = null!;

        public Brimezo.Shared.Models.Ordenes.CarritoContrato CarritoContrato { get; set; } = null!;

        /// <summary>
        /// Follows the same rule as Orden: a consumer sets it before GuardarOrdenContrato, and
        /// CargarDetalleOrdenContrato replaces it.
        /// </summary>
        public Brimezo.Shared.Models.Ordenes.OrdenParaContrato OrdenParaContrato { get; set; } = null!;

        public Brimezo.Shared.Models.ClienteModel.Cliente ClienteSeleccionado { get; set; } = null!;

        public bool EsSuscripcion { get; set; } = false;


        protected async override Task OnParametersSetAsync()
        {
            //Carrito de Compras
            if (Carrito == null)
            {
                Carrito = new()
                {
                    Articulos = new List<ArticuloCarrito>(),
                    TiempoDeVidaEnSegundos = 100,
                    UltimoAcceso = DateTime.Now,
                };
                // Only a new cart gets an id, so a re-render of the parent keeps the cart's identity.
                Carrito.CarritoId = Guid.NewGuid();
            }

            hasLoaded = true;

            //Carrito de Ordenes de Contrato
            if (CarritoContrato == null)
            {
                CarritoContrato = new()
                {
                    Parcialidades = new List<Brimezo.Shared.Models.Ordenes.ParcialidadesCarrito>(),
                    TiempoDeVidaEnSegundos = 100,
                    UltimoAcceso = DateTime.Now,
                    ImporteparaAjustar = 0.00M,
                    ComentariosdeAjuste = "",
                    Ajuste_CuadrarCantidades = false
                        ,
                };
                CarritoContrato.CarritoContratoId = Guid.NewGuid();
            }

            hasLoaded = true;
        }

        public async Task SaveChangesAsync()
        {
            // Stamps the access time before posting, so the server receives the moment of the
            // save. On success the user is sent to /checkout; on failure the response body is
            // shown and the page stays.
            Carrito.UltimoAcceso = DateTime.Now;
            var httpResponse = await repositorio.Post("api/Carrito", Carrito);
            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Artículos de Carrito Guardados");
                navigationManager.NavigateTo("/checkout");
            }
        }
        public async Task GuardarOrden()
        {
            Orden.FechaModificacion = DateTime.Now;
            Orden.FechaCreacion = DateTime.Now;
            // Cleared before the post and set back to true if the server rejects it, so after a
            // failure the local order is marked as a draft again.
            Orden.EsBorrador = false;

            var httpResponse = await repositorio.Post("api/Orden", Orden);

            // Read before checking Error because on success the body is the new quote's Guid as
            // text. In the error branch the body is read a second time for the message.
            var GuidCotizacion = await httpResponse.GetBody();

            if (httpResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
                Orden.EsBorrador = true;
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Cotización Creada");

                var FolioCotizacion = await repositorio.Get<int>("api/Orden/Folio/" + GuidCotizacion);
                Orden.FolioCotizacion = FolioCotizacion.Response;

                // Guid.Parse throws FormatException if the body is not a Guid, so a successful
                // response must return exactly the Guid.
                await CargarDetalleOrden(Guid.Parse(GuidCotizacion));
            }
        }
        public async Task EditarCotizacion()
        {
            var httpResponse = await repositorio.Put("api/Orden/EditarCotizacion", Orden);

            if (httpResponse.Error)
            {
                var mensajeError = await httpResponse.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                // Reloads by the order's own OrdenId rather than by a Guid taken from the response
                // body.
                await CargarDetalleOrden(Orden.OrdenId);
            }
        }

        public async Task CopiarCotizacion()
        {
            var httpResponse = await repositorio.Post("api/Orden/CopiarCotizacion", Orden);

            var GuidCotizacion = await httpResponse.GetBody();

            if (httpResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
            }
            else
            {
                await CargarDetalleOrden(Guid.Parse(GuidCotizacion));
            }
        }
        public async Task CopiarOrdenACotizacion()
        {
            var httpResponse = await repositorio.Post("api/Orden/CopiarOrdenACotizacion", Orden);

            var GuidCotizacion = await httpResponse.GetBody();

            if (httpResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Cotización creada a partir de la Orden");
                await CargarDetalleOrden(Guid.Parse(GuidCotizacion));
            }
        }
        /// <summary>
        /// Shared last step of every quote operation. It fetches api/Orden/{Id}, replaces Orden
        /// with the server copy and opens /orden-detalles/{OrdenId}. A 404 sends the user to
        /// /indice-ordenes instead; any other error only shows the body.
        /// </summary>
        private async Task CargarDetalleOrden(Guid Id)
        {
            var httpResponse = await repositorio.Get<Brimezo.Shared.Models.Ordenes.Orden>($"api/Orden/{Id}");

            if (httpResponse.Error)
            {
                if (httpResponse.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("/indice-ordenes");
                }
                else
                {
                    var mensajeError = await httpResponse.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                Orden = httpResponse.Response;
                navigationManager.NavigateTo($"/orden-detalles/{Orden.OrdenId}");

            }
        }

        public async Task GuardarOrdenContrato()
        {
            // Same draft handling as GuardarOrden: the flag goes back to true only when the post
            // fails.
            OrdenParaContrato.EsBorrador = false;

            var httpResponse = await repositorio.Post("api/Contrato/ParcialidadesOrden", OrdenParaContrato);

            var GuidOrden = await httpResponse.GetBody();

            if (httpResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
                OrdenParaContrato.EsBorrador = true;
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Orden Creada");

                // The success body is the new contract order's Guid. It is used here for the folio
                // lookup and below for loading the detail; Guid.Parse throws if it is not a Guid.
                var FolioOrdenContrato = await repositorio.Get<int>("api/Contrato/Folio/" + GuidOrden);
                OrdenParaContrato.FolioOrdenParaContrato = FolioOrdenContrato.Response;

                await CargarDetalleOrdenContrato(Guid.Parse(GuidOrden));
            }
        }
        /// <summary>
        /// Mirrors CargarDetalleOrden for contract orders. A 404 goes to /indice-ordenescontrato;
        /// success replaces OrdenParaContrato and opens its detail page.
        /// </summary>
        private async Task CargarDetalleOrdenContrato(Guid Id)
        {
            var httpResponse = await repositorio.Get<Brimezo.Shared.Models.Ordenes.OrdenParaContrato>($"api/Contrato/OrdenContratoDetalle/{Id}");

            if (httpResponse.Error)
            {
                if (httpResponse.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("/indice-ordenescontrato");
                }
                else
                {
                    var mensajeError = await httpResponse.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                OrdenParaContrato = httpResponse.Response;
                navigationManager.NavigateTo($"/ordencontrato-detalles/{OrdenParaContrato.OrdenParaContratoId}");

            }
        }
    }
}
