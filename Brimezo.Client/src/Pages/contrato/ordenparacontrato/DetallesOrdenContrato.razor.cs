/*
 * Loads a contract order from the API and shares it through the cascading ProveedorEstado, which
 * the markup reads to render the header, client links, instalment table and payments. Both loaders
 * request api/Contrato/OrdenContratoDetalle/{Id}. A 404 sends the user back to the order index,
 * and any other error shows the response body as a message. On success the order is stored in
 * ProveedorEstado before navigating. The payments list stays hidden until VerPagos flips
 * Ver_Pagos, and the markup also requires the order itself to be paid.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.contrato.ordenparacontrato
{
    [Route("/ordencontrato-detalles/{OrdenParaContratoId:guid}")]
    public partial class DetallesOrdenContrato
    {
        [Parameter] public Guid OrdenParaContratoId { get; set; }
        /// <summary>
        /// Placed in front of the client's Celular when the markup builds the WhatsApp link, so
        /// Celular 5512345678 gives phone=525512345678.
        /// </summary>
        public int Lada = 52;
        public DetallesOrdenContrato()
        {
        }



        #region PARA PASAR PARAMETROS A OTRAS PAGINAS SIN USAR EL MALDITO MIDDLE MAN

        /// <summary>
        /// Every order field shown in the markup is read through this shared state, not through a
        /// field of this page.
        /// </summary>
        [CascadingParameter]
        private Pages.carrito.ProveedorEstado ProveedorEstado { get; set; }

        #endregion

        protected override async Task OnParametersSetAsync()
        {
            if (ProveedorEstado.OrdenParaContrato?.OrdenParaContratoId != OrdenParaContratoId)
            {
                await CargarDetalleOrden(OrdenParaContratoId);
            }
        }

        private async Task CargarDetalleOrden(Guid Id)
        {
            //Método para cargar la orden de venta en específico
            var httpResponse = await repositorio.Get<OrdenParaContrato>($"api/Contrato/OrdenContratoDetalle/{Id}");
            if (httpResponse.Error)
            {
                // Only a 404 redirects; any other failure keeps the user on this page and shows
                // the error body.
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    //Si es error por estatus 404 regresa al listado de ordenes de venta
                    navigationManager.NavigateTo("/indice-ordenescontrato", false);
                }
                else
                {
                    //Si esla vez de error muestra el mensaje
                    var messageError = await httpResponse.GetBody();
                    await mostrarMensajes.MostrarMensajeError(messageError);
                }
            }
            else
            {
                // Stored before NavigateTo so the detail route renders with this order already in
                // the shared state.
                ProveedorEstado.OrdenParaContrato = httpResponse.Response!;
                navigationManager.NavigateTo($"/ordencontrato-detalles/{ProveedorEstado.OrdenParaContrato.OrdenParaContratoId}", false);
            }
        }

        private async Task DetallesParaPago(Guid Id)
        {
            //Método para cargar la orden de venta en específico
            var httpResponse = await repositorio.Get<OrdenParaContrato>($"api/Contrato/OrdenContratoDetalle/{Id}");
            if (httpResponse.Error)
            {
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    //Si es error por estatus 404 regresa al listado de ordenes de venta
                    navigationManager.NavigateTo("/indice-ordenescontrato", false);
                }
                else
                {
                    //Si esla vez de error muestra el mensaje
                    var messageError = await httpResponse.GetBody();
                    await mostrarMensajes.MostrarMensajeError(messageError);
                }
            }
            else
            {
                ProveedorEstado.OrdenParaContrato = httpResponse.Response!;
                // The payment form route carries no id, so the order reaches it only through the
                // ProveedorEstado assignment just above.
                navigationManager.NavigateTo("/formulario-pagocontrato", false);
            }
        }


        #region "Hidden Button Floating Action"
        /// <summary>
        /// Only flips the flag; the re-render after the click shows or hides the Pagos Realizados
        /// card.
        /// </summary>
        public async Task VerPagos()
        {
            Ver_Pagos = !Ver_Pagos;
        }
        #endregion

        public bool OrdenPagada = false;
        public bool Ver_Pagos = false;
    }
}
