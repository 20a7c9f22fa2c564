/*
 * Loads one sales or purchase order into the shared cascading ProveedorEstado and drives every
 * action on its detail page through the app's HTTP repository. Sales orders move through
 * EstadoCumplimiento, while purchase modalities move through EstadoCompra, and each of them has
 * its own accept endpoint, undo rule and back link. After any server change, the order is fetched
 * again and the page navigates to its own detail URL, keeping returnUrl. Electronic invoice
 * requests are posted first and then followed over a SignalR hub connection. The page holds only
 * one such connection at a time and disposes it with the component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using static Brimezo.Client.Helpers.IJSRuntimeExtensionMethods;
using Microsoft.AspNetCore.SignalR.Client;
namespace Brimezo.Client.Pages.ordenes
{
    public partial class DetallesOrden : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Route value for the order to show. OnParametersSetAsync fetches the order only when
        /// ProveedorEstado holds no order or holds one whose OrdenId differs from this value.
        /// </summary>
        [Parameter] public Guid OrdenId { get; set; }

        /// <summary>
        /// Fulfilment label for a sales order. PendienteReserva reads "Con faltantes". Any value not
        /// listed, NoIniciada included, falls through to "Pendiente".
        /// </summary>
        private static string TextoEstadoOperativo(EstadoCumplimientoOrden estado) => estado switch
        {
            EstadoCumplimientoOrden.PendienteReserva => "Con faltantes",
            EstadoCumplimientoOrden.Reservada => "Reservada",
            EstadoCumplimientoOrden.EnSurtido => "En surtido",
            EstadoCumplimientoOrden.Surtida => "Surtida",
            EstadoCumplimientoOrden.Empacada => "Empacada",
            EstadoCumplimientoOrden.ParcialmenteEnviada => "Envío parcial",
            EstadoCumplimientoOrden.Enviada => "En tránsito",
            EstadoCumplimientoOrden.Entregada => "Entregada",
            EstadoCumplimientoOrden.Incidencia => "Incidencia",
            EstadoCumplimientoOrden.NoRequiereEnvio => "Sin envío",
            EstadoCumplimientoOrden.Cancelada => "Cancelada",
            _ => "Pendiente"
        };

        /// <summary>
        /// Badge classes paired with TextoEstadoOperativo. PendienteReserva shares the danger colour with
        /// Incidencia. ParcialmenteEnviada and every unlisted state, NoIniciada and Cancelada included, get
        /// the warning colour.
        /// </summary>
        private static string ClaseEstadoOperativo(EstadoCumplimientoOrden estado) => estado switch
        {
            EstadoCumplimientoOrden.Entregada => "badge badge-pill badge-soft-success fs--2",
            EstadoCumplimientoOrden.PendienteReserva or EstadoCumplimientoOrden.Incidencia => "badge badge-pill badge-soft-danger fs--2",
            EstadoCumplimientoOrden.ParcialmenteEnviada => "badge badge-pill badge-soft-warning fs--2",
            EstadoCumplimientoOrden.Enviada => "badge badge-pill badge-soft-info fs--2",
            EstadoCumplimientoOrden.Reservada => "badge badge-pill badge-soft-primary fs--2",
            _ => "badge badge-pill badge-soft-warning fs--2"
        };

        /// <summary>
        /// Returns true only for NoIniciada, PendienteReserva, Reservada and NoRequiereEnvio. EnSurtido
        /// and every later state, as well as Incidencia and Cancelada, return false.
        /// </summary>
        private static bool PuedeDeshacerOperacion(EstadoCumplimientoOrden estado)
        {
            return estado is EstadoCumplimientoOrden.NoIniciada or EstadoCumplimientoOrden.PendienteReserva
                or EstadoCumplimientoOrden.Reservada or EstadoCumplimientoOrden.NoRequiereEnvio;
        }

        /// <summary>
        /// A null order gives a null Modalidad, which matches neither pattern, so the result is
        /// false rather than an exception.
        /// </summary>
        private static bool EsCompra(Orden orden) =>
            orden?.Modalidad is ModalidaddeEstado.OrdenDeCompra or ModalidaddeEstado.CompraEntregaCliente;

        /// <summary>
        /// Chooses the undo rule by modality. Purchases check EstadoCompra, while everything else
        /// checks the fulfilment state. The order must not be null: EsCompra accepts null, but the
        /// fallback reads orden.EstadoCumplimiento.
        /// </summary>
        private static bool PuedeDeshacerOrden(Orden orden)
        {
            if (EsCompra(orden))
            {
                // A purchase can be undone only while it is Pendiente, Emitida or Confirmada.
                // EnTransito, receptions, Incidencia, Cancelada and SinRecepcion return false.
                return orden.EstadoCompra is EstadoCompraOrden.NoIniciada
                    or EstadoCompraOrden.Emitida
                    or EstadoCompraOrden.ConfirmadaProveedor;
            }

            return PuedeDeshacerOperacion(orden.EstadoCumplimiento);
        }

        /// <summary>
        /// Purchase status label. Values that are not listed, including Pendiente, read
        /// "Pendiente".
        /// </summary>
        private static string TextoEstadoCompra(EstadoCompraOrden estado) => estado switch
        {
            EstadoCompraOrden.Emitida => "Emitida",
            EstadoCompraOrden.ConfirmadaProveedor => "Confirmada",
            EstadoCompraOrden.EnTransito => "En tránsito",
            EstadoCompraOrden.ParcialmenteRecibida => "Recepción parcial",
            EstadoCompraOrden.Recibida => "Recibida",
            EstadoCompraOrden.Incidencia => "Incidencia",
            EstadoCompraOrden.Cancelada => "Cancelada",
            EstadoCompraOrden.NoRequiereRecepcion => "Sin recepción",
            _ => "Pendiente"
        };

        /// <summary>
        /// Badge classes for purchase states. Recibida is success, Incidencia and Cancelada are
        /// danger, EnTransito is info and Confirmada is primary. Everything else, including
        /// RecepcionParcial and SinRecepcion, gets warning.
        /// </summary>
        private static string ClaseEstadoCompra(EstadoCompraOrden estado) => estado switch
        {
            EstadoCompraOrden.Recibida => "badge badge-pill badge-soft-success fs--2",
            EstadoCompraOrden.Incidencia or EstadoCompraOrden.Cancelada => "badge badge-pill badge-soft-danger fs--2",
            EstadoCompraOrden.EnTransito => "badge badge-pill badge-soft-info fs--2",
            EstadoCompraOrden.ConfirmadaProveedor => "badge badge-pill badge-soft-primary fs--2",
            _ => "badge badge-pill badge-soft-warning fs--2"
        };

        /// <summary>La página de detalles se usa para ventas y compras; cada flujo tiene su lista/flujo de trabajo.</summary>
        [CascadingParameter] ProveedorEstado ProveedorEstado { get; set; }
        /// <summary>
        /// True for the Orden and Compra modalities only. CompraEntregaCliente or a missing order
        /// gives false, and Regresar then falls back to "/indice-ordenes/false".
        /// </summary>
        private bool EsDetalleOrden => ProveedorEstado?.Orden?.Modalidad == ModalidaddeEstado.OrdenDeVenta ||
                                           ProveedorEstado?.Orden?.Modalidad == ModalidaddeEstado.OrdenDeCompra;
        /// <summary>
        /// Turned on by VerPantalla for pdf files and off by CerrarPantalla.
        /// </summary>
        public bool VerPdf { get; set; }

        /// <summary>
        /// Opens the tax re-freeze modal in preview mode (aplicar=false), so the server returns the
        /// recalculation without saving it. The old preview is cleared before the request, so the
        /// modal never shows stale figures. On error, the modal closes again and the server body is
        /// shown.
        /// </summary>
        private async Task AbrirModalRetasar()
        {
            RetasarPreview = null;
            VerModalRetasar = true;
            var res = await repositorio.Post<object, RecongelarImpuestosResultDTO>(
                $"api/Orden/RecongelarImpuestos/{ProveedorEstado.Orden.OrdenId}?aplicar=false", null);
            if (res.Error)
            {
                VerModalRetasar = false;
                await mostrarMensajes.MostrarMensajeError(await res.GetBody());
                return;
            }
            RetasarPreview = res.Response;
        }

        private void CerrarModalRetasar()
        {
            VerModalRetasar = false;
            RetasarPreview = null;
        }

        /// <summary>
        /// Same endpoint with aplicar=true, which saves the new taxes. The finally block resets
        /// Retasando on an error return and on an exception as well. On success, the modal is
        /// closed and the order is reloaded so the new total appears.
        /// </summary>
        private async Task AplicarRetasar()
        {
            Retasando = true;
            try
            {
                var res = await repositorio.Post<object, RecongelarImpuestosResultDTO>(
                    $"api/Orden/RecongelarImpuestos/{ProveedorEstado.Orden.OrdenId}?aplicar=true", null);
                if (res.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await res.GetBody());
                    return;
                }
                VerModalRetasar = false;
                RetasarPreview = null;
                await mostrarMensajes.MostrarMensajeExitoso("Impuestos re-tasados; el total de la orden se actualizó.");
                await CargarDetalleOrden(ProveedorEstado.Orden.OrdenId);
            }
            finally
            {
                Retasando = false;
            }
        }
        /// <summary>
        /// IdArchivo is set for every extension, but the PDF viewer flag turns on only when ext is
        /// exactly "pdf" (case-sensitive). Guid.Parse throws if id is not a valid GUID.
        /// </summary>
        public async Task VerPantalla(string id, string ext)
        {
            if (ext == "pdf")
            {
                VerPdf = true;
            }

            IdArchivo = Guid.Parse(id);
        }
        public async Task CerrarPantalla()
        {
            VerPdf = false;
        }
        protected override async void OnInitialized()
        {
        }

        /// <summary>
        /// returnUrl is read on every parameter pass, so Regresar always uses the current query
        /// string.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            returnUrl = navigationManager.ObtenerParametroQuery("returnUrl");
            if (ProveedorEstado.Orden == null || ProveedorEstado.Orden.OrdenId != OrdenId)
            {
                var httpResponse = await repositorio.Get<Orden>($"api/Orden/{OrdenId}");
                if (httpResponse.Error == true)
                {
                    await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeExitoso("Orden cargada correctamente");
                    ProveedorEstado.Orden = httpResponse.Response;
                }
            }
            // Not awaited, so the environment and account loads below run while invoices are still
            // loading. CargarFacturas calls StateHasChanged itself when it finishes.
            _ = CargarFacturas();
            await CargarAmbienteTimbrado();
            await CargarEstadoCuentaContable();
        }

        /// <summary>
        /// A failed call stores null. IniciarFacturacion treats null as unconfirmed and tries this
        /// load once more before refusing to stamp.
        /// </summary>
        private async Task CargarAmbienteTimbrado()
        {
            var res = await repositorio.Get<AmbienteTimbradoCfdiDTO>("api/Factura/AmbienteTimbrado");
            AmbienteTimbrado = res.Error ? null : res.Response;
        }

        /// <summary>
        /// A failed call leaves EstadoCuentaContable null instead of showing an error.
        /// </summary>
        private async Task CargarEstadoCuentaContable()
        {
            var res = await repositorio.Get<EstadoCuentaOrdenDTO>($"api/Contabilidad/orden/{OrdenId}/estado-cuenta");
            EstadoCuentaContable = res.Error ? null : res.Response;
        }

        /// <summary>
        /// Precarga las facturas ligadas a esta orden (CFDI 4.0 timbrados), buscando por el OrdenId.
        /// </summary>
        private async Task CargarFacturas()
        {
            // Looks up invoices by using the order id as the search text with filtro=true. Only
            // page 1 is requested, and its paging numbers are kept in paginaActual and
            // paginasTotales.
            var res = await repositorio.Get<PaginadorGenerico<Comprobante>>($"api/Xml?pagina=1&filtro=true&buscar={ProveedorEstado.Orden.OrdenId}");
            var encabezados = res.Response.Resultado;
            paginaActual = res.Response.PaginaActual;
            paginasTotales = res.Response.TotalPaginas;

            // The cast expects Resultado to be a List<Comprobante>; any other collection type
            // throws here.
            Facturas = (List<Comprobante>)encabezados;
            StateHasChanged();
        }

        /// <summary>
        /// Test invoices are recognised only by the exact series "PRUEBA".
        /// </summary>
        private static bool EsFacturaDePruebas(string serie) => serie == "PRUEBA";

        /// <summary>
        /// A blank uuid does nothing. Otherwise the user must confirm the warning before the DELETE
        /// is sent. On success, the invoice list is fetched again.
        /// </summary>
        private async Task EliminarFacturaPruebas(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid)) return;
            if (!await JS.Confirm("Eliminar factura de pruebas", "¿Deseas eliminar esta factura de pruebas? Esta acción no se puede deshacer.", IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.warning)) return;
            var res = await repositorio.Delete($"api/Xml/{uuid}");
            if (res.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await res.GetBody());
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Factura de pruebas eliminada");
            await CargarFacturas();
        }

        private async Task CheckChanged(ChangeEventArgs ev)
        {
            // The checkbox value is stored first, so unchecking only updates the flag and sends
            // nothing to the server. Acceptance is never reverted from here.
            Aceptada = (bool)ev.Value;

            if (Aceptada == false)
            {
                return;
            }

            // Purchase orders accept through compra-workflow and sales orders through workflow.
            // The two endpoints return different result DTOs, and both results are discarded once
            // the call succeeds.
            if (EsCompra(ProveedorEstado.Orden))
            {
                var res = await repositorio.Post<object?, OrdenCompraResultadoDTO>(
                    $"api/Orden/{ProveedorEstado.Orden.OrdenId}/compra-workflow/aceptar", null);
                if (res.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await res.GetBody());
                    return;
                }
            }
            else
            {
                var res = await repositorio.Post<object?, AceptarOrdenResultadoDTO>(
                    $"api/Orden/{ProveedorEstado.Orden.OrdenId}/workflow/aceptar", null);
                if (res.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await res.GetBody());
                    return;
                }
            }

            // Reached only after a successful accept. The order is reloaded so the new status and
            // undo options are shown.
            await CargarDetalleOrden(ProveedorEstado.Orden.OrdenId);
        }

        private void Regresar()
        {
            // Used when returnUrl is absent. A Compra order goes to "/compras2", an Orden goes to
            // "/indice-ordenes/true", and any other modality goes to "/indice-ordenes/false".
            var fallback = EsDetalleOrden
                ? (EsCompra(ProveedorEstado?.Orden) ? "/compras2" : "/indice-ordenes/true")
                : "/indice-ordenes/false";
            navigationManager.NavegarARetorno(returnUrl, fallback);
        }

        private void EditarOrden()
        {
            if (ProveedorEstado?.Orden == null) return;
            // Always true on this page. It is passed as the last route segment of the order form.
            var esModuloOrdenes = true; // Entrando desde Detalles de Orden -> Módulo de Ordenes
            navigationManager.NavigateTo($"/formulario-orden/{ProveedorEstado.Orden.OrdenId}/{esModuloOrdenes}", false, false);
        }

        /// <summary>
        /// Fetches the order again after a change. A 404 sends the user to the sales order index,
        /// and other errors show the response body.
        /// </summary>
        private async Task CargarDetalleOrden(Guid Id)
        {
            var httpResponse = await repositorio.Get<Orden>($"api/Orden/{Id}");
            if (httpResponse.Error == true)
            {
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo($"/indice-ordenes/true", false, false);
                }
                else
                    await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
            }
            else
            {
                // Replaces the shared order and then navigates to this page's own URL. The
                // existing returnUrl is kept and escaped again, so "/compras2" becomes
                // "?returnUrl=%2Fcompras2".
                ProveedorEstado.Orden = httpResponse.Response;

                var parametros = $"/orden-detalles/{ProveedorEstado.Orden.OrdenId}";
                var previousReturnUrl = navigationManager.ObtenerParametroQuery("returnUrl");
                if (!string.IsNullOrEmpty(previousReturnUrl))
                {
                    parametros += $"?returnUrl={Uri.EscapeDataString(previousReturnUrl)}";
                }
                navigationManager.NavigateTo(parametros, false, false);
            }


        }

        /// <summary>
        /// Same fetch as CargarDetalleOrden, but on success it stores the fresh order in
        /// ProveedorEstado and opens the payment method form, which works on that shared order.
        /// </summary>
        private async Task DetallesParaPago(Guid Id)
        {
            var httpResponse = await repositorio.Get<Orden>($"api/Orden/{Id}");
            if (httpResponse.Error == true)
            {
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo($"/indice-ordenes/true", false, false);
                }
                else
                    await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
            }
            else
            {
                ProveedorEstado.Orden = httpResponse.Response;
                navigationManager.NavigateTo($"/formulario-metodopago", false, false);
            }
        }

        public async Task VerPagos()
        {
            // Only toggles the payments panel; no data is loaded here.
            Ver_Pagos = !Ver_Pagos;

        }

        /// <summary>
        /// Posts a payment invoice built from the order's cart. The order's client is passed for
        /// both client arguments of Factura. isFacturando stays true during the request and is
        /// reset after success or error; only success reloads the invoice list.
        /// </summary>
        public async Task FacturarPagos()
        {
            isFacturando = true;
            var factura = new Factura(ProveedorEstado.Orden.Cliente, ProveedorEstado.Orden.Cliente, ProveedorEstado.Orden.Carrito, true);
            factura.Orden = ProveedorEstado.Orden;
            factura.OrdenId = ProveedorEstado.Orden.OrdenId;

            factura.Estatus = EstadoFacturacion.Facturando;

            var httpResponse = await repositorio.Post<Factura>("api/Factura/FacturarPago", factura);




            if (httpResponse.Error == true)
            {
                await mostrarMensajes.MostrarMensajeError(await httpResponse.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Factura creada correctamente");
                Procesando = false;
                await CargarFacturas();
            }

            isFacturando = false;
            StateHasChanged();
        }

        /// <summary>
        /// Only clears isFacturando; the invoice being built is not cancelled.
        /// </summary>
        private void closeModalFactura()
        {

            isFacturando = false;
        }

        /// <summary>
        /// Antes de timbrar CFDI 4.0 se revisa la modalidad de facturación del cliente de la orden:
        ///  - Nota de venta: no se permite timbrar.
        ///  - A petición del cliente: se abre el modal para elegir el uso del CFDI (G03 por defecto).
        ///  - En otro caso se envía la solicitud sin uso del CFDI.
        /// </summary>
        public Task Facturar()
        {
            return IniciarFacturacion();
        }

        /// <summary>
        /// Three checks run before any request. First, the CFDI environment must be known, with one
        /// reload if it is not. Then the client's billing modality is checked: NotaDeVenta stops
        /// with an error, and PeticionCliente opens the CFDI-use modal preset to G03. Any other
        /// modality sends the request without a CFDI use.
        /// </summary>
        private async Task IniciarFacturacion()
        {
            if (AmbienteTimbrado is null)
            {
                await CargarAmbienteTimbrado();
                if (AmbienteTimbrado is null)
                {
                    await mostrarMensajes.MostrarMensajeError("No fue posible confirmar el ambiente CFDI del inquilino. No se inició el timbrado.");
                    return;
                }
            }

            var modalidad = ProveedorEstado.Orden.Cliente.ModalidadFacturacion;
            if (modalidad == ModalidadFacturacionCliente.NotaDeVenta)
            {
                await mostrarMensajes.MostrarMensajeError("Este cliente está configurado para nota de venta y no permite timbrar.");
                return;
            }
            if (modalidad == ModalidadFacturacionCliente.PreguntarUsoCfdi)
            {
                UsoCfdiSeleccionado = "G03";
                VerModalUsoCfdi = true;
                return;
            }

            await EnviarSolicitudFacturacion(null);
        }

        /// <summary>
        /// The code is checked with PoliticaFacturacionCliente.EsUsoPreguntable; an invalid choice
        /// keeps the modal open. The modal closes before sending, so a second click cannot submit
        /// again from it.
        /// </summary>
        private async Task ConfirmarUsoCfdi()
        {
            if (!PoliticaFacturacionCliente.EsUsoPreguntable(UsoCfdiSeleccionado))
            {
                await mostrarMensajes.MostrarMensajeError("Seleccione G01 - Adquisición de mercancías o G03 - Gastos en general.");
                return;
            }
            VerModalUsoCfdi = false;
            await EnviarSolicitudFacturacion(UsoCfdiSeleccionado);
        }

        /// <summary>
        /// The bool argument is ignored; closing only hides the modal and no request is sent.
        /// </summary>
        private Task CerrarModalUsoCfdi(bool _)
        {
            VerModalUsoCfdi = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The server replies with the new request id. SolicitudActual is built locally as
        /// SolicitudActiva until the hub pushes the real state. On an error, nothing is subscribed
        /// and SolicitudActual keeps its previous value.
        /// </summary>
        private async Task EnviarSolicitudFacturacion(string? usoCfdi)
        {
            var request = new SolicitudFacturaRequest
            {
                OrdenId = ProveedorEstado.Orden.OrdenId,
                UsoCfdi = usoCfdi
            };
            var resp = await repositorio.Post<SolicitudFacturaRequest, Guid>("api/Factura/SolicitarFacturacion", request);
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }

            SolicitudActual = new SolicitudFactura
            {
                SolicitudFacturaId = resp.Response,
                OrdenId = ProveedorEstado.Orden.OrdenId,
                UsoCfdi = usoCfdi,
                Estatus = EstadoFacturacion.EnEspera
            };
            await ConectarFacturacionHub(SolicitudActual.SolicitudFacturaId);
            StateHasChanged();
        }

        /// <summary>
        /// Any earlier connection is disposed first, so a new request replaces the old subscription
        /// and never runs alongside it.
        /// </summary>
        private async Task ConectarFacturacionHub(Guid solicitudId)
        {
            if (_facturacionHub is not null) await _facturacionHub.DisposeAsync();

            _facturacionHub = new HubConnectionBuilder()
                .WithUrl(navigationManager.ToAbsoluteUri("/facturacionHub"))
                .WithAutomaticReconnect()
                .Build();

            _facturacionHub.On<SolicitudFactura>("FacturacionActualizada", async (solicitud) =>
            {
                await InvokeAsync(async () =>
                {
                    // The handler runs inside InvokeAsync so that state changes and rendering
                    // happen on the component's dispatcher. Updates for other request ids are
                    // ignored.
                    if (solicitud?.SolicitudFacturaId != solicitudId) return;
                    SolicitudActual = solicitud;
                    // Timbrada shows success and reloads invoices. An error message is shown only
                    // when the state is still Procesando and carries a MensajeError; every other
                    // update only refreshes SolicitudActual.
                    if (solicitud.Estatus == EstadoFacturacion.Exitoso)
                    {
                        await mostrarMensajes.MostrarMensajeExitoso("Factura timbrada correctamente.");
                        await CargarFacturas();
                    }
                    else if (solicitud.Estatus == EstadoFacturacion.Facturando
                             && !string.IsNullOrWhiteSpace(solicitud.MensajeError))
                    {
                        await mostrarMensajes.MostrarMensajeError(solicitud.MensajeError);
                    }
                    StateHasChanged();
                });
            });

            // The connection must be started before SendAsync. The subscription message then
            // registers this request id on the server.
            await _facturacionHub.StartAsync();
            await _facturacionHub.SendAsync("SuscribirSolicitud", solicitudId.ToString());
            // A reconnect opens a new connection on the server, so the request id is registered again.
            _facturacionHub.Reconnected += _ => _facturacionHub.SendAsync("SuscribirSolicitud", solicitudId.ToString());
        }
        /// <summary>
        /// Closes the invoicing hub connection when the page is disposed, if one was ever opened.
        /// </summary>
        public async ValueTask DisposeAsync() { if (_facturacionHub is not null) await _facturacionHub.DisposeAsync(); }

        /// <summary>
        /// The file is requested by the key "id.ext". The bytes are sent to the JS saveAsFile
        /// function as Base64 under the name the server returns.
        /// </summary>
        public async Task DescargarArchivo(Guid id, string ext)
        {
            var archivo = await repositorio.Get<ArchivoMongo>($"api/Archivos/{id.ToString() + "." + ext}");
            if (archivo.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await archivo.GetBody());
                return;
            }

            var archivoMongo = archivo.Response;
            await JS.InvokeAsync<object>("saveAsFile", archivoMongo.NombreArchivo, Convert.ToBase64String(archivo.Response.ArchivoEnBytes));

        }


        /// <summary>
        /// Downloads a stored file by id alone and saves it under the server's file name.
        /// </summary>
        public async Task DescargarPDF(Guid id)
        {

            var archivo = await repositorio.Get<ArchivoMongo>($"api/Imagenes/DercargarArchivoMongo/{id}");
            if (archivo.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await archivo.GetBody());
                return;
            }


            var archivoMongo = archivo.Response;
            await JS.InvokeAsync<object>("saveAsFile", archivoMongo.NombreArchivo, Convert.ToBase64String(archivo.Response.ArchivoEnBytes));

        }

        /// <summary>
        /// Same endpoint as DescargarPDF, but the saved file takes the name from the DTO passed in
        /// rather than the fetched record.
        /// </summary>
        public async Task Descargar(ArchivoMongoDTO archivo)
        {
            var archivoMongo = await repositorio.Get<ArchivoMongo>($"api/Imagenes/DercargarArchivoMongo/{archivo.ArchivoId}");
            await JS.InvokeAsync<object>("saveAsFile", archivo.NombreArchivo, Convert.ToBase64String(archivoMongo.Response.ArchivoEnBytes));
        }

        /// <summary>
        /// After confirmation, the copy is done by ProveedorEstado.CopiarOrdenACotizacion; this
        /// page sends no request itself.
        /// </summary>
        public async Task ConfirmarCopiarOrdenACotizacion()
        {

            var mostrar = $"¿Desea copiar la Orden #{ProveedorEstado.Orden.FolioOrden} a una nueva cotización?";

            if (await JS.Confirm("Confirmar", mostrar, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question))
            {
                await ProveedorEstado.CopiarOrdenACotizacion();
            }
        }

        /// <summary>
        /// The prompt warns that the order folio is lost and any deducted stock is returned.
        /// Nothing is sent unless the user confirms.
        /// </summary>
        public async Task ConfirmarRegresarACotizacion()
        {
            var mostrar = $"¿Desea regresar la Orden #{ProveedorEstado.Orden.FolioOrden} a ser la cotización #{ProveedorEstado.Orden.FolioCotizacion}? Perderá su folio de orden y el inventario descontado se devuelve.";

            if (!await JS.Confirm("Confirmar", mostrar, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question))
            {
                return;
            }

            var command = new RegresarACotizacionDTO { OrdenId = ProveedorEstado.Orden.OrdenId };
            // On success, the order is reloaded so the page shows it as a quote again.
            var resp = await repositorio.Put("api/Orden/RegresarACotizacion", command);
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("La orden regresó a ser cotización");
                await CargarDetalleOrden(ProveedorEstado.Orden.OrdenId);
            }
        }


        /// <summary>
        /// Only opens the reconciliation modal; contracts are loaded separately by CargarContratos.
        /// </summary>
        public async Task ConciliarContrato()
        {
            Vermodalconciliacion = true;

        }
        /// <summary>
        /// Hides the modal; contracts already added stay in ContratosSeleccionados.
        /// </summary>
        private void closeModalConciliacion()
        {
            Vermodalconciliacion = false;
        }


        /// <summary>
        /// Starts null despite the null! initialiser; AgregarContratos checks for null before using
        /// it.
        /// </summary>
        public Contrato ContratoSeleccionado { get; set; } = null!;


        /// <summary>
        /// Loads the contracts the server offers for reconciling this order into ListaContratos.
        /// </summary>
        public async Task CargarContratos()
        {
            var result = await repositorio.Get<List<Contrato>>($"api/Contrato/Contratosparaconciliar/{ProveedorEstado.Orden.OrdenId}");
            ListaContratos = result.Response;
        }

        /// <summary>
        /// Adds the selected contract to the order once. Duplicates are matched by ContratoId, so
        /// the same contract cannot be counted twice.
        /// </summary>
        private async Task AgregarContratos()
        {
            if (ContratoSeleccionado == null)
            {
                await mostrarMensajes.MostrarMensajeError("No has seleccionado un contrato");
                return;
            }
            if (ContratosSeleccionados.Where(x => x.Contrato.ContratoId == ContratoSeleccionado.ContratoId).Count() > 0)
            {
                await mostrarMensajes.MostrarMensajeError($"Ya habías agregado '{ContratoSeleccionado.Nombre}' a la orden");
                return;
            }

            var contratosorden = new ContratoOrden { Orden = ProveedorEstado.Orden, Contrato = ContratoSeleccionado };
            ContratosSeleccionados.Add(contratosorden);
            // Both totals are summed again over the whole list after each add, not incremented.
            // With contracts of Importe 100 and 250, SubTotal becomes 350.
            SubTotal = ContratosSeleccionados.Sum(x => x.Contrato.Importe);
            Total = ContratosSeleccionados.Sum(x => x.Contrato.Importe_con_Impuesto);
        }

    }
}
