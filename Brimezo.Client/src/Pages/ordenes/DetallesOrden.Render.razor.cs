/*
 * Renders the detail page for the order or quote held in ProveedorEstado.Orden, and builds all of
 * its markup in code inside BuildRenderTree. On the first render, OnAfterRenderAsync reloads the
 * order from the API and derives a per-day delivery cost. It may also fetch a ledger statement,
 * and it then loads payments, the order's contracts, the contract catalogue and the invoices
 * before a single re-render. Staff actions each set a visibility flag or call an endpoint, then
 * reload or navigate: invoicing through Facturar, contract conciliation, tax re-freezing, copy to
 * a quote, and cancellation. Every modal is always emitted and is shown or hidden by its flag, and
 * each render helper wraps its output in a region so its own sequence numbers start at zero.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Services;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.IFrame;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Ordenes;
using System.Globalization;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Security.Claims;
using ClienteProveedor = Brimezo.Shared.Models.ClienteModel.ClienteProveedor;
using ModalidadFacturacionCliente = Brimezo.Shared.Models.ClienteModel.ModalidadFacturacionCliente;


namespace Brimezo.Client.Pages.ordenes
{
    public partial class DetallesOrden : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Holds DiasHabilesdeEntrega as text, captured once on the first render right after the
        /// order has been reloaded from the API.
        /// </summary>
        string respaldoHabile;
        // Repeat of the copy built in DetallesOrden.razor.cs.
#if false
        /// <summary>
        /// DireccionParte1 and DireccionParte2 are scratch text rewritten by AgregarDireccion
        /// during each render. The first joins street, '#' plus exterior number, and neighbourhood.
        /// The second joins postal code, city and state, all separated by commas.
        /// </summary>
        string DireccionParte1;
#endif
        // Repeat of the copy built in DetallesOrden.razor.cs.
#if false
        string DireccionParte2;
#endif
        // Repeat of the copy built in DetallesOrden.razor.cs.
#if false
        /// <summary>
        /// When true, and the order's contract list is not null, RenderDetalleOrden adds the
        /// contracts card. showModalVerContratos sets it.
        /// </summary>
        bool Ver_Contratos = false;
#endif
        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// Close handler passed to the conciliation modal. It only hides the modal, so
        /// ContratosSeleccionados, SubTotal and Total are still there when the modal is opened
        /// again.
        /// </summary>
        private void closeModalConciliacion()
        {
            Vermodalconciliacion=false;
        }
#endif
        // Repeat of the copy built in DetallesOrden.razor.cs.
#if false
        /// <summary>
        /// Visibility flag of the CFDI-use modal drawn by RenderModalUsoCfdi.
        /// </summary>
        bool VerModalUsoCfdi = false;
#endif
        /// <summary>
        /// Set by ConfirmarUsoCfdi just before it calls Facturar, so that the blank-usage check in
        /// Facturar lets the call through. Facturar clears it again once it is past that check.
        /// </summary>
        bool confirmarUsoCfdi = false;
        // Repeat of the copy built in DetallesOrden.ContratosYCancelacion.razor.cs.
#if false
        /// <summary>
        /// Bound to the select in the CFDI-use modal, whose only options are G03 and G01. G03 is
        /// the starting value, and ShowModalUsoCfdi puts G03 back every time the modal opens.
        /// </summary>
        string UsoCfdiSeleccionado = "G03";
#endif

        // Repeat of the copy built in DetallesOrden.razor.cs.
#if false
        /// <summary>
        /// Invoices found for this order. It stays null until the first-render request succeeds,
        /// and while it is null the invoices card shows a placeholder text instead of a table.
        /// </summary>
        List<Brimezo.Shared.Models.CFDI4.Comprobante> Facturas;
#endif

        /// <summary>
        /// Resets the selection to G03 and shows the modal. The method awaits nothing, so it
        /// finishes before returning, which is why Facturar can call it without awaiting.
        /// </summary>
        private async void ShowModalUsoCfdi()
        {
            UsoCfdiSeleccionado = "G03";
            VerModalUsoCfdi = true;
            StateHasChanged();
        }

        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// Close callback for the CFDI-use modal. The bool coming from ModalContent is ignored, and
        /// the selection is left as it was until ShowModalUsoCfdi resets it.
        /// </summary>
        private Task CerrarModalUsoCfdi(bool value)
        {
            VerModalUsoCfdi = false;
            StateHasChanged();
            return Task.CompletedTask;
        }
#endif

        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// OK handler of the CFDI-use modal. The confirmation flag is raised first so Facturar
        /// skips the prompt even when the usage is blank. Loading is cleared before the call, and
        /// Facturar sets it again on the branches that go ahead. The flag is lowered afterwards as
        /// well, which covers the early return in Facturar that happens before its own reset.
        /// </summary>
        private async Task ConfirmarUsoCfdi()
        {
            confirmarUsoCfdi = true;
            VerModalUsoCfdi = false;
            Loading = false;
            await Facturar(UsoCfdiSeleccionado);
            confirmarUsoCfdi = false;
            StateHasChanged();
        }
#endif

        // Menu handler built in DetallesOrden.Acciones.razor.cs (Facturar).
#if false
        /// <summary>
        /// Handler of the Facturar menu option. It invoices with whatever usage is currently
        /// selected, which is G03 unless the modal changed it. Because that value is not blank,
        /// this path goes straight to validation rather than to the modal.
        /// </summary>
        private Task FacturarSinConfirmacion()
        {
            return Facturar(UsoCfdiSeleccionado);
        }
#endif

        // Repeat of the copy built in DetallesOrden.razor.cs.
#if false
        /// <summary>
        /// Visibility flag of the contract conciliation modal. ConciliarContrato opens it, and
        /// closeModalConciliacion, CrearConciliacion and GuardarContratosSeleccionados hide it.
        /// </summary>
        bool Vermodalconciliacion = false;
#endif
        // Repeat of the copy built in DetallesOrden.ContratosYCancelacion.razor.cs.
#if false
        /// <summary>
        /// Whole contract catalogue, loaded on the first render from api/contratos/List and passed
        /// as Data to the Select2 picker in the conciliation modal.
        /// </summary>
        List<Contrato> ListaContratos = new List<Contrato>();
#endif
        // Repeat of the copy built in DetallesOrden.ContratosYCancelacion.razor.cs.
#if false
        /// <summary>
        /// Contracts picked in the conciliation modal, each wrapped as a ContratoOrden tied to the
        /// current order. CalcularTotal sums them and GuardarContratosSeleccionados writes them
        /// into the cart.
        /// </summary>
        List<ContratoOrden>ContratosSeleccionados= new List<ContratoOrden>();
#endif
        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// Current value of the Select2 picker. AgregarContratos copies it into the selection and
        /// then replaces it with a new Contrato so the picker starts over.
        /// </summary>
        Contrato ContratoSeleccionado=new Contrato();
#endif
        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// Calls actualizarprovedor, then opens the conciliation modal on every device type except
        /// Celular. On a phone the call leaves the modal closed.
        /// </summary>
        private async Task ConciliarContrato()
        {
            actualizarprovedor();
            if (DispositivoMovil != DispositivoMovil.Celular)
            {
                Vermodalconciliacion = true;
            }
        }
#endif


        // Repeat of the copy built in DetallesOrden.ContratosYCancelacion.razor.cs.
#if false
        private async Task CrearConciliacion()
        {
            
            // The order id is placed in the route of the contract creation page. The contracts
            // picked in the modal are not saved on this path.
            string url = $"crear-contratos/{ProveedorEstado.Orden.OrdenId}";
               Vermodalconciliacion = false;
            // Navigation happens after the flag is cleared, so the modal is already marked hidden
            // if the component renders again before the page changes.
            navigationManager.NavigateTo(url);;
        }
#endif

        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// Appends the picked contract to the selection, recomputes the totals and then clears the
        /// picker. Nothing checks for repeats, so a contract added twice appears twice and its
        /// Importe is summed twice.
        /// </summary>
        private async Task AgregarContratos()
        {
            ContratosSeleccionados.Add(new ContratoOrden
            {
                OrdenId = ProveedorEstado.Orden.OrdenId,
                ContratoId = ContratoSeleccionado.ContratoId,
                Contrato = ContratoSeleccionado,
            });
            // The totals are rebuilt from the whole list rather than adjusted by the new item, so
            // the list and its totals never drift apart.
            await CalcularTotal();
            ContratoSeleccionado = new Contrato();
        }
#endif

        // Repeat of the copy built in DetallesOrden.ContratosYCancelacion.razor.cs.
#if false
        /// <summary>
        /// Removes the exact ContratoOrden instance drawn in the table row, matched by reference,
        /// then rebuilds the totals from what is left.
        /// </summary>
        private async Task QuitarContrato(ContratoOrden contrato)
        {
            ContratosSeleccionados.Remove(contrato);
            await CalcularTotal();
        }
#endif

        // Contract selection is saved by the copy built in DetallesOrden.ContratosYCancelacion.razor.cs (CrearConciliacion).
#if false
        /// <summary>
        /// Sets SubTotal to the sum of each selected contract's Importe and Total to SubTotal plus
        /// SubTotal times the IVA configuration value. Example: importes of 1000 and 500 with an
        /// IVA value of 0.16 give SubTotal 1500 and Total 1500 + 240 = 1740. The value is therefore
        /// used as a fraction: a stored 16 would give 1500 + 24000. An empty selection gives zero
        /// for both.
        /// </summary>
        private async Task CalcularTotal()
        {
            SubTotal = 0;
            Total = 0;
             // Decimal.Parse uses the current culture and throws when no IVA key exists or its
             // value is not numeric. The totals were set to zero just above, so they stay at zero
             // in that case.
             decimal IvaActual = Decimal.Parse(Configuracion.Where(x => x.Clave == "IVA")
                                    .Select(x => x.Valor)
                                    .FirstOrDefault());
            foreach (var item in ContratosSeleccionados)
            {
                SubTotal += item.Contrato.Importe;
            }
            Total =SubTotal + (SubTotal * IvaActual);
        }
#endif
        // Contract selection is saved by the copy built in DetallesOrden.ContratosYCancelacion.razor.cs (CrearConciliacion).
#if false
        /// <summary>
        /// Fetches the order's cart again from the API and adds one printable DatosAdicionales
        /// entry per selected contract. Each entry has the key 'Contrato: ' plus the name and the
        /// value '$' plus the importe. The cart is then saved through CarritoHelper. If the cart
        /// comes back null, nothing is saved but the modal still closes. The selection is kept, so
        /// saving again adds the same entries a second time.
        /// </summary>
        private async Task GuardarContratosSeleccionados()
        {
            // GetFromJsonAsync throws on a non-success status, so a failed fetch leaves this
            // handler before the modal is closed.
            ProveedorEstado.Carrito=await Http.GetFromJsonAsync<Brimezo.Shared.Models.ConfigProducto.Carrito>("api/carrito/obtenerPorId/" + ProveedorEstado.Orden.OrdenId);
            if (ProveedorEstado.Carrito!= null)
            {
                foreach (var item in ContratosSeleccionados)
                {
                    // Importe.ToString() here uses the current culture and no currency format,
                    // unlike the en-US Moneda helper used on screen, so the stored text can differ
                    // from what the table shows.
                    ProveedorEstado.Carrito.Datos.Add(new DatosAdicionales
                    {
                        Clave = "Contrato: " + item.Contrato.Nombre,
                        Valor = "$" + item.Contrato.Importe.ToString(),
                        Imprimir = true,
                    });
                }
                // The cart returned by the helper replaces the one in shared state, so later
                // readers of ProveedorEstado.Carrito see the saved version.
                ProveedorEstado.Carrito = await CarritoHelper.ActualizarCarrito(ProveedorEstado.Carrito, Http);
            }
            Vermodalconciliacion = false;
            StateHasChanged();
        }
#endif
        /// <summary>
        /// Only turns Ver_Contratos on and re-renders. The contract rows it shows were already
        /// loaded in OnAfterRenderAsync.
        /// </summary>
        private async Task showModalVerContratos()
        {
            Ver_Contratos = true;
            StateHasChanged();
        }

        // Repeat of the copy built in DetallesOrden.razor.cs.
#if false
        // Retasar impuestos (re-congelado) de una orden abierta.
        private bool VerModalRetasar;
#endif
        // Repeat of the copy built in DetallesOrden.razor.cs.
#if false
        /// <summary>
        /// True while AplicarRetasar is waiting for the server. It disables the apply button and
        /// puts a spinner in front of its label.
        /// </summary>
        private bool Retasando;
#endif
        // Repeat of the copy built in DetallesOrden.razor.cs.
#if false
        /// <summary>
        /// Result of the re-freeze endpoint. Null means the preview has not arrived yet, and the
        /// modal body then shows only the 'Calculando vista previa...' text.
        /// </summary>
        private Brimezo.Shared.DTOs.RecongelarImpuestosResultadoDTO RetasarPreview;
#endif

        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// Shows the modal before the request so the loading text appears at once. It then asks for
        /// a preview with aplicar=false and renders again. A failed request propagates out of this
        /// handler and leaves the preview null, so the modal keeps showing the loading text.
        /// </summary>
        private async Task AbrirModalRetasar()
        {
            VerModalRetasar = true;
            StateHasChanged();
            RetasarPreview = await Http.GetFromJsonAsync<Brimezo.Shared.DTOs.RecongelarImpuestosResultadoDTO>(
                $"api/Ordenes/recongelarImpuestos/{ProveedorEstado.Orden.OrdenId}?aplicar=false");
            StateHasChanged();
        }
#endif

        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// The preview is cleared as well, so the next opening shows the loading text until new
        /// numbers arrive, instead of figures from an earlier order state.
        /// </summary>
        private void CerrarModalRetasar()
        {
            VerModalRetasar = false;
            RetasarPreview = null;
            StateHasChanged();
        }
#endif

        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// Calls the same endpoint with aplicar=true and then reloads the order, so its totals and
        /// per-day cost reflect the new taxes. Any exception from either step is reported in one
        /// error alert without its details. In both cases the busy flag is lowered and the modal is
        /// closed, which also throws the preview away.
        /// </summary>
        private async Task AplicarRetasar()
        {
            Retasando = true;
            StateHasChanged();
            try
            {
                RetasarPreview = await Http.GetFromJsonAsync<Brimezo.Shared.DTOs.RecongelarImpuestosResultadoDTO>(
                    $"api/Ordenes/recongelarImpuestos/{ProveedorEstado.Orden.OrdenId}?aplicar=true");
                await recargarOrden();
            }
            catch (Exception ex)
            {
                await SweetAlertService.FireAsync("No se pudo re-tasar", "No se pudo aplicar el re-tasado de impuestos. Intente nuevamente.", SweetAlertIcon.error);
            }
            Retasando = false;
            CerrarModalRetasar();
            StateHasChanged();
        }
#endif

        // Repeat of the copy built in DetallesOrden.ContratosYCancelacion.razor.cs.
#if false
        List<Contrato> ListaContratosdelaOrden= new List<Contrato>();
#endif
        // Loading built in DetallesOrden.Acciones.razor.cs (OnParametersSetAsync, CargarDetalleOrden).
#if false
        /// <summary>
        /// Loading happens here rather than in an initialisation method, so the page first renders
        /// with whatever ProveedorEstado.Orden already holds, and that order's id drives every
        /// request. Blazor does not re-render by itself after this method finishes, which is why
        /// the first-render block ends with its own StateHasChanged.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // recargarOrden runs first because it replaces ProveedorEstado.Orden with the
                // server copy that all the later steps read. Those steps expect that copy to be
                // present.
                await recargarOrden();
                if (ProveedorEstado.Orden == null)
                {
                    StateHasChanged();
                    return;
                }
                await CargarOrden();
                // OrdenID is taken after the reload and used in the contracts request just below.
                OrdenID=ProveedorEstado.Orden.OrdenId;
                await GetPagos();              

               respaldoHabile=ProveedorEstado.Orden.DiasHabilesdeEntrega.ToString();
                // The contracts are paged with the shared paginaActual and filasPorPagina. A
                // failed status leaves ListaContratosdelaOrden as the empty list it was
                // initialised to.
                var responseR = await Http.GetAsync($"api/contratos/by-orden-paged/{OrdenID}?pageNumber=" + paginaActual + "&RowsPage=" + filasPorPagina);
                if (responseR.IsSuccessStatusCode)
                {
                    // A null body is replaced with an empty list, so the contracts table can
                    // always be drawn.
                    ListaContratosdelaOrden = await responseR.Content.ReadFromJsonAsync<List<Contrato>>() ?? new List<Contrato>();
                    // The page count comes from the custom totalPagesQueries response header
                    // rather than from the body. Convert.ToInt32 turns a null text into 0.
                    TotalPaginas = Convert.ToInt32(responseR.Headers.GetValues("totalPagesQueries").FirstOrDefault());
                }
                // Only accepted orders get their cart kept in respaldoCarrito on load.
                if (ProveedorEstado.Orden.Aceptada == true)
                {
                    respaldoCarrito = ProveedorEstado.Orden.Carrito;
                }
                // Unlike the two paged requests around it, this call throws on a non-success
                // status, which ends the first-render block before the invoices are loaded.
                ListaContratos=await Http.GetFromJsonAsync<List<Contrato>>("api/contratos/List");
                // Cargar facturas asociadas a la orden (búsqueda en CFDI External por Referencia)
                var respFacturas = await Http.GetAsync($"api/CFDI-External/FacturasPorOrden/{ProveedorEstado.Orden.OrdenId}?page={paginaActual}&pageSize={filasPorPagina}");
                // The invoices come wrapped in a ResultadoListado envelope. A null envelope gives
                // an empty list and zero counts. A failed status leaves Facturas null, so the card
                // keeps its placeholder, and page is reset to an empty array only on success.
                if (respFacturas.IsSuccessStatusCode)
                {
                    var facturasEnvelope = await respFacturas.Content.ReadFromJsonAsync<ResultadoListado<Brimezo.Shared.Models.CFDI4.Comprobante>>();
                    Facturas = facturasEnvelope?.Datos ?? new List<Brimezo.Shared.Models.CFDI4.Comprobante>();
                    Cantidad = facturasEnvelope?.CantidadtotalRegistros ?? 0;
                    Totalpaginas = facturasEnvelope?.TotalPaginas ?? 0;
                    page = Array.Empty<int>();
                }
                // A single re-render after all the loads, because awaits inside OnAfterRenderAsync
                // do not trigger one by themselves.
                StateHasChanged();
            }
            if (ProveedorEstado.Orden == null)
            {
                return;
            }
            // Only on the first render: for an order already flagged Eliminada, it raises VerError
            // with a message saying the order cannot be cancelled again.
            if (ProveedorEstado.Orden.Eliminada == true &&  firstRender)
            {
                lblMensaje = "La orden fue cancelada, no se puede cancelar de nuevo";
                VerError = true;
                
            }

            // Runs after every render and keeps OrdenID in step with the shared order, which a
            // reload may have replaced.
            OrdenID= ProveedorEstado.Orden.OrdenId;
        }
#endif


        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// True only for a non-null order in the Compra modality. It chooses between the
        /// purchase-status and fulfilment-status chips and the wording of the accepted badge on
        /// quotes.
        /// </summary>
        public bool EsCompra(OrdenesModelDTO orden) =>
            orden != null && orden.Modalidad == ModalidaddeEstado.Compra;
#endif

        // Only used by recargarOrden below (excluded).
#if false
        /// <summary>
        /// Scratch value for the per-day cost worked out in recargarOrden. Its content only matters
        /// right after that method writes it.
        /// </summary>
        double temp;
#endif

        // Reload built in DetallesOrden.Acciones.razor.cs (CargarDetalleOrden).
#if false
        /// <summary>
        /// Reloads the order into ProveedorEstado.Orden, derives CostoPorDiaEntrega, and loads the
        /// ledger statement when the CtaContableVisibleCliente setting is '1'. A failed status or a
        /// null body sets the order to null and stops early. BuildRenderTree then draws only the
        /// modals. Every normal exit clears Loading.
        /// </summary>
        private async Task recargarOrden()
        {
            // The per-day cost below divides by valorDias, then multiplies by valorDecimales,
            // truncates and divides back. A valorDecimales of 100 therefore keeps two decimals.
            var (valorDias, valorDecimales) = await ReadDiasHabilesConfig();

            // Una respuesta no exitosa (incluido 404 "orden inexistente") no
            // entrega Orden: se muestra como no encontrada.
            var ordenResponse = await Http.GetAsync("api/Ordenes/" + ProveedorEstado.Orden.OrdenId);
            // A 404 for a missing order lands here together with every other failure status, and
            // none of them is reported to the user beyond the empty page.
            if (!ordenResponse.IsSuccessStatusCode)
            {
                ProveedorEstado.Orden = null;
                Loading = false;
                return;
            }
            var modelo = await ordenResponse.Content.ReadFromJsonAsync<Orden>();
            if (modelo == null)
            {
                ProveedorEstado.Orden = null;
                Loading = false;
                return;
            }

            ProveedorEstado.Orden = modelo;
            // The per-day cost is based on the pre-tax total. When prices include IVA, the total
            // is first divided by 1 plus the rate: FactorDeIva is read as a fraction, and
            // ImpuestoIva as a percentage. Example: Total 1160, ImpuestoIva 16, valorDias 30 and
            // valorDecimales 100 give 1160 / 1.16 = 1000, then 1000 / 30 = 33.333…, truncated to
            // 33.33.
            if (ProveedorEstado.Orden.PreciosConIva)
            {
                if (ProveedorEstado.Orden.PorFactorDeIva == true)
                {
                    // FactorDeIva is added to 1 without scaling, so a factor of 0.16 turns a total
                    // of 1160 into 1000 before the division by days.
                    temp = decimal.ToDouble(ProveedorEstado.Orden.Total / (1 + ProveedorEstado.Orden.FactorDeIva));
                    temp = temp / valorDias;
                    // Math.Truncate drops the extra digits rather than rounding them. With
                    // valorDecimales 100, 33.339 becomes 33.33, and negative values move toward
                    // zero.
                    temp = Math.Truncate(temp * valorDecimales) / valorDecimales;
                    ProveedorEstado.Orden.CostoPorDiaEntrega = temp;
                }
                else
                {
                    // ImpuestoIva is divided by 100 here because this branch stores the rate as a
                    // percentage, unlike FactorDeIva above.
                    temp = decimal.ToDouble((decimal)ProveedorEstado.Orden.Total / (1 + ProveedorEstado.Orden.ImpuestoIva / 100));
                    temp = temp / valorDias;
                    temp = Math.Truncate(temp * valorDecimales) / valorDecimales;
                    ProveedorEstado.Orden.CostoPorDiaEntrega = temp;
                }

            }
            else
            {
                // When prices exclude IVA the stored total is already the base, and both branches
                // below compute the same value whatever PorFactorDeIva holds.
                if (ProveedorEstado.Orden.PorFactorDeIva == true)
                {
                    // The division is done in double, so a valorDias of zero gives infinity, or
                    // NaN for a zero total, instead of an exception. That value is then stored as
                    // the cost.
                    temp = decimal.ToDouble(ProveedorEstado.Orden.Total) / valorDias;
                    temp = Math.Truncate(temp * valorDecimales) / valorDecimales;
                    ProveedorEstado.Orden.CostoPorDiaEntrega = temp;
                }
                else
                {
                    temp = decimal.ToDouble(ProveedorEstado.Orden.Total) / valorDias;
                    temp = Math.Truncate(temp * valorDecimales) / valorDecimales;
                    ProveedorEstado.Orden.CostoPorDiaEntrega = temp;
                }

            }
            // Estado de cuenta contable (Fase 3): activa condicionada por feature flag.
            EstadoCuentaContable = default;
            // The statement is requested only when this setting request succeeds and its Valor is
            // exactly the string '1'. Otherwise EstadoCuentaContable keeps the default set just
            // above, and the ledger card is not drawn.
            var flagCuenta = await Http.GetAsync("api/configuracion/polls/CtaContableVisibleCliente");
            if (flagCuenta.IsSuccessStatusCode)
            {
                var flag = await flagCuenta.Content.ReadFromJsonAsync<Configuracion>();
                if (flag?.Valor == "1")
                {
                    // A failed statement request also leaves the default in place, so a missing
                    // statement only hides the card.
                    var estadoResponse = await Http.GetAsync($"api/contabilidad/estado-cuenta-orden/{ProveedorEstado.Orden.OrdenId}");
                    if (estadoResponse.IsSuccessStatusCode)
                        EstadoCuentaContable = await estadoResponse.Content.ReadFromJsonAsync<Brimezo.Shared.DTOs.EstadoCuentaOrdenDTO>();
                }
            }

            Loading = false;
        }
#endif


        // Payments built in DetallesOrden.Acciones.razor.cs (DetallesParaPago, FacturarPagos).
#if false
        /// <summary>
        /// Calls actualizarprovedor, then sets VerError from OrdenPagada, with a message for each
        /// case, and re-renders. Facturar reads VerError straight after this call to decide whether to go on
        /// generating.
        /// </summary>
        async Task ordenPagada()
        {
            actualizarprovedor();
            if (ProveedorEstado.Orden.OrdenPagada == false)
            {
                VerError = true;
                MensajeError = "No se ha pagado la orden";
            }
            else
            {
                VerError = false;
                MensajeError = "La orden ya fue pagada, no se puede modificar";
            }

            StateHasChanged();
        }
#endif

        // Nothing calls it; only reads state of the excluded load above.
#if false
        /// <summary>
        /// Stores the order's cart in respaldoCarrito and raises an error message when the order
        /// has no cart.
        /// </summary>
        void generarRespaldoCarrito()
        {
            respaldoCarrito = ProveedorEstado.Orden.Carrito;

            if (respaldoCarrito == null)
            {
                VerError = true;
                MensajeError = "No se ha generado un respaldo de los artículos";
            }

            StateHasChanged();
        }
#endif

        // Invoicing built in DetallesOrden.Acciones.razor.cs (Facturar, IniciarFacturacion).
#if false
        /// <summary>
        /// Checks the prerequisites and hands off to one of four CFDI generators chosen by client
        /// type and billing modality. ReceptorSerie clients must use PolizaDeEgreso and go to the
        /// reciprocal generator. Efectivo and PPD clients have their own generators, and every
        /// other modality goes to GenerarCFDIePago4. Each failed check sets VerError and
        /// MensajeError and returns without generating. usodeCfdi is passed on unchanged.
        /// </summary>
        async Task Facturar(string usodeCfdi = "G03")
        {
            // Only the presence of a DestinatarioCorreo configuration entry is checked, not its
            // value.
            if (Configuracion.FirstOrDefault(x => x.Clave == "DestinatarioCorreo") == null)
            {
                VerError = true;
                MensajeError = "Configura el correo electrónico antes de facturar";
                return;
            }

            actualizarprovedor();

            // Si no hay uso CFDI y no se confirmó el modal, mostrar modal primero
            if (string.IsNullOrWhiteSpace(usodeCfdi) && !confirmarUsoCfdi)
            {
                // ShowModalUsoCfdi is not awaited, because it finishes at once. ConfirmarUsoCfdi
                // later comes back into Facturar with the chosen usage and the confirmation flag
                // raised.
                ShowModalUsoCfdi();
                return;
            }

            confirmarUsoCfdi = false; // Reset flag

            // ReceptorSerie clients are accepted only with the PolizaDeEgreso modality. Any other
            // modality ends with a message asking staff to change it on the client record.
            if (ProveedorEstado.Orden.Cliente.ClienteProveedor == ClienteProveedor.ReceptorSerie)
            {
                if (ProveedorEstado.Orden.Cliente.ModalidadFacturacion == ModalidadFacturacionCliente.PolizaDeEgreso)
                {
                    // IsFacturando and IsDevolutivo are set on the shared client object before the
                    // checks below, so they stay set even when a check returns early.
                    ProveedorEstado.Orden.Cliente.IsFacturando = true;
                    ProveedorEstado.Orden.Cliente.IsDevolutivo = true;
                    // The payment method is checked for null before its key is read, and then the
                    // key '98' is refused on this path.
                    if (ProveedorEstado.Orden.MetododePago == null)
                    {
                        VerError = true;
                        MensajeError = "La orden debe contar con un método de pago, regresa a la orden para seleccionar un método de pago.";
                        return;
                    }
                    if (ProveedorEstado.Orden.MetododePago.ClaveMetodoPago == "98")
                    {
                        VerError = true;
                        MensajeError = "La orden cuenta con método de pago incorrecto para las ordenes de reciprocas, se debe cambiar el método de pago.";
                        return;
                    }

                    // Loading is turned on only after the checks have passed, so a validation
                    // message does not leave the page in its loading state.
                    Loading = true;

                    // A new cfdVersion4 is put in shared state before generating, on every path
                    // that reaches a generator.
                    ProveedorEstado.cfdVersion4 = new();
                    // VerError is read right after this call to decide whether the generator runs.
                    await ordenPagada();
                    if (VerError)
                    {
                        return;
                    }
                    await GenerarCFDIPagoDevolutivoReciproco4(usodeCfdi);
                }

                else
                {
                    VerError = true;
                    MensajeError = "Reciprocas únicamente permite facturación por Poliza de Egreso, cambiarla en la ficha del cliente";
                    return;
                }
            }
            else
            {
                // Efectivo path: it needs at least one referenced day, IsIVA16FechaActual true,
                // and a payment-form key other than '15' before it marks loading and generates.
                if (ProveedorEstado.Orden.Cliente.ModalidadFacturacion == ModalidadFacturacionCliente.Efectivo)
                {
                    ProveedorEstado.Orden.Cliente.IsFacturando = true;

                    // DiasReferenciados must be 1 or more, so zero or a negative count stops
                    // invoicing with a message.
                    if (ProveedorEstado.Orden.Cliente.DiasReferenciados < 1) {
                        VerError = true;
                        MensajeError = "Días referenciados es menor de 1.";
                        return;
                    }

                    if (ProveedorEstado.Orden.Cliente.IsIVA16FechaActual == false)
                    {
                        VerError = true;
                        MensajeError = "La orden cuenta con cliente incorrecto para facturar con tasa del 16%, se debe cambiar el cliente.";
                        return;
                    }

                    if (ProveedorEstado.Orden.MetododePago.ClaveFormaPago == "15")
                    {
                        VerError = true;
                        MensajeError = "La orden cuenta con método de pago incorrecto, se debe cambiar el método a PUE.";
                        return;
                    }

                    Loading = true;

                    ProveedorEstado.cfdVersion4 = new();
                    await ordenPagada();
                    if (VerError)
                    {
                        return;
                    }
                    await GenerarCFDIPagoDevolutivo4_Efectivo(usodeCfdi);
                }
                else
                {
                    // PPD path: it marks the client as invoicing and devolutivo, turns Loading on,
                    // and requires at least one referenced day before the payment-state check and
                    // generation.
                    if (ProveedorEstado.Orden.Cliente.ModalidadFacturacion == ModalidadFacturacionCliente.PPD)
                    {
                        ProveedorEstado.Orden.Cliente.IsFacturando = true;
                        ProveedorEstado.Orden.Cliente.IsDevolutivo = true;
                        Loading = true;

                        if (ProveedorEstado.Orden.Cliente.ModalidadFacturacion == ModalidadFacturacionCliente.PPD)
                        {
                            if (ProveedorEstado.Orden.Cliente.DiasReferenciados < 1)
                            {
                                VerError = true;
                                MensajeError = "Días referenciados es menor de 1.";
                                return;
                            }
                        }

                        ProveedorEstado.cfdVersion4 = new();
                        await ordenPagada();
                        if (VerError)
                        {
                            return;
                        }


                        await GenerarCFDIPagoDevolutivo4(usodeCfdi);

                    }
                    else
                    {

                        // Every other modality invoices directly through GenerarCFDIePago4,
                        // without the payment-state check the other paths make.
                        ProveedorEstado.Orden.Cliente.IsFacturando = true;
                        Loading = true;

                        ProveedorEstado.cfdVersion4 = new();
                        await GenerarCFDIePago4(usodeCfdi);
                    }
                }
            }

        }
#endif




        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// Shows the loading state and moves to the payment page for the given order. The page is
        /// replaced, so Loading is not reset here.
        /// </summary>
        async Task DetallesParaPago(Guid OrdenId)
        {

            Loading = true;
            StateHasChanged();
            string url = $"pagos/{OrdenId}";
            navigationManager.NavigateTo(url);
        }
#endif

        // Repeat of the copy built in DetallesOrden.Acciones.razor.cs.
#if false
        /// <summary>
        /// Asks for confirmation in a question dialog. BindSweetAlertAction hands the dialog result
        /// to CopiarCotizacionAsync, which ignores anything other than a confirmation.
        /// </summary>
        private Task ConfirmarCopiarOrdenACotizacion()
        {
            return SweetAlertService.FireAsync(new SweetAlertOptions
            {
                Icon = SweetAlertIcon.question,
                Title = "Copiar a nueva cotización",
                Text = "Se creará una nueva cotización a partir de esta orden con la situación inicial del momento de la copia: los datos del cliente, los productos, las cantidades y los precios iniciales. Después, todas las secciones operativas de la nueva cotización serán independientes. Esta orden conservará su información.",
                ShowCancelButton = true,
                ConfirmButtonText = "Crear cotización",
                CancelButtonText = "Cancelar"
            })
            .BindSweetAlertAction(CopiarCotizacionAsync);
        }
#endif

        // Copy flow built in DetallesOrden.Acciones.razor.cs (ConfirmarCopiarOrdenACotizacion, through ProveedorEstado).
#if false
        /// <summary>
        /// Posts the order id to api/Ordenes/copiarCotizacion and reads back the new quote. A
        /// non-success status is turned into an exception so that a single catch shows one error
        /// alert. The finally block always clears Loading and cancelarautorizado. On success, a
        /// cart-empty event for the session is published and a success dialog offers to move on.
        /// </summary>
        private async Task CopiarCotizacionAsync(SweetAlertResult result)
        {
            if (!result.IsConfirmed) return;
            // cancelarautorizado is raised only while the copy runs, and finally puts it back to
            // false.
            cancelarautorizado = true;

            Loading = true;
            try
            {
                var response = await Http.PostAsJsonAsync(
                    "api/Ordenes/copiarCotizacion",
                    ProveedorEstado.Orden.OrdenId);

                // The thrown exception carries no server text. Its only purpose is to route the
                // failure into the catch below.
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException("No se pudo copiar la cotización.");
                }

                var cotizacion = await response.Content.ReadFromJsonAsync<Orden>();
                // The discard starts the event without waiting for it, so its asynchronous
                // failures never reach the catch below or delay the success dialog.
                _ = ClientAppEvents.PublishCarritoVacioAsync(bitacora.sessionId);

                // The success text names the new quote's folio and the current order's folio, so
                // staff can tell which record they are looking at.
                await SweetAlertService.FireAsync(new SweetAlertOptions
                {
                    Icon = SweetAlertIcon.success,
                    Title = "Cotización copiada",
                    Text = $"{cotizacion.FolioCotizacion} fue creada a partir de {ProveedorEstado.Orden.FolioOrden}. Ahora ya es independiente; esta orden sigue intacta.",
                    ConfirmButtonText = "Ir a la cotización"
                })
                .BindSweetAlertAction(DespuesDeCopiarCotizacionAsync);
            }
            catch
            {
                await SweetAlertService.FireAsync(
                    "No se pudo copiar",
                    "No fue posible crear la nueva cotización. Intente nuevamente.",
                    SweetAlertIcon.error);
            }
            finally
            {
                Loading = false;
                cancelarautorizado = false;
            }
        }

        /// <summary>
        /// The dialog result is ignored, so closing the success dialog always moves to the
        /// detalles-total route.
        /// </summary>
        private Task DespuesDeCopiarCotizacionAsync(SweetAlertResult _)
        {
            navigationManager.NavigateTo("detalles-total");
            return Task.CompletedTask;
        }
#endif
        // Cancellation built in DetallesOrden.ContratosYCancelacion.razor.cs (CancelarOrden).
#if false
        /// <summary>
        /// Raises cancelarautorizado and reloads the order, so the cancelled state and reason shown
        /// afterwards come from the server.
        /// </summary>
        async Task RefreshoCancel()
        {
            cancelarautorizado = true;
            await recargarOrden();
        }
#endif

        /// <summary>
        /// Set by the copy and cancel flows. CopiarCotizacionAsync lowers it in finally, while the
        /// cancel path leaves it raised.
        /// </summary>
        bool cancelarautorizado = false;

        // Repeat of the copy built in DetallesOrden.razor.cs.
#if false
        private bool VerModalCancelarOrden;
#endif
        // Repeat of the copy built in DetallesOrden.ContratosYCancelacion.razor.cs.
#if false
        /// <summary>
        /// Reason text bound to the cancel modal's textarea. It is filled from the order's existing
        /// reason when the modal opens, and emptied when the modal closes or after a successful
        /// cancellation.
        /// </summary>
        private string MotivoCancelacion = string.Empty;
#endif

        // Repeat of the copy built in DetallesOrden.ContratosYCancelacion.razor.cs.
#if false
        private void AbrirModalCancelarOrden()
        {
            // A null reason on the order becomes an empty string so that the textarea binding
            // never receives null.
            MotivoCancelacion = ProveedorEstado.Orden.MotivoCancelacion ?? string.Empty;
            VerModalCancelarOrden = true;
            StateHasChanged();
        }
#endif

        // Repeat of the copy built in DetallesOrden.ContratosYCancelacion.razor.cs.
#if false
        private void CerrarModalCancelarOrden()
        {
            VerModalCancelarOrden = false;
            MotivoCancelacion = string.Empty;
            StateHasChanged();
        }
#endif

        // Repeat of the copy built in DetallesOrden.ContratosYCancelacion.razor.cs.
#if false
        /// <summary>
        /// OK handler of the cancel modal. It hands off directly to SeguirCancelandoConGateAsync.
        /// </summary>
        private async Task CancelarOrden()
        {
            await SeguirCancelandoConGateAsync();
        }
#endif

        // Cancellation built in DetallesOrden.ContratosYCancelacion.razor.cs (CancelarOrden).
#if false
        /// <summary>
        /// Posts the cancellation to api/codigo/cancelarOrden, with the order id in the query and
        /// the body built by OrdenCancelada("user"). On success it closes the modal, clears the
        /// reason and reloads the order. On failure it shows the response body as a warning when
        /// that body is readable and not blank, and a generic message otherwise. The modal then
        /// stays open with the typed reason.
        /// </summary>
        private async Task SeguirCancelandoConGateAsync()
        {
            cancelarautorizado = true;
            var response = await Http.PostAsJsonAsync(
                $"api/codigo/cancelarOrden?id={ProveedorEstado.Orden.OrdenId}",
                OrdenCancelada("user"));
            if (response.IsSuccessStatusCode)
            {
                StateHasChanged();
                VerModalCancelarOrden = false;
                MotivoCancelacion = string.Empty;
                // Tras la baja se recarga el propio detalle de la orden.
                await RefreshoCancel();
            }
            else
            {
                string? mensaje = null;
                // Reading the body has its own empty catch, so a failed read still ends in the
                // generic message instead of an exception.
                try { mensaje = await response.Content.ReadAsStringAsync(); } catch { }
                await SweetAlertService.FireAsync("No se canceló", string.IsNullOrWhiteSpace(mensaje)
                    ? "El backend rechazó la cancelación." : mensaje, SweetAlertIcon.warning);
            }
        }
#endif

        /// <summary>
        /// Tooltip text shared by the re-tax option in the order's Acciones menu and the Re-tasar
        /// button on quotes.
        /// </summary>
        private const string TituloRetasar = "Volver a calcular los impuestos de cada línea desde la configuración actual del producto";

        /// <summary>
        /// A fixed en-US number format, so money shows a dollar sign and comma thousands whatever
        /// the browser culture is. For example, 1234.5 shows as $1,234.50.
        /// </summary>
        private static readonly NumberFormatInfo FormatoMoneda = new CultureInfo("en-US").NumberFormat;

        /// <summary>
        /// Formats with the currency specifier and the fixed format above, so every amount that
        /// goes through it looks the same on this page.
        /// </summary>
        private static string Moneda(decimal valor) => valor.ToString("C", FormatoMoneda);

        /// <summary>
        /// Wraps a string as a RenderFragment. AddContent treats it as text, so any markup
        /// characters in it are encoded rather than rendered.
        /// </summary>
        private static RenderFragment Contenido(string texto) => b => b.AddContent(0, texto);

        /// <summary>
        /// Reads the UUID from the timbre of the first complement. FirstOrDefault gives null for an
        /// empty Complemento list, so an invoice with no complement ends in a null dereference
        /// here.
        /// </summary>
        private static string UuidDe(Brimezo.Shared.Models.CFDI4.Comprobante comprobante) =>
            comprobante.Complemento.FirstOrDefault().TimbreFiscalDigital.UUID;

        /// <summary>
        /// Overloads for async and sync handlers. Creating the callback with this component as
        /// receiver makes Blazor re-render it once the handler completes, which is why most
        /// handlers here do not call StateHasChanged themselves.
        /// </summary>
        private EventCallback<MouseEventArgs> AlHacerClic(Func<Task> accion) =>
            EventCallback.Factory.Create<MouseEventArgs>(this, accion);

        private EventCallback<MouseEventArgs> AlHacerClic(Action accion) =>
            EventCallback.Factory.Create<MouseEventArgs>(this, accion);

        /// <summary>
        /// Used in place of Razor markup. When the order is loaded, the order view is drawn if
        /// EsDetalleOrden is set, otherwise the quote view is drawn for the two quote modalities,
        /// and any other modality gets no body. The six modals are emitted every time after the
        /// body and control their own visibility, so their flags work even when the order failed to
        /// load.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (ProveedorEstado.Orden != null)
            {
                if (EsDetalleOrden)
                {
                    RenderDetalleOrden(builder);
                }
                else if (ProveedorEstado.Orden.Modalidad == ModalidaddeEstado.CotizacionCompra
                    || ProveedorEstado.Orden.Modalidad == ModalidaddeEstado.CotizacionVenta)
                {
                    RenderDetalleCotizacion(builder);
                }
            }
            RenderModalUsoCfdi(builder);
            RenderModalConciliacion(builder);
            RenderModalDetalleContrato(builder);
            RenderModalPdf(builder);
            RenderModalCancelarOrden(builder);
            RenderModalRetasar(builder);
        }

        /// <summary>
        /// Draws the order view as a stack of cards. They cover the header with status and action
        /// menus, address and client data, the items with totals, and payments. They also cover the
        /// optional ledger statement, the optional contract list, the invoicing status and the
        /// invoices. Each top-level card has its own fixed sequence number, so Blazor can diff
        /// cards that appear or vanish between renders.
        /// </summary>
        private void RenderDetalleOrden(RenderTreeBuilder builder)
        {
            var orden = ProveedorEstado.Orden;

            // The numbers passed to the helpers are sequence numbers for the render-tree diff, not
            // layout values. They must stay constant for each call site, and every helper starts
            // its own numbering inside a region.
            AgregarBloque<Card>(builder, 0, "card mb-3 order-mobile-page", b2 =>
            {
                AgregarFondoTarjeta(b2, 3);
                AgregarBloque<CardCabecera>(b2, 8, "card-header", b3 =>
                {
                    b3.OpenElement(11, "div");
                    b3.AddAttribute(12, "class", "form-row");

                    b3.OpenElement(13, "div");
                    b3.AddAttribute(14, "class", "col-sm-4");
                    b3.OpenElement(15, "div");
                    b3.AddAttribute(16, "class", "form-group");
                    AgregarTexto(b3, 17, Typo.h5, null, b4 =>
                    {
                        b4.AddContent(20, "Detalle de Orden: #");
                        b4.AddContent(21, orden.FolioOrden);
                    });
                    // The order date uses a fixed month-first pattern with a 12-hour clock,
                    // independent of the culture used elsewhere.
                    AgregarTexto(b3, 23, Typo.body2, "fs--1", Contenido(orden.FechaOrden.Value.ToString("MM/dd/yyyy h:mm tt")));
                    // A cancelled order shows only the cancelled chip and, when present, its
                    // reason. The debt and operation rows appear only for orders that are not
                    // cancelled.
                    if (orden.Cancelada)
                    {
                        b3.OpenElement(28, "div");
                        AgregarTexto(b3, 29, Typo.strong, "mr-2", Contenido("Estado:"));
                        AgregarChip(b3, 35, "badge badge-pill badge-soft-danger fs--2", "fas fa-times ml-1", "Orden Cancelada");
                        b3.CloseElement();
                        if (!string.IsNullOrWhiteSpace(orden.MotivoCancelacion))
                        {
                            AgregarTexto(b3, 39, Typo.body2, "fs--1", Contenido(orden.MotivoCancelacion));
                        }
                    }
                    else
                    {
                        b3.OpenElement(44, "div");
                        AgregarTexto(b3, 45, Typo.strong, "mr-2", Contenido("Adeudo:"));
                        // A pending debt of zero or below, meaning paid or overpaid, gets the
                        // success colour, and a positive debt gets the danger colour. Both chips
                        // use the same check icon.
                        if (orden.AdeudoPendiente <= decimal.Zero)
                        {
                            AgregarChip(b3, 50, "badge badge-pill badge-soft-success fs--2", "fas fa-check ml-1", null, Contenido(Moneda(orden.AdeudoPendiente)));
                        }
                        else
                        {
                            AgregarChip(b3, 55, "badge badge-pill badge-soft-danger fs--2", "fas fa-check ml-1", null, Contenido(Moneda(orden.AdeudoPendiente)));
                        }
                        b3.CloseElement();
                        b3.OpenElement(61, "div");
                        b3.AddAttribute(62, "class", "mt-1");
                        AgregarTexto(b3, 63, Typo.strong, "mr-2", Contenido("Operación:"));
                        // Purchase orders show their purchase status, and all others show their
                        // fulfilment status. Each has its own class and text helpers.
                        if (EsCompra(orden))
                        {
                            AgregarChip(b3, 68, ClaseEstadoCompra(orden.EstadoCompra), "fas fa-truck-loading ml-1", TextoEstadoCompra(orden.EstadoCompra));
                        }
                        else
                        {
                            AgregarChip(b3, 72, ClaseEstadoOperativo(orden.EstadoCumplimiento), "fas fa-box ml-1", TextoEstadoOperativo(orden.EstadoCumplimiento));
                        }
                        b3.CloseElement();
                    }
                    b3.CloseElement();
                    b3.CloseElement();

                    b3.OpenElement(77, "div");
                    b3.AddAttribute(78, "class", "col-sm-2");
                    b3.OpenElement(79, "div");
                    b3.AddAttribute(80, "class", "form-group");
                    // The dropdown header gets a PRUEBAS badge when stamping is in test mode, so
                    // staff can see before invoicing that the result will not be real.
                    AgregarDesplegable(b3, 81, "btn btn-sm btn-secondary", b4 =>
                    {
                        b4.AddContent(84, "Facturación");
                        // A null AmbienteTimbrado counts as not being in test mode, for both the
                        // badge and the option label.
                        if (AmbienteTimbrado?.Pruebas ?? false)
                        {
                            b4.AddMarkupContent(85, "<span class=\"badge badge-warning ml-1\">PRUEBAS</span>");
                        }
                    }, b4 =>
                    {
                        var cliente = ProveedorEstado.Orden.Cliente;
                        // The invoice option exists only for clients of type Cliente outside the
                        // NotaDeVenta modality. NotaDeVenta clients get a muted note instead, and
                        // other client types see neither.
                        if (cliente.ClienteProveedor == ClienteProveedor.Cliente && cliente.ModalidadFacturacion != ModalidadFacturacionCliente.NotaDeVenta)
                        {
                            AgregarOpcion(b4, 87, AlHacerClic(Facturar), Contenido((AmbienteTimbrado?.Pruebas ?? false) ? "Facturar en PRUEBAS" : "Facturar"));
                        }
                        else if (cliente.ClienteProveedor == ClienteProveedor.Cliente)
                        {
                            b4.AddMarkupContent(91, "<span class=\"dropdown-item-text text-muted\">Cliente con nota de venta</span>");
                        }
                        // The quote PDF download is offered to every client type.
                        AgregarOpcion(b4, 92, AlHacerClic(() => DescargarPDF(ProveedorEstado.Orden.OrdenId)), Contenido(" Descargar Cotización"));
                    });
                    b3.CloseElement();
                    b3.CloseElement();

                    b3.OpenElement(97, "div");
                    b3.AddAttribute(98, "class", "col-sm-2");
                    b3.OpenElement(99, "div");
                    b3.AddAttribute(100, "class", "form-group");
                    // The Conciliar menu groups the contract actions. Its middle entry has no
                    // click handler and is drawn with no action.
                    AgregarDesplegable(b3, 101, "btn btn-sm btn-secondary", Contenido("Conciliar"), b4 =>
                    {
                        AgregarOpcion(b4, 106, AlHacerClic(ConciliarContrato), Contenido("Conciliar Contrato"));
                        AgregarOpcion(b4, 111, null, Contenido("Conciliar a Orden Compra"));
                        AgregarOpcion(b4, 115, AlHacerClic(VerContratosConciliados), Contenido("Ver Contratos Conciliados"));
                    });
                    b3.CloseElement();
                    b3.CloseElement();

                    b3.OpenElement(120, "div");
                    b3.AddAttribute(121, "class", "col-sm-2");
                    b3.OpenElement(122, "div");
                    b3.AddAttribute(123, "class", "form-group");
                    AgregarDesplegable(b3, 124, "btn btn-sm btn-secondary", Contenido("Acciones"), b4 =>
                    {
                        var actual = ProveedorEstado.Orden;
                        AgregarOpcion(b4, 129, AlHacerClic(ConfirmarCopiarOrdenACotizacion), Contenido("Copiar a Nueva Cotización"));
                        // Returning to a quote needs an accepted order that PuedeDeshacerOrden
                        // allows, that is not cancelled, and that has no FacturaId.
                        if (actual.Aceptada && PuedeDeshacerOrden(actual) && !actual.Cancelada && !actual.FacturaId.HasValue)
                        {
                            AgregarOpcion(b4, 133, AlHacerClic(ConfirmarRegresarACotizacion), Contenido("Regresar a Cotización"));
                        }
                        // Re-tax is hidden for cancelled orders, matching the quote header, which
                        // hides its Re-tasar button the same way.
                        if (!actual.Cancelada)
                        {
                            AgregarOpcion(b4, 137, AlHacerClic(AbrirModalRetasar), Contenido("Re-tasar Impuestos"), titulo: TituloRetasar);
                        }
                        // Cancel is offered whenever PuedeDeshacerOrden allows it, without looking
                        // at the cancelled flag.
                        if (PuedeDeshacerOrden(actual))
                        {
                            AgregarOpcion(b4, 142, AlHacerClic(AbrirModalCancelarOrden), Contenido("Cancelar Orden"));
                        }
                    });
                    b3.CloseElement();
                    b3.CloseElement();

                    b3.OpenElement(147, "div");
                    b3.AddAttribute(148, "class", "col-sm-2");
                    b3.OpenElement(149, "div");
                    b3.AddAttribute(150, "class", "form-group");
                    AgregarBotonEnlace(b3, 151, "btn btn-sm btn-falcon-default", AlHacerClic(Regresar), "fas fa-arrow-left", "shrink-3", "Regresar");
                    b3.CloseElement();
                    b3.CloseElement();

                    b3.CloseElement();
                });
            });

            // Second card: shipping address, promised and authorised dates, the payment method
            // key, client contact data, and payment state.
            AgregarBloque<Card>(builder, 165, "card mb-3", b2 =>
                AgregarBloque<CardContenido>(b2, 168, "card-body", b3 =>
                {
                    b3.OpenElement(171, "div");
                    b3.AddAttribute(172, "class", "row");

                    b3.OpenElement(173, "div");
                    b3.AddAttribute(174, "class", "col-lg-4");
                    AgregarTexto(b3, 175, Typo.h5, "mb-3 fs-0", Contenido("Dirección de Envio"));
                    AgregarDireccion(b3, 181, "No hay dirección de entrega");
                    // Dates without a value show a fallback text instead of failing. Dates with a
                    // value use a day, short month and year pattern.
                    AgregarDato(b3, 190, "Promesa de Entrega:", b4 =>
                    {
                        b4.OpenComponent<Enlace>(0);
                        b4.AddComponentParameter(1, "Href", "#");
                        b4.CloseComponent();
                        b4.AddContent(2, orden.FechaEntrega.HasValue ? orden.FechaEntrega.Value.ToString("dd MMM yyyy") : "No hay fecha de entrega");
                    });
                    AgregarDato(b3, 203, "Fecha de Autorización:", b4 =>
                        b4.AddContent(0, orden.FechaAutorizacion.HasValue ? orden.FechaAutorizacion.Value.ToString("dd MMM yyyy") : "No hay fecha de autorización"));
                    AgregarMetodoDePago(b3, 214);
                    b3.CloseElement();

                    b3.OpenElement(220, "div");
                    b3.AddAttribute(221, "class", "col-lg-4");
                    AgregarTexto(b3, 222, Typo.h5, "mb-3 fs-0", Contenido("Cliente"));
                    AgregarTexto(b3, 228, Typo.h6, "mb-2", Contenido(orden.Cliente.Nombre));
                    AgregarEmailCliente(b3, 234);
                    AgregarTelefonoComprador(b3, 249);
                    AgregarCelularComprador(b3, 263, "Celular:");
                    b3.CloseElement();

                    b3.OpenElement(277, "div");
                    b3.AddAttribute(278, "class", "col-lg-4");
                    AgregarTexto(b3, 279, Typo.h5, "mb-3 fs-0", Contenido("Método de pago"));
                    b3.OpenElement(285, "div");
                    // Paid orders show a resend button with no handler. Unpaid ones show a pending
                    // chip and a Registrar link that opens the payment page for this order.
                    if (orden.OrdenPagada)
                    {
                        AgregarBotonEnlace(b3, 286, "btn btn-falcon-default btn-sm", null, "fas fa-reply", "shrink-3 down-2", "Reenviar CEP");
                    }
                    else
                    {
                        AgregarChip(b3, 297, "badge badge-pill badge-soft-secondary fs--2", "fas fa-ban ml-1", "Pago Pendiente");
                        AgregarBotonEnlace(b3, 302, "btn btn-falcon-default btn-sm", AlHacerClic(() => DetallesParaPago(ProveedorEstado.Orden.OrdenId)), "fas fa-plus", "shrink-3 down-2", "Registrar");
                    }
                    b3.CloseElement();
                    b3.AddMarkupContent(314, "<br>");
                    if (orden.OrdenPagada)
                    {
                        // ultimaFecha ends up as the date of the last payment in list order, which
                        // is not necessarily the latest date. It stays empty when the list has no
                        // payments.
                        string ultimaFecha = "";
                        b3.OpenElement(315, "div");
                        b3.AddAttribute(316, "class", "media");
                        b3.OpenComponent<Imagen>(317);
                        b3.AddComponentParameter(318, "Class", "mr-3");
                        b3.AddComponentParameter(319, "Src", "../assets/img/icons/bancomer.ico");
                        b3.AddComponentParameter(320, "width", "40");
                        b3.AddComponentParameter(321, "Alt", "");
                        b3.CloseComponent();
                        b3.OpenElement(323, "div");
                        b3.AddAttribute(324, "class", "media-body");
                        AgregarTexto(b3, 325, Typo.h6, "mb-0", Contenido(orden.Cliente.Nombre));
                        AgregarTexto(b3, 331, Typo.body2, "mb-0 fs--1", Contenido("**** **** **** 9809"));
                        AgregarTexto(b3, 337, Typo.body2, "mb-0 fs--1", b4 =>
                        {
                            foreach (DetallePago pago in orden.ListaDePagos)
                            {
                                ultimaFecha = pago.Pago.FechaPago.Value.ToString("dd MMM yyyy");
                            }
                            AgregarTexto(b4, 0, Typo.strong, null, b5 =>
                            {
                                b5.AddContent(0, "Fecha de Pago: ");
                                b5.AddContent(1, ultimaFecha);
                            });
                        });
                        b3.AddMarkupContent(346, "<br>");
                        // The label is passed as plain content instead of through Texto, so it
                        // stays visible on small screens.
                        AgregarBotonEnlace(b3, 347, "btn btn-falcon-default btn-sm", AlHacerClic(VerPagos), "fas fa-eye", "shrink-3 down-2", "Ver Pagos", etiquetaEnTexto: false);
                        b3.CloseElement();
                        b3.CloseElement();
                    }
                    b3.CloseElement();

                    b3.CloseElement();
                }));

            if (ProveedorEstado != null)
            {
                AgregarBloque<Card>(builder, 358, "card mb-3", b2 =>
                    AgregarBloque<CardContenido>(b2, 361, "card-body", b3 =>
                    {
                        b3.OpenElement(364, "div");
                        b3.AddAttribute(365, "class", "table-responsive fs--1");
                        b3.OpenElement(366, "table");
                        b3.AddAttribute(367, "class", "table table-striped border-bottom");
                        b3.AddMarkupContent(368, "<thead class=\"bg-200 text-900\"><tr><th class=\"border-0 text-center\">#</th>"
                            + "<th class=\"border-0\">Productos</th><th class=\"border-0 text-center\">Cantidad</th>"
                            + "<th class=\"border-0 text-right\">Precio</th><th class=\"border-0 text-right\">Sub-total</th>"
                            + "<th class=\"border-0 text-right\">Impuestos</th><th class=\"border-0 text-right\">Total</th></tr></thead>");
                        b3.OpenElement(369, "tbody");
                        // Rows are numbered by list position starting at 1, unlike the quote view,
                        // which sorts by and shows NumeroDeLinea.
                        foreach (var fila in orden.Carrito.Articulos.Select((value, i) => new { i, value }))
                        {
                            var articulo = fila.value;
                            b3.OpenElement(370, "tr");
                            AgregarCelda(b3, 371, "align-middle text-center", fila.i + 1);
                            AgregarCeldaProducto(b3, 375, articulo);
                            AgregarCelda(b3, 385, "align-middle text-center", articulo.Cantidad);
                            // When the product has a discount, the unit-price column shows the
                            // product's Costo instead of the line's pre-tax price.
                            AgregarCelda(b3, 389, "align-middle text-right", articulo.Producto.Descuento > decimal.Zero
                                ? Moneda(articulo.Producto.Costo)
                                : Moneda(articulo.PrecioSinImpuestos));
                            AgregarCelda(b3, 394, "align-middle text-right", Moneda(articulo.SubTotal));
                            AgregarCelda(b3, 398, "align-middle text-right", Moneda(articulo.Impuestos));
                            AgregarCelda(b3, 402, "align-middle text-right", Moneda(articulo.Total));
                            b3.CloseElement();
                        }
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.CloseElement();
                        // The totals come from the cart's stored Subtotal, Impuestos and Total
                        // rather than from adding up the rows drawn above.
                        AgregarTablaTotales(b3, 406,
                            ("Subtotal:", Moneda(orden.Carrito.Subtotal), false),
                            ("Impuestos:", Moneda(orden.Carrito.Impuestos), false),
                            ("Total:", Moneda(orden.Carrito.Total), true));
                    }));
            }

            // Payments card. Its header button starts stamping of payments, and its table lists
            // each DetallePago of the order.
            AgregarBloque<Card>(builder, 430, "card mb-3", b2 =>
            {
                AgregarBloque<CardCabecera>(b2, 433, "card-header", b3 =>
                {
                    AgregarTexto(b3, 436, Typo.h5, null, Contenido("Pagos Recibidos"));
                    var cliente = ProveedorEstado.Orden.Cliente;
                    // The Timbrar button follows the same client rule as the Facturar menu option:
                    // only Cliente-type clients outside NotaDeVenta.
                    if (cliente.ClienteProveedor == ClienteProveedor.Cliente && cliente.ModalidadFacturacion != ModalidadFacturacionCliente.NotaDeVenta)
                    {
                        AgregarBotonEnlace(b3, 440, "btn btn-falcon-default btn-sm", AlHacerClic(FacturarPagos), "fas fa-eye", "shrink-3 down-2", "Timbrar", etiquetaEnTexto: false);
                    }
                });
                AgregarBloque<CardContenido>(b2, 452, "card-body", b3 =>
                {
                    b3.OpenElement(455, "div");
                    b3.AddAttribute(456, "class", "table-responsive fs--1");
                    b3.OpenElement(457, "table");
                    b3.AddAttribute(458, "class", "table table-striped border-bottom");
                    b3.AddMarkupContent(459, "<thead class=\"bg-200 text-900\"><tr><th class=\"border-0 text-center\">Fecha de Pago</th>"
                        + "<th class=\"border-0\">Cliente</th><th class=\"border-0 text-right\">Folio Pago</th>"
                        + "<th class=\"border-0 text-right\">Importe Pagado</th><th class=\"border-0 text-right\">Cuenta Bancaría</th>"
                        + "<th class=\"border-0 text-right\">Pago por</th></tr></thead>");
                    b3.OpenElement(460, "tbody");
                    // Rows come from the order's payment list, and the total below sums
                    // ImportePagado over that same list. For example, payments of 300 and 200 give
                    // $500.00.
                    foreach (DetallePago pago in orden.ListaDePagos)
                    {
                        b3.OpenElement(461, "tr");
                        AgregarCelda(b3, 462, "align-middle text-center", pago.Pago.FechaPago.Value.ToString("MM/dd/yyyy h:mm tt"));
                        b3.OpenElement(466, "td");
                        b3.AddAttribute(467, "class", "align-middle");
                        AgregarTexto(b3, 468, Typo.h6, "mb-0 text-nowrap", Contenido(orden.Cliente.Nombre));
                        b3.CloseElement();
                        AgregarCelda(b3, 474, "align-middle text-right", pago.Pago.FolioPago);
                        AgregarCelda(b3, 478, "align-middle text-right", Moneda(pago.ImportePagado));
                        // A payment without a bank account gives an empty cell, because
                        // AgregarCelda renders null content as nothing.
                        AgregarCelda(b3, 482, "align-middle text-right", pago.Pago.CuentasBancarias != null ? pago.Pago.CuentasBancarias.Nombre : null);
                        AgregarCelda(b3, 486, "align-middle text-right", pago.Pago.ModalidaddePago);
                        b3.CloseElement();
                    }
                    b3.CloseElement();
                    b3.CloseElement();
                    b3.CloseElement();
                    AgregarTablaTotales(b3, 490, ("Total:", Moneda(orden.ListaDePagos.Sum(x => x.ImportePagado)), true));
                });
            });

            // The ledger card needs a loaded statement that is active and has at least one
            // movement. Otherwise nothing is drawn.
            if (EstadoCuentaContable != null && EstadoCuentaContable.Activa && EstadoCuentaContable.Movimientos.Count > 0)
            {
                AgregarBloque<Card>(builder, 502, "card mb-3", b2 =>
                {
                    AgregarBloque<CardCabecera>(b2, 505, "card-header", b3 =>
                    {
                        b3.OpenElement(508, "div");
                        b3.AddAttribute(509, "class", "row align-items-center");
                        b3.OpenElement(510, "div");
                        b3.AddAttribute(511, "class", "col");
                        AgregarTexto(b3, 512, Typo.h5, "mb-0", Contenido("Estado de cuenta contable"));
                        AgregarTexto(b3, 518, Typo.body2, "text-500 mb-0", Contenido("Pólizas generadas por el motor para esta orden (libro mayor)"));
                        b3.CloseElement();
                        b3.OpenElement(524, "div");
                        b3.AddAttribute(525, "class", "col-auto");
                        b3.OpenElement(526, "span");
                        b3.AddAttribute(527, "class", "badge badge-soft-primary mr-1");
                        b3.AddContent(528, "Adeudo contable: ");
                        b3.AddContent(529, Moneda(EstadoCuentaContable.AdeudoContable));
                        b3.CloseElement();
                        // The advances badge appears only for a positive balance, while the debt
                        // badge is always shown.
                        if (EstadoCuentaContable.SaldoAnticipos > decimal.Zero)
                        {
                            b3.OpenElement(530, "span");
                            b3.AddAttribute(531, "class", "badge badge-soft-info");
                            b3.AddContent(532, "Anticipos: ");
                            b3.AddContent(533, Moneda(EstadoCuentaContable.SaldoAnticipos));
                            b3.CloseElement();
                        }
                        b3.CloseElement();
                        b3.CloseElement();
                    });
                    AgregarBloque<CardContenido>(b2, 535, "card-body", b3 =>
                    {
                        b3.OpenElement(538, "div");
                        b3.AddAttribute(539, "class", "table-responsive fs--1");
                        b3.OpenElement(540, "table");
                        b3.AddAttribute(541, "class", "table table-striped border-bottom");
                        b3.AddMarkupContent(542, "<thead class=\"bg-200 text-900\"><tr><th>Fecha</th><th class=\"text-right\">Póliza</th>"
                            + "<th>Origen</th><th>Cuenta</th><th class=\"text-right\">Cargo</th><th class=\"text-right\">Abono</th></tr></thead>");
                        b3.OpenElement(543, "tbody");
                        foreach (Brimezo.Shared.DTOs.MovimientoContableOrdenDTO movimiento in EstadoCuentaContable.Movimientos)
                        {
                            b3.OpenElement(544, "tr");
                            // A movement without a date gives an empty cell instead of a formatted
                            // date.
                            AgregarCelda(b3, 545, "align-middle", movimiento.Fecha?.ToString("MM/dd/yyyy") ?? string.Empty);
                            AgregarCelda(b3, 549, "align-middle text-right", movimiento.NumeroPoliza);
                            AgregarCelda(b3, 553, "align-middle", movimiento.Origen);
                            b3.OpenElement(557, "td");
                            b3.AddAttribute(558, "class", "align-middle");
                            // Account numbers are decimals shown with two to four decimals: 1105.1
                            // shows as 1105.10, and 1105.125 as 1105.125.
                            b3.AddContent(559, movimiento.CuentaNumero.ToString("0.00##"));
                            b3.AddMarkupContent(560, " — ");
                            b3.AddContent(561, movimiento.CuentaNombre);
                            b3.CloseElement();
                            // Zero amounts are left blank, so each row shows only its charge or
                            // only its credit.
                            AgregarCelda(b3, 563, "align-middle text-right", movimiento.Cargo != decimal.Zero ? Moneda(movimiento.Cargo) : string.Empty);
                            AgregarCelda(b3, 567, "align-middle text-right", movimiento.Abono != decimal.Zero ? Moneda(movimiento.Abono) : string.Empty);
                            b3.CloseElement();
                        }
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.CloseElement();
                    });
                });
            }

            // Drawn only after the user asks to view contracts and while the list is not null. The
            // list was filled on the first render from the paged endpoint.
            if (Ver_Contratos && ListaContratosdelaOrden != null)
            {
                AgregarBloque<Card>(builder, 570, "card mb-3", b2 =>
                {
                    // The header component gets a Nuevo action that points to the crear-contratos
                    // route.
                    b2.OpenComponent<CardCabeceraAcciones>(573);
                    b2.AddComponentParameter(574, "Titulo", "Contratos");
                    b2.AddComponentParameter(575, "AccionesTablaBtn", CardCabeceraAcciones.AccionesTabla.Nuevo);
                    b2.AddComponentParameter(576, "Url", "crear-contratos");
                    b2.CloseComponent();
                    AgregarBloque<CardContenido>(b2, 578, "card-body p-0", b3 =>
                    {
                        b3.OpenElement(581, "div");
                        b3.AddAttribute(582, "class", "table-responsive fs--1");
                        b3.OpenElement(583, "table");
                        b3.AddAttribute(584, "class", "table table-striped border-bottom");
                        b3.AddMarkupContent(585, "<thead class=\"bg-200 text-900\"><tr><th class=\"sort pr-1 align-middle\">Nombre</th>"
                            + "<th class=\"sort pr-1 align-middle\">Descripción</th><th class=\"sort pr-1 align-middle\">Inicio de Contrato</th>"
                            + "<th class=\"sort pr-1 align-middle\">Termino de Contrato</th><th class=\"sort pr-1 align-middle\">Tipo de Contrato</th>"
                            + "<th class=\"sort pr-1 align-middle\">Duración de Contrato</th><th class=\"sort pr-1 align-middle\">Primer día de Corte</th>"
                            + "<th class=\"sort pr-1 align-middle\">Último día de Corte</th><th class=\"sort pr-1 align-middle\">Activo</th>"
                            + "<th class=\"sort pr-1 align-middle\">Importe</th><th class=\"no-sort\"></th></tr></thead>");
                        b3.OpenElement(586, "tbody");
                        foreach (Contrato contrato in ListaContratosdelaOrden)
                        {
                            b3.OpenElement(587, "tr");
                            b3.OpenElement(588, "td");
                            b3.AddAttribute(589, "class", "align-middle");
                            b3.OpenComponent<Texto>(590);
                            b3.AddComponentParameter(591, "Typo", Typo.normal);
                            b3.AddComponentParameter(592, "Class", "text-primary");
                            // The name acts as a link: clicking it opens the contract detail modal
                            // through VerDetalledelContrato with that contract's id.
                            b3.AddComponentParameter(593, "onclick", AlHacerClic(() => VerDetalledelContrato(contrato.ContratoId)));
                            b3.AddAttribute(594, "ChildContent", Contenido(contrato.Nombre));
                            b3.CloseComponent();
                            b3.CloseElement();
                            AgregarCelda(b3, 597, "align-middle", contrato.Descripcion);
                            // The start date and both cut-off dates are read with Value, so these
                            // columns expect each contract to have those dates.
                            AgregarCelda(b3, 601, "align-middle", contrato.Inicio_del_Contrato.Value.ToString("MM/dd/yyyy"));
                            if (contrato.Fin_del_Contrato.HasValue)
                            {
                                AgregarCelda(b3, 604, "align-middle", contrato.Fin_del_Contrato.Value.ToString("MM/dd/yyyy"));
                            }
                            else
                            {
                                b3.AddMarkupContent(607, "<br>");
                                b3.AddContent(608, "Aun no tiene fecha");
                            }
                            AgregarCelda(b3, 609, "align-middle", contrato.TipodeContrato);
                            AgregarCelda(b3, 613, "align-middle", contrato.DuraciondeContrato);
                            b3.OpenElement(617, "td");
                            b3.AddAttribute(618, "class", "align-middle");
                            AgregarTexto(b3, 619, Typo.normal, "text-success", Contenido(contrato.PrimerDia_de_Corte.Value.ToString("MM/dd/yyyy")));
                            b3.CloseElement();
                            b3.OpenElement(625, "td");
                            b3.AddAttribute(626, "class", "align-middle");
                            AgregarTexto(b3, 627, Typo.normal, "text-primary", Contenido(contrato.UltimoDia_de_Corte.Value.ToString("MM/dd/yyyy")));
                            b3.CloseElement();
                            b3.OpenElement(633, "td");
                            b3.AddAttribute(634, "class", "align-middle");
                            if (contrato.Activo)
                            {
                                AgregarChip(b3, 635, "badge badge rounded-capsule d-block badge-soft-success", "ml-1 fas fa-check", "Activo");
                            }
                            else
                            {
                                AgregarChip(b3, 639, "badge badge rounded-capsule d-block badge-soft-secondary", "ml-1 fas fa-times", "No Activo");
                            }
                            b3.CloseElement();
                            AgregarCelda(b3, 644, "align-middle", Moneda(contrato.Importe));
                            b3.OpenElement(648, "td");
                            b3.AddAttribute(649, "class", "py-2 align-middle white-space-nowrap");
                            AgregarDesplegable(b3, 650, "btn btn-link text-600 btn-sm btn-reveal mr-3", IconoMenu(), b4 =>
                            {
                                AgregarOpcion(b4, 658, AlHacerClic(() => VerDetalledelContrato(contrato.ContratoId)), Contenido("Ver Detalle"));
                                // Editar navigates through an href built from the contract id and
                                // has no click handler.
                                AgregarOpcion(b4, 663, null, Contenido("Editar"), href: "editar-contrato/" + contrato.ContratoId.ToString());
                            }, "dropdown text-sans-serif", "dropdown-menu dropdown-menu-right border py-0");
                            b3.CloseElement();
                            b3.CloseElement();
                        }
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.CloseElement();
                        // Subtotal sums Importe and Total sums Importe_con_Impuesto over the
                        // contracts of the current page only.
                        AgregarTablaTotales(b3, 668,
                            ("SubTotal:", Moneda(ListaContratosdelaOrden.Sum(x => x.Importe)), true),
                            ("Total:", Moneda(ListaContratosdelaOrden.Sum(x => x.Importe_con_Impuesto)), true));
                    });
                    // This pager and the one under the invoices read and change the same
                    // paginaActual and paginasTotales.
                    AgregarPiePaginacion(b2, 688);
                });
            }

            // The invoicing status card is drawn while SolicitudActual is set. Its close button,
            // offered only in the Completada and Error states, clears it.
            if (SolicitudActual != null)
            {
                AgregarBloque<Card>(builder, 695, "card mb-3", b2 =>
                {
                    AgregarBloque<CardCabecera>(b2, 698, "card-header", b3 =>
                    {
                        b3.OpenElement(701, "div");
                        b3.AddAttribute(702, "class", "d-flex align-items-center justify-content-between");
                        AgregarTexto(b3, 703, Typo.h5, "mb-0", Contenido("Estado de Facturación"));
                        if (SolicitudActual.Estatus == EstadoFacturacion.Exitoso || SolicitudActual.Estatus == EstadoFacturacion.ErrorFacturacion)
                        {
                            b3.OpenComponent<Boton>(708);
                            b3.AddComponentParameter(709, "Class", "btn btn-sm btn-falcon-default");
                            b3.AddComponentParameter(710, "ButtonType", ButtonType.Button);
                            // Clearing SolicitudActual through an EventCallback triggers a
                            // re-render, which removes the card.
                            b3.AddComponentParameter(711, "onclick", AlHacerClic(() => { SolicitudActual = null; }));
                            b3.AddAttribute(712, "ChildContent", (RenderFragment)(b4 => AgregarIcono(b4, 0, "fas fa-times")));
                            b3.CloseComponent();
                        }
                        b3.CloseElement();
                    });
                    AgregarBloque<CardContenido>(b2, 716, "card-body py-4", b3 =>
                    {
                        b3.OpenElement(719, "div");
                        b3.AddAttribute(720, "class", "text-center mb-3");
                        // The chosen CFDI usage is shown only when the request carries one.
                        if (!string.IsNullOrWhiteSpace(SolicitudActual.UsoCfdi))
                        {
                            AgregarTexto(b3, 721, Typo.body2, "text-600 mb-2", b4 =>
                            {
                                b4.AddContent(0, "Uso CFDI: ");
                                b4.AddContent(1, SolicitudActual.UsoCfdi);
                            });
                        }
                        // Each status has its own view: a spinner with a waiting text for
                        // Pendiente and Procesando, a green icon for Completada, and a red icon
                        // with the server message for Error.
                        if (SolicitudActual.Estatus == EstadoFacturacion.EnEspera)
                        {
                            AgregarProgreso(b3, 727);
                            AgregarTexto(b3, 730, Typo.h6, "mt-3", Contenido("En espera de procesamiento..."));
                        }
                        else if (SolicitudActual.Estatus == EstadoFacturacion.Facturando)
                        {
                            AgregarProgreso(b3, 735);
                            AgregarTexto(b3, 738, Typo.h6, "mt-3", Contenido("Timbrando con el SAT..."));
                        }
                        else if (SolicitudActual.Estatus == EstadoFacturacion.Exitoso)
                        {
                            AgregarIcono(b3, 743, "fas fa-check-circle text-success", estilo: "font-size:3rem");
                            AgregarTexto(b3, 747, Typo.h6, "text-success mt-3", Contenido("Factura generada exitosamente"));
                        }
                        else if (SolicitudActual.Estatus == EstadoFacturacion.ErrorFacturacion)
                        {
                            AgregarIcono(b3, 752, "fas fa-times-circle text-danger", estilo: "font-size:3rem");
                            AgregarTexto(b3, 756, Typo.h6, "text-danger mt-3", b4 =>
                            {
                                b4.AddContent(0, "Error: ");
                                b4.AddContent(1, SolicitudActual.MensajeError);
                            });
                        }
                        b3.CloseElement();
                        // The process log is shown only when it has entries, in a scrollable
                        // monospace box limited to 200 pixels in height.
                        if (SolicitudActual.Logs != null && SolicitudActual.Logs.Count > 0)
                        {
                            b3.OpenElement(762, "div");
                            b3.AddAttribute(763, "class", "mt-2");
                            b3.AddMarkupContent(764, "<small class=\"text-muted fw-bold\">Detalle del proceso:</small>");
                            b3.OpenElement(765, "div");
                            b3.AddAttribute(766, "style", "background:#f8f9fa;border:1px solid #dee2e6;border-radius:4px;padding:0.5rem 0.75rem;max-height:200px;overflow-y:auto;font-family:monospace;font-size:0.78rem;margin-top:4px;");
                            foreach (string registro in SolicitudActual.Logs)
                            {
                                b3.OpenElement(767, "div");
                                // Log lines are coloured by marker: a line with the cross mark is
                                // red, a line with the check mark is green, and the rest are dark.
                                // The cross is tested first, so a line with both marks is red.
                                b3.AddAttribute(768, "class", registro.Contains("❌") ? "text-danger" : registro.Contains("✓") ? "text-success" : "text-dark");
                                b3.AddContent(769, registro);
                                b3.CloseElement();
                            }
                            b3.CloseElement();
                            b3.CloseElement();
                        }
                    });
                });
            }

            AgregarBloque<Card>(builder, 770, "card", b2 =>
            {
                AgregarBloque<CardCabecera>(b2, 773, "card-header", b3 =>
                    AgregarTexto(b3, 776, Typo.h5, "mb-0", Contenido("Facturas")));
                // While Facturas is null the card shows a placeholder and leaves the fragment, so
                // neither the table nor the pager is drawn.
                if (Facturas == null)
                {
                    AgregarTexto(b2, 781, Typo.h3, "mb-0", Contenido("No hay facturas o cargandolas "));
                    return;
                }
                AgregarBloque<CardContenido>(b2, 786, "card-body p-0", b3 =>
                {
                    b3.OpenElement(789, "div");
                    b3.AddAttribute(790, "class", "falcon-data-table table-responsive");
                    b3.OpenElement(791, "table");
                    b3.AddAttribute(792, "class", "table table-sm mb-0 table-striped table-dashboard fs--1 data-table border-bottom border-200");
                    b3.AddMarkupContent(793, "<thead class=\"bg-200 text-900\"><tr><th class=\"align-middle sort\">Fecha</th>"
                        + "<th class=\"align-middle sort\">Total</th><th class=\"align-middle sort\">Emisor RFC</th>"
                        + "<th class=\"align-middle sort\">Emisor Nombre</th><th class=\"align-middle sort\">Receptor RFC</th>"
                        + "<th class=\"align-middle sort\">Receptor Nombre</th><th class=\"align-middle sort\">Serie</th>"
                        + "<th class=\"align-middle sort\">Folio</th><th class=\"align-middle sort\">Efecto Comprobante</th>"
                        + "<th class=\"align-middle sort\">Estado Comprobante</th></tr></thead>");
                    b3.OpenElement(794, "tbody");
                    b3.AddAttribute(795, "id", "facturas");
                    foreach (Brimezo.Shared.Models.CFDI4.Comprobante item in Facturas)
                    {
                        b3.OpenElement(796, "tr");
                        b3.AddAttribute(797, "class", "btn-reveal-trigger");
                        // Dates show day, abbreviated month, year and a 24-hour clock followed by
                        // the AM/PM marker.
                        AgregarCelda(b3, 798, "py-2 align-middle", item.Fecha.ToString("dd-MMM-yyyy HH:mm:ss tt"));
                        AgregarCelda(b3, 802, "py-2 align-middle", Moneda(item.Total));
                        AgregarCelda(b3, 806, "py-2 align-middle", item.Emisor.Rfc);
                        AgregarCelda(b3, 810, "py-2 align-middle", item.Emisor.Nombre);
                        AgregarCelda(b3, 814, "py-2 align-middle", item.Receptor.Rfc);
                        AgregarCelda(b3, 818, "py-2 align-middle", item.Receptor.Nombre);
                        AgregarCelda(b3, 822, "py-2 align-middle", item.Serie);
                        AgregarCelda(b3, 826, "py-2 align-middle", item.Folio);
                        // The effect column shows TipoDeComprobante as it is. The status header
                        // above has no cell of its own, because the last cell holds the actions
                        // menu.
                        AgregarCelda(b3, 830, "py-2 align-middle", item.TipoDeComprobante);
                        b3.OpenElement(834, "td");
                        b3.AddAttribute(835, "class", "py-2 align-middle white-space-nowrap");
                        AgregarDesplegable(b3, 836, "btn btn-link text-600 btn-sm btn-reveal mr-3", IconoMenu(), b4 =>
                        {
                            // Each download parses the UUID when clicked and requests the file by
                            // type. Guid.Parse throws on an empty or malformed UUID.
                            AgregarOpcion(b4, 844, AlHacerClic(() => DescargarArchivo(Guid.Parse(UuidDe(item)), "pdf")), b5 =>
                            {
                                b5.OpenComponent<Imagen>(0);
                                b5.AddComponentParameter(1, "Src", "/Img/pdf.png");
                                b5.CloseComponent();
                            });
                            AgregarOpcion(b4, 850, AlHacerClic(() => DescargarArchivo(Guid.Parse(UuidDe(item)), "xml")), b5 =>
                            {
                                b5.OpenComponent<Imagen>(0);
                                b5.AddComponentParameter(1, "Src", "/Img/xml.png");
                                b5.CloseComponent();
                            });
                            // The detail entry navigates by href to the invoice detail route,
                            // using the UUID as a normalised Guid string.
                            AgregarOpcion(b4, 856, null, b5 =>
                            {
                                AgregarIcono(b5, 0, "fas fa-eye");
                                b5.AddContent(1, " Detalle de Factura ");
                            }, href: "factura-detalle/" + Guid.Parse(UuidDe(item)).ToString());
                            // Delete is offered only when EsFacturaDePruebas accepts the invoice
                            // series.
                            if (EsFacturaDePruebas(item.Serie))
                            {
                                AgregarOpcion(b4, 862, AlHacerClic(() => EliminarFacturaPruebas(UuidDe(item))), b5 =>
                                {
                                    AgregarIcono(b5, 0, "fas fa-trash text-danger");
                                    b5.AddContent(1, " Eliminar Factura ");
                                });
                            }
                        }, "dropdown text-sans-serif", "dropdown-menu dropdown-menu-right border py-0");
                        b3.CloseElement();
                        b3.CloseElement();
                    }
                    b3.CloseElement();
                    b3.CloseElement();
                    b3.CloseElement();
                });
                AgregarPiePaginacion(b2, 869);
            });
        }

        /// <summary>
        /// Draws the quote view: a header with its status and buttons, the address, due date and
        /// client data, and the item table with the cart totals.
        /// </summary>
        private void RenderDetalleCotizacion(RenderTreeBuilder builder)
        {
            var orden = ProveedorEstado.Orden;

            AgregarBloque<Card>(builder, 876, "card mb-3 order-mobile-page", b2 =>
            {
                AgregarFondoTarjeta(b2, 879);
                AgregarBloque<CardCabecera>(b2, 884, "card-header", b3 =>
                {
                    b3.OpenElement(887, "div");
                    b3.AddAttribute(888, "class", "row");

                    b3.OpenElement(889, "div");
                    b3.AddAttribute(890, "class", "col");
                    AgregarTexto(b3, 891, Typo.h5, null, b4 =>
                    {
                        b4.AddContent(894, "Detalle de Cotización: #");
                        b4.AddContent(895, orden.FolioCotizacion);
                    });
                    // The quote date is read with Value, so it expects FechaCotizacion to be set,
                    // and it uses the same month-first 12-hour pattern as the order view.
                    AgregarTexto(b3, 897, Typo.normal, "fs--1", Contenido(orden.FechaCotizacion.Value.ToString("MM/dd/yyyy h:mm tt")));
                    // Drafts show no status. A non-draft shows cancelled, accepted (worded as an
                    // issued purchase order for purchase quotes), or an accept switch handled by
                    // CheckChanged.
                    if (!orden.EsBorrador)
                    {
                        if (orden.Cancelada)
                        {
                            b3.OpenElement(902, "div");
                            AgregarTexto(b3, 903, Typo.strong, "mr-2", Contenido("Estado:"));
                            AgregarChip(b3, 909, "badge badge-pill badge-soft-danger fs--2", "fas fa-times ml-1", "Cotización Cancelada");
                            b3.CloseElement();
                        }
                        else if (orden.Aceptada)
                        {
                            b3.OpenElement(913, "div");
                            AgregarTexto(b3, 914, Typo.strong, "mr-2", Contenido("Estado:"));
                            AgregarChip(b3, 920, "badge badge-pill badge-soft-success fs--2", "fas fa-check ml-1",
                                EsCompra(orden) ? "Orden de compra emitida" : "Cotización aceptada");
                            b3.CloseElement();
                        }
                        else
                        {
                            b3.OpenElement(924, "div");
                            b3.AddAttribute(925, "class", "custom-control custom-switch");
                            b3.OpenElement(926, "input");
                            b3.AddAttribute(927, "class", "custom-control-input");
                            b3.AddAttribute(928, "id", "customSwitch1");
                            b3.AddAttribute(929, "type", "checkbox");
                            // The switch has no bound value, so it always starts unchecked, and
                            // only the change event is handled.
                            b3.AddAttribute(930, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => CheckChanged(e)));
                            b3.CloseElement();
                            b3.AddMarkupContent(932, "<label class=\"custom-control-label\" for=\"customSwitch1\">Aceptar</label>");
                            b3.CloseElement();
                        }
                    }
                    b3.CloseElement();

                    b3.OpenElement(934, "div");
                    b3.AddAttribute(935, "class", "col-auto d-flex align-items-start");
                    AgregarBotonEnlace(b3, 936, "btn btn-falcon-default btn-sm", AlHacerClic(Regresar), "fas fa-arrow-left", "shrink-3", "Regresar");
                    b3.CloseElement();

                    b3.OpenElement(950, "div");
                    b3.AddAttribute(951, "class", "col-auto d-flex align-items-start");
                    AgregarBotonEnlace(b3, 952, "btn btn-falcon-default btn-sm", AlHacerClic(EditarOrden), "fas fa-edit", "shrink-3", "Editar");
                    b3.CloseElement();

                    // Re-tasar is hidden on cancelled quotes and carries the shared tooltip.
                    if (!orden.Cancelada)
                    {
                        b3.OpenElement(965, "div");
                        b3.AddAttribute(966, "class", "col-auto d-flex align-items-start");
                        AgregarBotonEnlace(b3, 967, "btn btn-falcon-default btn-sm", AlHacerClic(AbrirModalRetasar), "fas fa-percentage", "shrink-3", "Re-tasar", titulo: TituloRetasar);
                        b3.CloseElement();
                    }

                    b3.OpenElement(981, "div");
                    b3.AddAttribute(982, "class", "col-auto d-none d-sm-block");
                    // The mail option has no handler or href and is hidden on extra-small screens.
                    AgregarDesplegable(b3, 983, "btn btn-sm btn-secondary", Contenido("Correo"), b4 =>
                        AgregarOpcion(b4, 988, null, Contenido(" Enviar Correo")));
                    b3.CloseElement();

                    b3.CloseElement();
                });
            });

            AgregarBloque<Card>(builder, 992, "card mb-3", b2 =>
                AgregarBloque<CardContenido>(b2, 995, "card-body", b3 =>
                {
                    b3.OpenElement(998, "div");
                    b3.AddAttribute(999, "class", "row");

                    b3.OpenElement(1000, "div");
                    b3.AddAttribute(1001, "class", "col-lg-4");
                    AgregarTexto(b3, 1002, Typo.h5, "mb-3 fs-0", Contenido("Dirección de Envio"));
                    AgregarDireccion(b3, 1008, "No hay dirección");
                    AgregarDato(b3, 1017, "Días de Entrega: ", b4 =>
                    {
                        b4.OpenComponent<Enlace>(0);
                        b4.AddAttribute(1, "ChildContent", (RenderFragment)(b5 =>
                        {
                            // Zero or negative business days show the fallback text instead of the
                            // number.
                            if (orden.DiasHabilesdeEntrega > 0)
                            {
                                b5.AddContent(0, orden.DiasHabilesdeEntrega);
                            }
                            else
                            {
                                b5.AddContent(1, "No hay días hábiles");
                            }
                        }));
                        b4.CloseComponent();
                    });
                    AgregarDato(b3, 1031, "Fecha de Vencimiento:", b4 =>
                        b4.AddContent(0, orden.FechaVencimiento.HasValue ? orden.FechaVencimiento.Value.ToString("dd MMM yyyy") : "No hay fecha de vencimiento"));
                    AgregarEmailCliente(b3, 1042);
                    AgregarMetodoDePago(b3, 1057);
                    b3.CloseElement();

                    b3.OpenElement(1063, "div");
                    b3.AddAttribute(1064, "class", "col-lg-4");
                    AgregarTexto(b3, 1065, Typo.h5, "mb-3 fs-0", Contenido("Cliente"));
                    AgregarTexto(b3, 1071, Typo.h6, "mb-2", Contenido(orden.Cliente.Nombre));
                    AgregarDato(b3, 1077, "Contacto:", b4 =>
                    {
                        b4.OpenComponent<Enlace>(0);
                        // The contact falls back to 'No hay contacto' when the quote has no
                        // contact.
                        b4.AddAttribute(1, "ChildContent", Contenido(orden.Contacto != null ? orden.Contacto.Nombre : "No hay contacto"));
                        b4.CloseComponent();
                    });
                    AgregarTelefonoComprador(b3, 1091);
                    AgregarCelularComprador(b3, 1105, "Celular: ");
                    b3.CloseElement();

                    b3.OpenElement(1119, "div");
                    b3.AddAttribute(1120, "class", "col-lg-4");
                    // The heading of the third column is drawn with no content.
                    AgregarTexto(b3, 1121, Typo.h5, "mb-3 fs-0", null);
                    // pre-line keeps the line breaks typed into the comment while still wrapping
                    // long lines.
                    AgregarTexto(b3, 1125, Typo.body2, "mb-0 fs--1", Contenido(orden.Comentario), "white-space: pre-line;");
                    b3.CloseElement();

                    b3.CloseElement();
                }));

            if (ProveedorEstado != null)
            {
                AgregarBloque<Card>(builder, 1131, "card mb-3", b2 =>
                    AgregarBloque<CardContenido>(b2, 1134, "card-body", b3 =>
                    {
                        b3.OpenElement(1137, "div");
                        b3.AddAttribute(1138, "class", "table-responsive fs--1");
                        b3.OpenElement(1139, "table");
                        b3.AddAttribute(1140, "class", "table table-striped border-bottom");
                        b3.AddMarkupContent(1141, "<thead class=\"bg-200 text-900\"><tr><th class=\"border-0 text-center\">#</th>"
                            + "<th class=\"border-0\">Productos</th><th class=\"border-0 text-center\">Cantidad</th>"
                            + "<th class=\"border-0 text-right\">Precio</th><th class=\"border-0 text-right\">Total</th></tr></thead>");
                        b3.OpenElement(1142, "tbody");
                        // Items are sorted by NumeroDeLinea and that number is shown, so gaps or
                        // repeats in line numbers are visible as they are.
                        foreach (ArticuloCarrito articulo in orden.Carrito.Articulos.OrderBy(x => x.NumeroDeLinea))
                        {
                            b3.OpenElement(1143, "tr");
                            AgregarCelda(b3, 1144, "align-middle text-center", articulo.NumeroDeLinea);
                            AgregarCeldaProducto(b3, 1148, articulo);
                            AgregarCelda(b3, 1158, "align-middle text-center", articulo.Cantidad);
                            AgregarCelda(b3, 1162, "align-middle text-right", Moneda(articulo.PrecioSinImpuestos));
                            AgregarCelda(b3, 1166, "align-middle text-right", Moneda(articulo.Total));
                            b3.CloseElement();
                        }
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.CloseElement();
                        AgregarTablaTotales(b3, 1170,
                            ("Subtotal:", Moneda(orden.Carrito.Subtotal), false),
                            ("Impuestos:", Moneda(orden.Carrito.Impuestos), false),
                            ("Total:", Moneda(orden.Carrito.Total), true));
                    }));
            }
        }

        /// <summary>
        /// Modal with OK and Cancel. OK runs ConfirmarUsoCfdi and closing runs CerrarModalUsoCfdi.
        /// The select is bound two ways to UsoCfdiSeleccionado through Value, ValueChanged and
        /// ValueExpression, and InputSelect needs the expression to identify its field.
        /// </summary>
        private void RenderModalUsoCfdi(RenderTreeBuilder builder)
        {
            AgregarModal(builder, 1194, VerModalUsoCfdi, "Uso CFDI de esta factura", ModalContent.TiposdeBoton.OkCancelar,
                EventCallback.Factory.Create<bool>(this, CerrarModalUsoCfdi),
                EventCallback.Factory.Create(this, ConfirmarUsoCfdi), b2 =>
                {
                    b2.OpenElement(1201, "div");
                    b2.AddAttribute(1202, "class", "form-group");
                    AgregarEtiqueta(b2, 1203, "uso-cfdi-venta", "¿Cómo utilizará el cliente esta compra?");
                    b2.OpenComponent<InputSelect<string>>(1208);
                    b2.AddAttribute(1209, "id", "uso-cfdi-venta");
                    b2.AddAttribute(1210, "class", "form-control");
                    b2.AddComponentParameter(1211, "Value", UsoCfdiSeleccionado);
                    b2.AddComponentParameter(1212, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valor) => UsoCfdiSeleccionado = valor));
                    b2.AddComponentParameter(1213, "ValueExpression", (Expression<Func<string>>)(() => UsoCfdiSeleccionado));
                    b2.AddComponentParameter(1214, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenElement(1215, "option");
                        b3.AddAttribute(1216, "value", "G03");
                        b3.AddContent(1217, "G03 - Gastos en general");
                        b3.CloseElement();
                        b3.OpenElement(1219, "option");
                        b3.AddAttribute(1220, "value", "G01");
                        b3.AddContent(1221, "G01 - Adquisición de mercancías");
                        b3.CloseElement();
                    }));
                    b2.CloseComponent();
                    // The help note tells staff that the choice is recorded in the request and
                    // sent to the SAT.
                    b2.AddMarkupContent(1223, "<small class=\"form-text text-muted\">La selección quedará registrada en la solicitud y será la enviada al SAT.</small>");
                    b2.CloseElement();
                });
        }

        /// <summary>
        /// Modal with a contract picker, an add button and the running selection table with its
        /// totals. OK runs CrearConciliacion, and the extra link leads to crear-contratos.
        /// </summary>
        private void RenderModalConciliacion(RenderTreeBuilder builder)
        {
            AgregarModal(builder, 1225, Vermodalconciliacion, "Conciliar", ModalContent.TiposdeBoton.LinkOK,
                EventCallback.Factory.Create<bool>(this, closeModalConciliacion),
                EventCallback.Factory.Create(this, CrearConciliacion), b2 =>
                {
                    b2.OpenElement(1234, "div");
                    b2.AddAttribute(1235, "class", "form-row");

                    b2.OpenElement(1236, "div");
                    b2.AddAttribute(1237, "class", "col-sm-8");
                    b2.OpenElement(1238, "div");
                    b2.AddAttribute(1239, "class", "form-group");
                    AgregarEtiqueta(b2, 1240, "Contrato", "Selecciona un Contrato");
                    b2.OpenComponent<Select2<Contrato>>(1245);
                    b2.AddComponentParameter(1246, "Placeholder", "Seleccionar");
                    b2.AddComponentParameter(1247, "Id", "simple-contrato");
                    // The picker offers the whole catalogue and shows each contract by Nombre.
                    // Choosing one only updates ContratoSeleccionado.
                    b2.AddComponentParameter(1248, "Data", ListaContratos);
                    b2.AddComponentParameter(1249, "TextExpression", (Func<Contrato, string>)(l => l.Nombre));
                    b2.AddComponentParameter(1250, "Value", ContratoSeleccionado);
                    b2.AddComponentParameter(1251, "ValueChanged", EventCallback.Factory.Create<Contrato>(this, (Contrato valor) => ContratoSeleccionado = valor));
                    b2.AddComponentParameter(1252, "ValueExpression", (Expression<Func<Contrato>>)(() => ContratoSeleccionado));
                    b2.CloseComponent();
                    b2.CloseElement();
                    b2.CloseElement();

                    b2.OpenElement(1254, "div");
                    b2.AddAttribute(1255, "class", "col-sm-4");
                    b2.OpenElement(1256, "div");
                    b2.AddAttribute(1257, "class", "form-group");
                    AgregarEtiqueta(b2, 1258, "añadircontrato", "Agrega el Contrato");
                    b2.AddMarkupContent(1262, "<br>");
                    b2.OpenComponent<Boton>(1263);
                    b2.AddComponentParameter(1264, "Class", "btn btn-sm btn-falcon-default");
                    // Each click appends one entry taken from the current pick and then clears the
                    // picker.
                    b2.AddComponentParameter(1265, "OnClick", AlHacerClic(AgregarContratos));
                    b2.AddAttribute(1266, "ChildContent", (RenderFragment)(b3 => AgregarIcono(b3, 0, "fas fa-plus")));
                    b2.CloseComponent();
                    b2.CloseElement();
                    b2.CloseElement();

                    b2.CloseElement();

                    // The list is created when the field is initialised, so the table and its
                    // totals always render, showing $0.00 when nothing is selected.
                    if (ContratosSeleccionados != null)
                    {
                        b2.OpenElement(1269, "div");
                        b2.AddAttribute(1270, "class", "table-responsive");
                        b2.OpenElement(1271, "table");
                        b2.AddAttribute(1272, "class", "table table-sm table-striped table-bordered table-hover text-center");
                        b2.AddMarkupContent(1273, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Nombre</th><th scope=\"col\">Importe</th><th scope=\"col\">Acciones</th></tr></thead>");
                        b2.OpenElement(1274, "tbody");
                        foreach (ContratoOrden item in ContratosSeleccionados)
                        {
                            b2.OpenElement(1275, "tr");
                            AgregarCelda(b2, 1276, null, item.Contrato.Nombre);
                            // Uses the en-US format with no format string, so 1500 shows as 1500
                            // rather than $1,500.00 as in the totals below.
                            AgregarCelda(b2, 1279, null, item.Contrato.Importe.ToString(FormatoMoneda));
                            b2.OpenElement(1282, "td");
                            b2.OpenComponent<Boton>(1283);
                            b2.AddComponentParameter(1284, "Class", "btn btn-sm btn-danger");
                            // The delete button removes this row's exact instance and rebuilds the
                            // totals.
                            b2.AddComponentParameter(1285, "OnClick", AlHacerClic(() => QuitarContrato(item)));
                            b2.AddAttribute(1286, "ChildContent", (RenderFragment)(b3 => AgregarIcono(b3, 0, "fas fa-trash")));
                            b2.CloseComponent();
                            b2.CloseElement();
                            b2.CloseElement();
                        }
                        b2.CloseElement();
                        b2.CloseElement();
                        b2.CloseElement();
                        AgregarTablaTotales(b2, 1290,
                            ("SubTotal:", Moneda(SubTotal), true),
                            ("Total:", Moneda(Total), true));
                    }
                }, "Crear Contratos", "crear-contratos");
        }

        /// <summary>
        /// Modal without buttons that shows DetalleContrato: its main data, the client, adjustment
        /// comments when Ajuste_CuadrarCantidades is set, its settlement state, and a paged
        /// instalment table.
        /// </summary>
        private void RenderModalDetalleContrato(RenderTreeBuilder builder)
        {
            AgregarModal(builder, 1310, VerDetalleContrato, "Detalle de Contrato", ModalContent.TiposdeBoton.SinBtn,
                EventCallback.Factory.Create<bool>(this, CerrarModalDetalleContrato), null, b2 =>
                {
                    b2.OpenElement(1316, "div");
                    b2.AddAttribute(1317, "class", "row");

                    b2.OpenElement(1318, "div");
                    b2.AddAttribute(1319, "class", "col-lg col-xxl-5 mt-4 mt-lg-0 offset-xxl-1");
                    AgregarFilaDetalle(b2, 1320, "Nombre:", "font-weight-semi-bold mb-1", "mb-1", Contenido(DetalleContrato.Nombre));
                    AgregarFilaDetalle(b2, 1338, "Descripción:", "font-weight-semi-bold mb-1", "mb-1", Contenido(DetalleContrato.Descripcion));
                    AgregarFilaDetalle(b2, 1356, "Importe:", "font-weight-semi-bold mb-1", "font-weight-semi-bold mb-1", Contenido(Moneda(DetalleContrato.Importe)));
                    AgregarFilaDetalle(b2, 1374, "Tipo de Contrato:", "font-weight-semi-bold mb-1", "mb-1", b3 => b3.AddContent(0, DetalleContrato.TipodeContrato));
                    // The credit type is shown only for Credito contracts.
                    if (DetalleContrato.TipodeContrato == TipodeContrato.Credito)
                    {
                        AgregarFilaDetalle(b2, 1391, "Tipo de Crédito:", "font-weight-semi-bold mb-0", "font-weight-semi-bold mb-0", b3 => b3.AddContent(0, DetalleContrato.TipodeCredito));
                    }
                    b2.CloseElement();

                    b2.OpenElement(1409, "div");
                    b2.AddAttribute(1410, "class", "col-lg col-xxl-5 mt-4 mt-lg-0 offset-xxl-1");
                    AgregarFilaDetalle(b2, 1411, "Cliente:", "font-weight-semi-bold mb-1", "font-weight-semi-bold mb-1", Contenido(DetalleContrato.Cliente.Nombre));
                    if (DetalleContrato.Ajuste_CuadrarCantidades)
                    {
                        AgregarFilaDetalle(b2, 1428, "Comentarios:", "font-weight-semi-bold mb-1", "font-weight-semi-bold mb-0 text-warning", Contenido(DetalleContrato.ComentariosdeAjuste));
                    }
                    AgregarFilaDetalle(b2, 1445, "Liquidado:", "font-weight-semi-bold mb-1", "mb-1", Contenido(DetalleContrato.Liquidado ? "Si" : "No"));
                    b2.OpenElement(1464, "div");
                    b2.AddAttribute(1465, "class", "row");
                    b2.OpenElement(1466, "div");
                    b2.AddAttribute(1467, "class", "col-5 col-sm-4");
                    AgregarTexto(b2, 1468, Typo.body2, "font-weight-semi-bold mb-1", Contenido("Fecha de Liquidación:"));
                    b2.CloseElement();
                    b2.OpenElement(1474, "div");
                    b2.AddAttribute(1475, "class", "col");
                    // The settlement date cell stays empty when there is no date.
                    if (DetalleContrato.Fecha_Liquidacion.HasValue)
                    {
                        b2.AddContent(1476, DetalleContrato.Fecha_Liquidacion.Value.ToString("MM/dd/yyyy"));
                    }
                    b2.CloseElement();
                    b2.CloseElement();
                    b2.CloseElement();

                    b2.CloseElement();
                    b2.AddMarkupContent(1477, "<br>");

                    // Instalments are sorted by Numero_Parcialidad and shown four per page by
                    // TablaparaListas.
                    if (DetalleContrato.ContratoenParcialidades.Count > 0)
                    {
                        b2.OpenComponent<TablaparaListas<ContratoenParcialidades>>(1478);
                        b2.AddComponentParameter(1479, "Items", DetalleContrato.ContratoenParcialidades.OrderBy(x => x.Numero_Parcialidad));
                        b2.AddComponentParameter(1480, "PageSize", 4);
                        b2.AddComponentParameter(1481, "TableHeader", (RenderFragment)(b3 =>
                            b3.AddMarkupContent(1482, "<th>Nombre</th><th>Descripción</th><th>Fecha de Cargo</th><th>Importe</th><th>Comentarios</th><th>Cuadrar Importe</th><th></th>")));
                        b2.AddComponentParameter(1488, "RowTemplate", (RenderFragment<ContratoenParcialidades>)(item => b3 =>
                        {
                            AgregarCelda(b3, 1489, null, item.Nombre);
                            AgregarCelda(b3, 1492, null, item.Descripcion);
                            AgregarCelda(b3, 1495, null, item.FechadeCargo.Value.ToString("MM/dd/yyyy"));
                            AgregarCelda(b3, 1498, null, Moneda(item.PagoEsperadoRedondeado));
                            AgregarCelda(b3, 1501, null, item.ComentariosdeAjuste);
                            b3.OpenElement(1504, "td");
                            if (item.Ajuste_CuadrarCantidades)
                            {
                                // The Ajuste chip marks instalments flagged for squaring amounts.
                                // Other instalments leave the cell empty.
                                AgregarChip(b3, 1505, "badge badge rounded-capsule d-block badge-soft-warning", "ml-1 fas fa-times", "Ajuste");
                            }
                            b3.CloseElement();
                            b3.AddMarkupContent(1509, "<td></td>");
                        }));
                        b2.AddComponentParameter(1510, "TableFooter", (RenderFragment)(b3 =>
                        {
                            // The footer sums Subtotal_virtual, IVA and PagoEsperadoRedondeado
                            // over all instalments, not only the page on screen.
                            AgregarFilaPie(b3, 1511, "Sub-Total:", Moneda(DetalleContrato.ContratoenParcialidades.Sum(x => x.Subtotal_virtual)));
                            AgregarFilaPie(b3, 1517, "Impuestos:", Moneda(DetalleContrato.ContratoenParcialidades.Sum(x => x.IVA)));
                            AgregarFilaPie(b3, 1523, "Total:", Moneda(DetalleContrato.ContratoenParcialidades.Sum(x => x.PagoEsperadoRedondeado)));
                        }));
                        b2.CloseComponent();
                    }
                });
        }

        /// <summary>
        /// PDF viewer modal. Its iframe loads api/PDF/{IdArchivo}/, and VerPdf controls whether it
        /// is open.
        /// </summary>
        private void RenderModalPdf(RenderTreeBuilder builder)
        {
            AgregarModal(builder, 1529, VerPdf, "Visualizador de Pdf", ModalContent.TiposdeBoton.Cancelar,
                EventCallback.Factory.Create<bool>(this, CerrarPantalla), null, b2 =>
                {
                    b2.OpenComponent<IFrame>(1535);
                    b2.AddComponentParameter(1536, "Id", "pdfdoc");
                    b2.AddComponentParameter(1537, "Src", "/api/PDF/" + IdArchivo.ToString() + "/");
                    b2.AddComponentParameter(1538, "Style", "width:100%; height:500px;");
                    b2.CloseComponent();
                });
        }

        /// <summary>
        /// The textarea uses Blazor's manual binding: BindConverter formats the value, the change
        /// event writes MotivoCancelacion, and SetUpdatesAttributeName tells the renderer that the
        /// event updates the value attribute. The reason is therefore stored on change, when the
        /// field loses focus, not on each keystroke.
        /// </summary>
        private void RenderModalCancelarOrden(RenderTreeBuilder builder)
        {
            AgregarModal(builder, 1540, VerModalCancelarOrden, "Cancelar Orden", ModalContent.TiposdeBoton.LinkOK,
                EventCallback.Factory.Create<bool>(this, CerrarModalCancelarOrden),
                EventCallback.Factory.Create(this, CancelarOrden), b2 =>
                {
                    b2.OpenElement(1547, "div");
                    b2.AddAttribute(1548, "class", "form-group");
                    AgregarEtiqueta(b2, 1549, null, "Motivo de Cancelación");
                    b2.OpenElement(1553, "textarea");
                    b2.AddAttribute(1554, "class", "form-control");
                    b2.AddAttribute(1555, "rows", "3");
                    b2.AddAttribute(1556, "placeholder", "Ingresa el motivo de cancelación...");
                    b2.AddAttribute(1557, "value", BindConverter.FormatValue(MotivoCancelacion));
                    b2.AddAttribute(1558, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => MotivoCancelacion = valor, MotivoCancelacion));
                    b2.SetUpdatesAttributeName("value");
                    b2.CloseElement();
                    b2.CloseElement();
                });
        }

        /// <summary>
        /// Re-tax modal. It explains the operation, warns about payments and unconfigured lines,
        /// shows a block reason or an invoice note, compares each line's old and new totals, and
        /// offers an apply button.
        /// </summary>
        private void RenderModalRetasar(RenderTreeBuilder builder)
        {
            AgregarModal(builder, 1560, VerModalRetasar, "Re-tasar impuestos desde el catálogo", ModalContent.TiposdeBoton.Cancelar,
                EventCallback.Factory.Create<bool>(this, CerrarModalRetasar), null, b2 =>
                {
                    // A null preview means the request has not returned, so the body shows only
                    // the waiting text and leaves the fragment.
                    if (RetasarPreview == null)
                    {
                        b2.AddContent(1566, "Calculando vista previa...");
                        return;
                    }
                    b2.AddMarkupContent(1567, "<p class=\"fs--1 mb-2\">Vuelve a calcular el IVA de cada línea con la configuración actual del producto, "
                        + "conservando el precio base acordado. Úsalo para reparar órdenes con líneas en $0, "
                        + "impuestos negativos o precios con IVA desfasados.</p>");
                    // Warns that existing payments make a total change alter the pending debt.
                    if (RetasarPreview.PagosRegistrados > 0)
                    {
                        b2.OpenElement(1568, "div");
                        b2.AddAttribute(1569, "class", "alert alert-warning py-2 fs--1");
                        b2.AddContent(1570, "Esta orden ya tiene ");
                        b2.AddContent(1571, RetasarPreview.PagosRegistrados);
                        b2.AddContent(1572, " pago(s) registrado(s); cambiar el total modifica el adeudo pendiente.");
                        b2.CloseElement();
                    }
                    // Counts lines whose product has no tax configuration. Those lines keep their
                    // base price with no IVA.
                    if (RetasarPreview.LineasSinConfiguracion > 0)
                    {
                        b2.OpenElement(1573, "div");
                        b2.AddAttribute(1574, "class", "alert alert-warning py-2 fs--1");
                        b2.AddContent(1575, RetasarPreview.LineasSinConfiguracion);
                        b2.AddContent(1576, " línea(s) sin impuestos configurados en el producto: se quedan con el precio base, sin IVA. Configura el IVA del producto y vuelve a re-tasar si deben llevarlo.");
                        b2.CloseElement();
                    }
                    // A block reason from the server takes precedence over the invoice note and
                    // also disables the apply button.
                    if (!string.IsNullOrEmpty(RetasarPreview.BloqueoAplicar))
                    {
                        b2.OpenElement(1577, "div");
                        b2.AddAttribute(1578, "class", "alert alert-danger py-2 fs--1");
                        b2.AddContent(1579, RetasarPreview.BloqueoAplicar);
                        b2.CloseElement();
                    }
                    else if (RetasarPreview.TotalFacturaVigente.HasValue)
                    {
                        b2.OpenElement(1580, "div");
                        b2.AddAttribute(1581, "class", "alert alert-info py-2 fs--1");
                        b2.AddContent(1582, "La orden está facturada por ");
                        // This amount and the table below use ToString("C2") with the current
                        // culture, unlike the en-US Moneda helper elsewhere, so the symbol and
                        // separators may differ.
                        b2.AddContent(1583, RetasarPreview.TotalFacturaVigente.Value.ToString("C2"));
                        b2.AddContent(1584, " y el nuevo total cuadra con el CFDI: re-tasar repara la diferencia de centavos contra el timbrado.");
                        b2.CloseElement();
                    }

                    b2.OpenElement(1585, "div");
                    b2.AddAttribute(1586, "class", "table-responsive");
                    b2.OpenElement(1587, "table");
                    b2.AddAttribute(1588, "class", "table table-sm fs--1");
                    b2.AddMarkupContent(1589, "<thead><tr><th>Producto</th><th class=\"text-center\">Cant.</th>"
                        + "<th class=\"text-right\">Total actual</th><th class=\"text-right\">Total nuevo</th></tr></thead>");
                    b2.OpenElement(1590, "tbody");
                    foreach (Brimezo.Shared.DTOs.RecongelarImpuestosLineaDTO linea in RetasarPreview.Lineas)
                    {
                        b2.OpenElement(1591, "tr");
                        // Lines whose total changes are highlighted in warning colour.
                        b2.AddAttribute(1592, "class", linea.TotalAntes != linea.TotalDespues ? "table-warning" : "");
                        b2.OpenElement(1593, "td");
                        b2.AddContent(1594, linea.Producto);
                        b2.AddContent(1595, " ");
                        // Marks lines without tax configuration, matching the count in the warning
                        // above.
                        b2.AddContent(1596, !linea.TieneConfiguracion ? " (sin IVA configurado)" : "");
                        b2.CloseElement();
                        AgregarCelda(b2, 1598, "text-center", linea.Cantidad);
                        AgregarCelda(b2, 1602, "text-right", linea.TotalAntes.ToString("C2"));
                        AgregarCelda(b2, 1606, "text-right", linea.TotalDespues.ToString("C2"));
                        b2.CloseElement();
                    }
                    b2.CloseElement();
                    b2.OpenElement(1610, "tfoot");
                    b2.OpenElement(1611, "tr");
                    b2.AddAttribute(1612, "class", "font-weight-bold");
                    b2.AddMarkupContent(1613, "<td colspan=\"2\">Total</td>");
                    AgregarCelda(b2, 1614, "text-right", RetasarPreview.TotalAntes.ToString("C2"));
                    AgregarCelda(b2, 1618, "text-right", RetasarPreview.TotalDespues.ToString("C2"));
                    b2.CloseElement();
                    b2.CloseElement();
                    b2.CloseElement();
                    b2.CloseElement();

                    b2.OpenElement(1622, "button");
                    b2.AddAttribute(1623, "class", "btn btn-primary w-100");
                    b2.AddAttribute(1624, "onclick", AlHacerClic(AplicarRetasar));
                    // Apply is disabled while a request runs, when the server blocks it, or when
                    // the new total equals the current one, for example 1160.00 before and after.
                    b2.AddAttribute(1625, "disabled", Retasando || !string.IsNullOrEmpty(RetasarPreview.BloqueoAplicar) || RetasarPreview.TotalAntes == RetasarPreview.TotalDespues);
                    if (Retasando)
                    {
                        b2.AddMarkupContent(1626, "<span class=\"fas fa-spinner fa-spin mr-1\"></span>");
                    }
                    b2.AddContent(1627, "Aplicar nuevo total ");
                    b2.AddContent(1628, RetasarPreview.TotalDespues.ToString("C2"));
                    b2.CloseElement();
                });
        }

        /// <summary>
        /// Wraps a component that takes Class and ChildContent in a region, so its inner sequence
        /// numbers 0 to 2 never clash with the caller's numbering.
        /// </summary>
        private static void AgregarBloque<TComponente>(RenderTreeBuilder builder, int secuencia, string clase, RenderFragment contenido)
            where TComponente : IComponent
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<TComponente>(0);
            builder.AddComponentParameter(1, "Class", clase);
            builder.AddAttribute(2, "ChildContent", contenido);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Decorative background image for header cards, hidden below the large breakpoint and
        /// drawn at 70% opacity.
        /// </summary>
        private static void AgregarFondoTarjeta(RenderTreeBuilder builder, int secuencia)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<CardMedia>(0);
            builder.AddComponentParameter(1, "Class", "bg-holder d-none d-lg-block bg-card");
            builder.AddComponentParameter(2, "Image", "../assets/img/illustrations/corner-4.png");
            builder.AddComponentParameter(3, "Style", "opacity: 0.7;");
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Emits a Texto component. Class, Style and ChildContent are passed only when not null, so
        /// the component keeps its own defaults for the ones left out.
        /// </summary>
        private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string? clase, RenderFragment? contenido, string? estilo = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            if (clase != null)
            {
                builder.AddComponentParameter(2, "Class", clase);
            }
            if (estilo != null)
            {
                builder.AddComponentParameter(3, "Style", estilo);
            }
            if (contenido != null)
            {
                builder.AddAttribute(4, "ChildContent", contenido);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Label and value on one line: the label in a strong Texto, followed by the value
        /// fragment, both inside a small body2 Texto.
        /// </summary>
        private static void AgregarDato(RenderTreeBuilder builder, int secuencia, string etiqueta, RenderFragment valor)
        {
            AgregarTexto(builder, secuencia, Typo.body2, "mb-0 fs--1", b =>
            {
                AgregarTexto(b, 0, Typo.strong, null, Contenido(etiqueta));
                b.AddContent(1, valor);
            });
        }

        /// <summary>
        /// Chip with a class and an icon. Text and ChildContent are each optional, and the callers
        /// pass one or the other.
        /// </summary>
        private static void AgregarChip(RenderTreeBuilder builder, int secuencia, string clase, string icono, string? texto, RenderFragment? contenido = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Chips>(0);
            builder.AddComponentParameter(1, "Class", clase);
            builder.AddComponentParameter(2, "Icon", icono);
            if (texto != null)
            {
                builder.AddComponentParameter(3, "Text", texto);
            }
            if (contenido != null)
            {
                builder.AddAttribute(4, "ChildContent", contenido);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Icon component. The transform and style are added only when given, so each optional
        /// attribute is left off when null.
        /// </summary>
        private static void AgregarIcono(RenderTreeBuilder builder, int secuencia, string icono, string? transformacion = null, string? estilo = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Icono>(0);
            builder.AddComponentParameter(1, "Icon", icono);
            if (transformacion != null)
            {
                builder.AddComponentParameter(2, "data-fa-transform", transformacion);
            }
            if (estilo != null)
            {
                builder.AddComponentParameter(3, "Style", estilo);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Horizontal ellipsis used as the trigger of the row action dropdowns.
        /// </summary>
        private static RenderFragment IconoMenu() => b => AgregarIcono(b, 0, "fas fa-ellipsis-h fs--1");

        /// <summary>
        /// Unlike the other helpers, this one opens no region. It uses the caller's sequence and
        /// sequence + 1 directly, which is why its callers leave a gap after the number they pass,
        /// such as 727 and 730.
        /// </summary>
        private static void AgregarProgreso(RenderTreeBuilder builder, int secuencia)
        {
            builder.OpenComponent<BarraProgresivaCircular>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "IsLoading", true);
            builder.CloseComponent();
        }

        /// <summary>
        /// Link drawn as a button with an icon, and a label that is hidden on extra-small screens.
        /// When etiquetaEnTexto is false, the label is added as plain content after an empty Texto,
        /// so it stays visible at every size.
        /// </summary>
        private static void AgregarBotonEnlace(RenderTreeBuilder builder, int secuencia, string clase, EventCallback<MouseEventArgs>? alHacerClic,
            string icono, string transformacion, string etiqueta, bool etiquetaEnTexto = true, string? titulo = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Enlace>(0);
            builder.AddComponentParameter(1, "Class", clase);
            if (alHacerClic.HasValue)
            {
                builder.AddComponentParameter(2, "onclick", alHacerClic.Value);
            }
            if (titulo != null)
            {
                builder.AddComponentParameter(3, "title", titulo);
            }
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(b =>
            {
                AgregarIcono(b, 0, icono, transformacion);
                AgregarTexto(b, 1, Typo.normal, "d-none d-sm-inline-block ml-1", etiquetaEnTexto ? Contenido(etiqueta) : null);
                if (!etiquetaEnTexto)
                {
                    b.AddContent(2, etiqueta);
                }
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Dropdown whose trigger is encabezado, passed as InitialTip, and whose items come from
        /// contenido. The wrapper and menu classes are passed only when given.
        /// </summary>
        private static void AgregarDesplegable(RenderTreeBuilder builder, int secuencia, string clase, RenderFragment encabezado, RenderFragment contenido,
            string? claseDropdown = null, string? claseMenu = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Desplegable<string>>(0);
            builder.AddComponentParameter(1, "Class", clase);
            if (claseDropdown != null)
            {
                builder.AddComponentParameter(2, "ClassDropdown", claseDropdown);
            }
            if (claseMenu != null)
            {
                builder.AddComponentParameter(3, "ClassDropdownMenu", claseMenu);
            }
            builder.AddAttribute(4, "InitialTip", encabezado);
            builder.AddAttribute(5, "ChildContent", contenido);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Dropdown entry that may have a click handler, an href, a tooltip, or none of them. With
        /// none it renders inert.
        /// </summary>
        private static void AgregarOpcion(RenderTreeBuilder builder, int secuencia, EventCallback<MouseEventArgs>? alHacerClic, RenderFragment contenido,
            string? href = null, string? titulo = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<DesplegableLink>(0);
            if (alHacerClic.HasValue)
            {
                builder.AddComponentParameter(1, "onclick", alHacerClic.Value);
            }
            if (href != null)
            {
                builder.AddComponentParameter(2, "Href", href);
            }
            if (titulo != null)
            {
                builder.AddComponentParameter(3, "title", titulo);
            }
            builder.AddAttribute(4, "ChildContent", contenido);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Table cell whose content is taken as object, so numbers, enums and null all go through
        /// AddContent. Null leaves the cell empty.
        /// </summary>
        private static void AgregarCelda(RenderTreeBuilder builder, int secuencia, string? clase, object? contenido)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "td");
            if (clase != null)
            {
                builder.AddAttribute(1, "class", clase);
            }
            builder.AddContent(2, contenido);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Product name cell that links to the product page. ConRetornoActual builds the link from
        /// the navigation manager and the product route.
        /// </summary>
        private void AgregarCeldaProducto(RenderTreeBuilder builder, int secuencia, ArticuloCarrito articulo)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "align-middle");
            builder.OpenElement(2, "h6");
            builder.AddAttribute(3, "class", "mb-0 text-nowrap");
            builder.OpenComponent<Enlace>(4);
            builder.AddComponentParameter(5, "Class", "text-900");
            builder.AddComponentParameter(6, "Href", Brimezo.Client.Helpers.NavigationManagerExtensions.ConRetornoActual(navigationManager, "detalles-producto/" + articulo.Producto.ProductoId.ToString()));
            builder.AddAttribute(7, "ChildContent", Contenido(articulo.Producto.Nombre));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Right-aligned label and value table, where each row may draw a top border. Every row
        /// reuses the same sequence numbers inside the loop, and Blazor matches them by position
        /// because no keys are set.
        /// </summary>
        private static void AgregarTablaTotales(RenderTreeBuilder builder, int secuencia, params (string Etiqueta, string Valor, bool ConBorde)[] filas)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row no-gutters justify-content-end");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-auto");
            builder.OpenElement(4, "table");
            builder.AddAttribute(5, "class", "table table-sm table-borderless fs--1 text-right");
            foreach (var fila in filas)
            {
                builder.OpenElement(6, "tr");
                if (fila.ConBorde)
                {
                    builder.AddAttribute(7, "class", "border-top");
                }
                builder.OpenElement(8, "th");
                builder.AddAttribute(9, "class", "text-900");
                builder.AddContent(10, fila.Etiqueta);
                builder.CloseElement();
                builder.OpenElement(11, "td");
                builder.AddAttribute(12, "class", "font-weight-semi-bold");
                builder.AddContent(13, fila.Valor);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Footer row whose label spans six columns and whose value spans two, right-aligning the
        /// label against the instalment columns.
        /// </summary>
        private static void AgregarFilaPie(RenderTreeBuilder builder, int secuencia, string etiqueta, string valor)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "tr");
            builder.OpenElement(1, "td");
            builder.AddAttribute(2, "colspan", "6");
            builder.AddAttribute(3, "align", "right");
            builder.AddContent(4, etiqueta);
            builder.CloseElement();
            builder.OpenElement(5, "td");
            builder.AddAttribute(6, "colspan", "2");
            builder.AddContent(7, valor);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Two-column detail row: the label in a narrow column and the value fragment in the
        /// remaining width, each with its own class.
        /// </summary>
        private static void AgregarFilaDetalle(RenderTreeBuilder builder, int secuencia, string etiqueta, string claseEtiqueta, string claseValor, RenderFragment valor)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-5 col-sm-4");
            AgregarTexto(builder, 4, Typo.body2, claseEtiqueta, Contenido(etiqueta));
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col");
            AgregarTexto(builder, 7, Typo.body2, claseValor, valor);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// InputLabel with an optional for attribute that ties it to the input carrying that id.
        /// </summary>
        private static void AgregarEtiqueta(RenderTreeBuilder builder, int secuencia, string? para, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<InputLabel>(0);
            if (para != null)
            {
                builder.AddComponentParameter(1, "for", para);
            }
            builder.AddAttribute(2, "ChildContent", Contenido(texto));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Emits ModalContent with its visibility, title, button set and close callback. The link
        /// title, href and OnValidSubmit handler are passed only when given, so modals without an
        /// accept action receive none.
        /// </summary>
        private static void AgregarModal(RenderTreeBuilder builder, int secuencia, bool visible, string titulo, ModalContent.TiposdeBoton botones,
            EventCallback<bool> alCerrar, EventCallback? alAceptar, RenderFragment contenido, string? tituloEnlace = null, string? href = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<ModalContent>(0);
            builder.AddComponentParameter(1, "EsVisible", visible);
            builder.AddComponentParameter(2, "Titulo", titulo);
            builder.AddComponentParameter(3, "BotonesModal", botones);
            builder.AddComponentParameter(4, "OnClose", alCerrar);
            if (tituloEnlace != null)
            {
                builder.AddComponentParameter(5, "TituloEnlace", tituloEnlace);
            }
            if (href != null)
            {
                builder.AddComponentParameter(6, "Href", href);
            }
            if (alAceptar.HasValue)
            {
                builder.AddComponentParameter(7, "OnValidSubmit", alAceptar.Value);
            }
            builder.AddAttribute(8, "ChildContent", contenido);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Pager in a card footer, bound to paginaActual and paginasTotales. Choosing a page calls
        /// paginaSeleccionada with this component as receiver.
        /// </summary>
        private void AgregarPiePaginacion(RenderTreeBuilder builder, int secuencia)
        {
            AgregarBloque<CardAcciones>(builder, secuencia, "card-footer border-top d-flex justify-content-center", b =>
            {
                b.OpenComponent<Paginacion>(0);
                b.AddComponentParameter(1, "PaginaActual", paginaActual);
                b.AddComponentParameter(2, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, paginaSeleccionada));
                b.AddComponentParameter(3, "PaginasTotales", paginasTotales);
                b.CloseComponent();
            });
        }

        /// <summary>
        /// Builds the text from the order's own Direccion, the delivery address chosen for it; an
        /// order without one shows sinDireccion.
        /// </summary>
        private void AgregarDireccion(RenderTreeBuilder builder, int secuencia, string sinDireccion)
        {
            AgregarTexto(builder, secuencia, Typo.body2, "mb-1 fs--1", b =>
            {
                if (ProveedorEstado.Orden.Direccion != null)
                {
                    Brimezo.Shared.Models.Direccion direccion = ProveedorEstado.Orden.Direccion;
                    DireccionParte1 = direccion.Calle + ",#" + direccion.Num_ext + "," + direccion.Colonia;
                    DireccionParte2 = direccion.Codigo_postal + "," + direccion.Ciudad + "," + direccion.Estado;
                    b.AddContent(0, DireccionParte1);
                    b.AddMarkupContent(1, "<br>");
                    b.AddContent(2, DireccionParte2);
                }
                else
                {
                    b.AddContent(3, sinDireccion);
                }
            });
        }

        /// <summary>
        /// Shows the payment method key in parentheses. It reads MetododePago directly, so the
        /// order is expected to have one.
        /// </summary>
        private void AgregarMetodoDePago(RenderTreeBuilder builder, int secuencia)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "text-500 fs--1");
            builder.AddContent(2, "Método de Pago (");
            builder.AddContent(3, ProveedorEstado.Orden.MetododePago.ClaveMetodoPago);
            builder.AddContent(4, ")");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The link's target is built from the client's email, while the fallback text is used only
        /// for its visible content when the email is null.
        /// </summary>
        private void AgregarEmailCliente(RenderTreeBuilder builder, int secuencia)
        {
            AgregarDato(builder, secuencia, "Email:", b =>
            {
                b.OpenComponent<Enlace>(0);
                b.AddComponentParameter(1, "Href", "mailto:" + ProveedorEstado.Orden.Cliente.Email);
                b.AddAttribute(2, "ChildContent", Contenido(ProveedorEstado.Orden.Cliente.Email ?? "No hay email"));
                b.CloseComponent();
            });
        }

        /// <summary>
        /// Shows the buyer's phone as link text with no href. When the order has no buyer, a
        /// fallback text is shown.
        /// </summary>
        private void AgregarTelefonoComprador(RenderTreeBuilder builder, int secuencia)
        {
            AgregarDato(builder, secuencia, "Teléfono:", b =>
            {
                b.OpenComponent<Enlace>(0);
                b.AddAttribute(1, "ChildContent", (RenderFragment)(c =>
                {
                    if (ProveedorEstado.Orden.Comprador != null)
                    {
                        c.AddContent(0, ProveedorEstado.Orden.Comprador.Num_Telefono);
                    }
                    else
                    {
                        c.AddContent(1, "No hay télefono");
                    }
                }));
                b.CloseComponent();
            });
        }

        /// <summary>
        /// Links the buyer's mobile to a WhatsApp send link built from Lada followed by the number,
        /// with no separator. Without a buyer it shows a fallback text instead of a link.
        /// </summary>
        private void AgregarCelularComprador(RenderTreeBuilder builder, int secuencia, string etiqueta)
        {
            AgregarDato(builder, secuencia, etiqueta, b =>
            {
                var comprador = ProveedorEstado.Orden.Comprador;
                if (comprador != null)
                {
                    b.OpenComponent<Enlace>(0);
                    b.AddComponentParameter(1, "Href", "https://api.whatsapp.com/send?phone=" + Lada.ToString() + comprador.Num_Celular);
                    b.AddAttribute(2, "ChildContent", Contenido(comprador.Num_Celular));
                    b.CloseComponent();
                }
                else
                {
                    b.AddContent(3, "No hay celular");
                }
            });
        }

    }

}
