/*
 * Loads one invoice by the route id and, on request, fetches the order linked to it and opens that
 * order's page. OnParametersSetAsync awaits VerDetalles when no invoice is shown yet or the shown
 * one is not the route's (the top bar's search opens another invoice on this same page); it either
 * fills Comprobante or, on a 404, navigates to the invoice list. Procesando stays true until the
 * first call ends, so the markup shows a spinner first. VerOrdenesdelaFactura stores the found
 * order in the cascaded ProveedorEstado before navigating.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.facturas
{
    [Route("/factura-detalle/{ComprobanteId:guid}")]
    public partial class FacturaDetalle
    {
        [Parameter] public Guid ComprobanteId { get; set; }

        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        protected override async Task OnParametersSetAsync()
        {
            if (!string.Equals(Comprobante?.UUID, ComprobanteId.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                await VerDetalles();
            }
        }

        /// <summary>
        /// Starts true so the first render shows progress instead of an empty page; the finally in
        /// VerDetalles clears it even when the request throws.
        /// </summary>
        bool Procesando = true;
        /// <summary>
        /// Stays null on any failed load, so the markup renders nothing past the spinner.
        /// </summary>
        private Comprobante Comprobante;

        private async Task VerDetalles()
        {
            try
            {

                // The guid goes into the path in upper case.
                var respuestaHTTP = await repositorio.Get<Comprobante>("api/Xml/" + ComprobanteId.ToString().ToUpper());
                if (respuestaHTTP.Error)
                {
                    if (respuestaHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                    {
                        navigationManager.NavigateTo("indice-facturas");
                    }
                    else
                    {
                        var mensajeError = await respuestaHTTP.GetBody();
                        await mostrarMensajes.MostrarMensajeError(mensajeError);
                    }
                }
                else
                {
                    Comprobante = respuestaHTTP.Response;
                }
            }
            finally { Procesando = false;  }
        }



        [CascadingParameter] private ProveedorEstado ProveedorEstado { get; set; } = null!;


        /// <summary>
        /// The markup passes ComprobanteId here, the same id that loaded the invoice.
        /// </summary>
        private async Task VerOrdenesdelaFactura(string UUID)
        {
            var respuestaOrden = await repositorio.Get<Orden>($"api/Orden/OrdenDesdeFolioFactura/{UUID}");
            if (respuestaOrden.Error)
            {
                if (respuestaOrden.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    await mostrarMensajes.MostrarMensajeError($"No se encontró una orden relacionada con esta factura.");
                }
                else
                {
                    var mensajeError = await respuestaOrden.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                // The invoice markup also shows this order's Comentario as a note when it is not
                // blank.
                ProveedorEstado.Orden = respuestaOrden.Response; // Mandamos la Guid_Orden Proveedor
                navigationManager.NavigateTo($"/orden-detalles/{ProveedorEstado.Orden.OrdenId}");
            }
        }
    }
}
