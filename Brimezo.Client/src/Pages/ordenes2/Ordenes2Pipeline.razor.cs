/*
 * Shows staff a board of orders grouped into columns by fulfilment stage, and moves each order
 * forward through server workflow endpoints. The order list is loaded into Ordenes, and every
 * column, summary count and card menu is derived from it. ObtenerEtapa maps each order to a stage
 * label, so changing that mapping changes both where cards appear and what is counted. Each action
 * sends one request, shows the server's message, and then reloads the whole list instead of
 * patching a single order. Three modals (cancel, ship and shipment tracking) are always in the
 * render tree; the open and close methods set flag fields that show or hide them. The markup is
 * built by hand in BuildRenderTree and in small helpers that return RenderFragment delegates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.CampoTexto;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Switch;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.ordenes2
{
    /// <summary>
    /// Only users in the admin role can reach the page, which is served at /ordenes2.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/ordenes2")]
    public class Ordenes2Pipeline : ComponentBase
    {
        /// <summary>
        /// Used only for the confirmation dialog shown before an order is turned back into a quote.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        /// <summary>
        /// Every server call goes through this repository; each response exposes an Error flag, a
        /// typed Response and the body text, which is shown to the user on failure.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Holds the orders from the last load. It is replaced with an empty list when loading
        /// fails, so the empty state shows instead of stale cards.
        /// </summary>
        private List<OrdenPipelineDTO> Ordenes = new List<OrdenPipelineDTO>();
        /// <summary>
        /// Starts true so the first render shows the spinner while OnInitializedAsync is still
        /// loading.
        /// </summary>
        private bool Cargando = true;

        // Cancelación
        private bool VerModalCancelar = false;
        /// <summary>
        /// The order chosen from a card menu. CancelarOrden reads its id and folio, so
        /// AbrirModalCancelar must set it before the modal can be submitted.
        /// </summary>
        private OrdenPipelineDTO OrdenACancelar;
        private string MotivoCancelacion = "";

        /// <summary>
        /// Flipped by the header switch. When true, ColumnasVisibles adds a Canceladas column; when
        /// false, cancelled orders stay in Ordenes but no column shows them.
        /// </summary>
        private bool MostrarCanceladas = false;

        // Embarque manual
        private bool VerModalEmbarcar = false;
        /// <summary>
        /// The order the shipping modal was opened for; EmbarcarOrden posts to this order's id.
        /// </summary>
        private OrdenPipelineDTO OrdenAEmbarcar;
        /// <summary>
        /// Holds the carrier, tracking number, service, weight and notes typed into the modal, plus
        /// the lines filled in just before posting. A fresh instance is created each time the modal
        /// opens, so earlier input never carries over to another order.
        /// </summary>
        private EmbarcarOrdenDTO DatosEmbarque = new();
        /// <summary>
        /// Per-line quantities provided by the server. The table inputs write the amount to ship
        /// straight into these line objects, and EmbarcarOrden reads the amounts back from here.
        /// </summary>
        private PreparacionEnvioOrdenDTO PreparacionEmbarque = new();
        /// <summary>
        /// While true, the shipping modal shows a spinner instead of the lines table.
        /// </summary>
        private bool CargandoPreparacionEmbarque = false;

        private bool VerModalEnvios = false;
        private bool CargandoEnvios = false;
        /// <summary>
        /// The order whose shipments the tracking modal lists. CargarEnvios and
        /// ConfirmarEntregaEnvio build their URLs from its id, so it must be set before either
        /// runs.
        /// </summary>
        private OrdenPipelineDTO OrdenSeguimiento;
        /// <summary>
        /// Shipments shown in the tracking modal; emptied on a failed load so the modal shows its
        /// no-shipments notice.
        /// </summary>
        private List<EnvioOrdenResumenDTO> EnviosOrden = new();

        protected override async Task OnInitializedAsync()
        {
            await CargarPipeline();
        }

        /// <summary>
        /// Shared reload used after loading the page and after every successful action. It turns on
        /// the spinner, fetches the full pipeline, and always ends with Cargando false, even on
        /// error.
        /// </summary>
        private async Task CargarPipeline()
        {
            Cargando = true;
            var resp = await repositorio.Get<List<OrdenPipelineDTO>>("api/ordenes2/pipeline");

            if (resp.Error)
            {
                // Shows the server's error body as the message.
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                Ordenes = new List<OrdenPipelineDTO>();
            }
            else
            {
                // A null body counts as an empty list, so the LINQ queries over Ordenes never meet
                // null.
                Ordenes = resp.Response ?? new List<OrdenPipelineDTO>();
            }

            Cargando = false;
            // Forces a re-render so the board reflects the new list even when this runs in the
            // middle of a longer handler such as ConfirmarEntregaEnvio.
            StateHasChanged();
        }

        /// <summary>
        /// Returns the exact column name that ColumnasVisibles and the summary use, and the two
        /// sets of strings must match character for character or the order lands in no column. The
        /// cancelled flag is checked first, so a cancelled order goes only to Canceladas whatever
        /// its fulfilment state. Any state not listed, including Pendiente, falls into Pendientes.
        /// </summary>
        private string ObtenerEtapa(OrdenPipelineDTO ord)
        {
            if (ord.Cancelada) return "Canceladas";

            return ord.EstadoCumplimiento switch
            {
                EstadoCumplimientoOrden.PendienteReserva => "Con faltantes",
                EstadoCumplimientoOrden.Reservada => "Reservadas",
                EstadoCumplimientoOrden.EnSurtido => "En surtido",
                EstadoCumplimientoOrden.Surtida => "Surtidas",
                EstadoCumplimientoOrden.Empacada => "Empacadas",
                EstadoCumplimientoOrden.ParcialmenteEnviada => "Embarques parciales",
                EstadoCumplimientoOrden.Enviada => "En tránsito",
                EstadoCumplimientoOrden.Entregada => "Entregadas",
                EstadoCumplimientoOrden.Incidencia => "Incidencias",
                EstadoCumplimientoOrden.NoRequiereEnvio => "Sin envío",
                _ => "Pendientes",
            };
        }

        /// <summary>
        /// Runs the stage mapping over every order on each call; Tablero calls it once for each
        /// visible column on every render.
        /// </summary>
        private List<OrdenPipelineDTO> PorEtapa(string etapa) =>
            Ordenes.Where(x => ObtenerEtapa(x) == etapa).ToList();

        /// <summary>
        /// Uses the same mapping as PorEtapa, so a cancelled order is never counted under any stage
        /// except Canceladas.
        /// </summary>
        private int ContarEtapa(string etapa) =>
            Ordenes.Count(x => ObtenerEtapa(x) == etapa);

        /// <summary>
        /// Combines the three warehouse states into one summary figure by checking the fulfilment
        /// state directly, not the stage label. For example, 2 EnSurtido, 1 Surtida and 3 Empacada
        /// give 6.
        /// </summary>
        private int ContarEnAlmacen() =>
            Ordenes.Count(x => x.EstadoCumplimiento is
                EstadoCumplimientoOrden.EnSurtido
                or EstadoCumplimientoOrden.Surtida
                or EstadoCumplimientoOrden.Empacada);

        /// <summary>
        /// Partial shipments count as in transit, so this one figure covers both the Embarques
        /// parciales and En tránsito columns.
        /// </summary>
        private int ContarEnTransito() =>
            Ordenes.Count(x => x.EstadoCumplimiento
                is EstadoCumplimientoOrden.Enviada
                or EstadoCumplimientoOrden.ParcialmenteEnviada);

        /// <summary>
        /// True only for orders that are not cancelled and have not started picking: pending, short
        /// of stock, reserved, or without shipment. AccionesOrden uses it to decide whether to
        /// offer both cancelling and returning to a quote.
        /// </summary>
        private static bool PuedeDeshacerOperacion(OrdenPipelineDTO orden) =>
            !orden.Cancelada && orden.EstadoCumplimiento is
                EstadoCumplimientoOrden.NoIniciada
                or EstadoCumplimientoOrden.PendienteReserva
                or EstadoCumplimientoOrden.Reservada
                or EstadoCumplimientoOrden.NoRequiereEnvio;

        /// <summary>
        /// Share of the billable amount that has been collected, over orders that are not
        /// cancelled. Example: totals 1000 and 500 with 600 and 0 paid give 600*100/1500 = 40,
        /// shown as "40%". A third collected gives 33.333…, which the "0.#" format shows as
        /// "33.3%". A total of zero or less returns "0%", which also avoids dividing by zero.
        /// </summary>
        private string TasaDeCobro
        {
            get
            {
                var ordenesOperadas = Ordenes.Where(x => !x.Cancelada).ToList();
                var totalFacturable = ordenesOperadas.Sum(x => x.Total);
                var cobrado = ordenesOperadas.Sum(x => x.Pagado);
                if (totalFacturable <= 0) return "0%";
                return (cobrado * 100 / totalFacturable).ToString("0.#") + "%";
            }
        }

        /// <summary>
        /// Rebuilt on every access. The fixed columns always appear, even when empty. Pendientes
        /// and Incidencias appear only when they hold orders, and Canceladas only while the switch
        /// is on.
        /// </summary>
        private List<ColumnaPipeline> ColumnasVisibles
        {
            get
            {
                var columnas = new List<ColumnaPipeline>
                {
                    new ColumnaPipeline { Nombre = "Con faltantes", ClaseCabecera = "bg-soft-danger text-danger" },
                    new ColumnaPipeline { Nombre = "Reservadas", ClaseCabecera = "bg-soft-primary text-primary" },
                    new ColumnaPipeline { Nombre = "En surtido", ClaseCabecera = "bg-soft-warning text-warning" },
                    new ColumnaPipeline { Nombre = "Surtidas", ClaseCabecera = "bg-soft-info text-info" },
                    new ColumnaPipeline { Nombre = "Empacadas", ClaseCabecera = "bg-soft-info text-info" },
                    new ColumnaPipeline { Nombre = "Embarques parciales", ClaseCabecera = "bg-soft-warning text-warning" },
                    new ColumnaPipeline { Nombre = "En tránsito", ClaseCabecera = "bg-soft-primary text-primary" },
                    new ColumnaPipeline { Nombre = "Entregadas", ClaseCabecera = "bg-soft-success text-success" },
                    new ColumnaPipeline { Nombre = "Sin envío", ClaseCabecera = "bg-soft-secondary text-secondary" }
                };

                // Incidencias is inserted at index 0 first, and Pendientes is then inserted in
                // front of it. The board therefore starts with Pendientes, then Incidencias, then
                // Con faltantes.
                if (ContarEtapa("Incidencias") > 0)
                    columnas.Insert(0, new ColumnaPipeline { Nombre = "Incidencias", ClaseCabecera = "bg-soft-danger text-danger" });

                if (ContarEtapa("Pendientes") > 0)
                    columnas.Insert(0, new ColumnaPipeline { Nombre = "Pendientes", ClaseCabecera = "bg-200 text-600" });

                if (MostrarCanceladas)
                    columnas.Add(new ColumnaPipeline { Nombre = "Canceladas", ClaseCabecera = "bg-200 text-600" });

                return columnas;
            }
        }

        private void VerDetalle(System.Guid Id)
        {
            navigationManager.NavigateTo(navigationManager.ConRetornoActual($"orden-detalles/{Id}"));
        }

        private void RegistrarPago(OrdenPipelineDTO ord)
        {
            // Payment is registered on another page. Coming back to this route creates the
            // component again, so OnInitializedAsync reloads the board with the new balance.
            navigationManager.NavigateTo($"formulario-metodopago/orden/{ord.OrdenId}");
        }

        /// <summary>
        /// Used both to retry the stock reservation for orders short of stock and to bring a
        /// pending order into the workflow. After a successful response, the server's
        /// ReservaCompleta flag decides whether the success message or the still-short message is
        /// shown, and the board reloads in both cases.
        /// </summary>
        private async Task ReintentarReserva(OrdenPipelineDTO ord)
        {
            var resp = await repositorio.Post<object, AceptarOrdenResultadoDTO>
                ($"api/Orden/{ord.OrdenId}/workflow/reservar", null);

            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }

            var mensaje = resp.Response.ReservaCompleta
                ? "Reserva de inventario completada"
                : "La orden todavía tiene faltantes de inventario";
            await mostrarMensajes.MostrarMensajeExitoso(mensaje);
            await CargarPipeline();
        }

        /// <summary>
        /// Ejecuta una transición explícita de la máquina de estados de la orden.
        /// No fabrica clicks de surtido ni empaque: usa los endpoints del flujo real.
        /// </summary>
        private async Task EjecutarTransicion(OrdenPipelineDTO ord, string accion, string mensaje)
        {
            // accion is the last path segment, one of iniciar-surtido, marcar-surtida or
            // marcar-empacada as supplied by AccionesOrden. On error the board is left as it was
            // and not reloaded.
            var resp = await repositorio.Post<object>($"api/Orden/{ord.OrdenId}/workflow/{accion}", null);

            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso(mensaje);
            await CargarPipeline();
        }

        #region Workflow de embarque manual

        /// <summary>
        /// The modal opens and the spinner flag is set before the request is awaited, so the render
        /// that happens during the await already shows the modal loading. The shipping data is
        /// reset here, so every order starts with a blank form.
        /// </summary>
        private async Task AbrirModalEmbarcar(OrdenPipelineDTO ord)
        {
            OrdenAEmbarcar = ord;
            DatosEmbarque = new EmbarcarOrdenDTO();
            // Temporary placeholder that holds only the order id until the server's preparation
            // data arrives.
            PreparacionEmbarque = new PreparacionEnvioOrdenDTO { OrdenId = ord.OrdenId };
            CargandoPreparacionEmbarque = true;
            VerModalEmbarcar = true;

            var preparacion = await repositorio.Get<PreparacionEnvioOrdenDTO>(
                $"api/Orden/{ord.OrdenId}/workflow/preparacion-envio");

            CargandoPreparacionEmbarque = false;

            if (preparacion.Error)
            {
                // On failure the modal closes again, so a form with no server lines cannot be
                // submitted.
                VerModalEmbarcar = false;
                await mostrarMensajes.MostrarMensajeError(await preparacion.GetBody());
                return;
            }

            // A null body becomes an empty preparation, which the modal then shows as the
            // no-quantities warning.
            PreparacionEmbarque = preparacion.Response ?? new PreparacionEnvioOrdenDTO();
        }

        private void CerrarModalEmbarcar()
        {
            VerModalEmbarcar = false;
        }

        /// <summary>
        /// Checks the input in a fixed order: carrier and tracking number, then each quantity's
        /// range, then that at least one line has a quantity. The first failing check shows its
        /// message and leaves the modal open so the user can correct the input. The modal closes
        /// only after the server accepts the shipment.
        /// </summary>
        private async Task EmbarcarOrden()
        {
            if (string.IsNullOrWhiteSpace(DatosEmbarque.Transportista)
                || string.IsNullOrWhiteSpace(DatosEmbarque.NumeroGuia))
            {
                await mostrarMensajes.MostrarMensajeError("Transportista y número de guía son requeridos");
                return;
            }

            // Each amount is checked again against what the server reported as available, because
            // the input's min and max do not stop a typed out-of-range value from reaching the
            // binder. For example, with 5 available, an entry of 7 is rejected here.
            if (PreparacionEmbarque.Lineas.Any(x =>
                x.CantidadAEnviar < 0 || x.CantidadAEnviar > x.CantidadDisponibleParaEnvio))
            {
                await mostrarMensajes.MostrarMensajeError("Revisa las cantidades del embarque");
                return;
            }

            // Only lines with a positive amount are sent. For example, with 5 and 3 available and
            // 2 and 0 entered, the request carries one line with quantity 2.
            DatosEmbarque.Lineas = PreparacionEmbarque.Lineas
                .Where(x => x.CantidadAEnviar > 0)
                .Select(x => new EmbarcarOrdenLineaDTO
                {
                    ArticuloCarritoId = x.ArticuloCarritoId,
                    Cantidad = x.CantidadAEnviar
                })
                .ToList();

            if (DatosEmbarque.Lineas.Count == 0)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona al menos una cantidad para embarcar");
                return;
            }

            var resp = await repositorio.Post<EmbarcarOrdenDTO, EmbarcarOrdenResultadoDTO>(
                $"api/Orden/{OrdenAEmbarcar.OrdenId}/workflow/embarcar", DatosEmbarque);

            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }

            VerModalEmbarcar = false;
            // For a partial shipment the message includes the remaining quantity, shown with up to
            // four decimals, so 2.5 displays as "2.5" and 3 as "3".
            await mostrarMensajes.MostrarMensajeExitoso(resp.Response.EsParcial
                ? $"Embarque parcial registrado; quedan {resp.Response.CantidadPendiente:0.####} unidades"
                : "Orden embarcada completamente");
            await CargarPipeline();
        }

        /// <summary>
        /// OrdenSeguimiento is set before loading because CargarEnvios builds its URL from it. The
        /// modal opens at once and shows the spinner while the shipments load.
        /// </summary>
        private async Task AbrirModalEnvios(OrdenPipelineDTO ord)
        {
            OrdenSeguimiento = ord;
            VerModalEnvios = true;
            await CargarEnvios();
        }

        /// <summary>
        /// Runs again after a delivery is confirmed, to refresh the list inside the open modal.
        /// </summary>
        private async Task CargarEnvios()
        {
            CargandoEnvios = true;
            var resp = await repositorio.Get<List<EnvioOrdenResumenDTO>>(
                $"api/Orden/{OrdenSeguimiento.OrdenId}/workflow/envios");
            CargandoEnvios = false;

            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                EnviosOrden = new List<EnvioOrdenResumenDTO>();
                return;
            }

            EnviosOrden = resp.Response ?? new List<EnvioOrdenResumenDTO>();
        }

        private void CerrarModalEnvios()
        {
            VerModalEnvios = false;
        }

        /// <summary>
        /// After a confirmed delivery, the shipments reload first and then the whole board, so the
        /// modal and the order's column both show the new state.
        /// </summary>
        private async Task ConfirmarEntregaEnvio(EnvioOrdenResumenDTO envio)
        {
            var resp = await repositorio.Post<object>(
                $"api/Orden/{OrdenSeguimiento.OrdenId}/workflow/envios/{envio.EnvioOrdenId}/entregar", null);

            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso("Entrega del envío confirmada");
            await CargarEnvios();
            await CargarPipeline();
        }

        /// <summary>
        /// Singular label for the state chip on a card, unlike the plural column names from
        /// ObtenerEtapa. Unlisted values read as Pendiente.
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
            _ => "Pendiente",
        };

        /// <summary>
        /// Badge classes for the state chip. Any state not listed, such as Pendiente, Surtida or
        /// Empacada, gets the warning style.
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
        /// Values not listed fall back to the enum member's own name.
        /// </summary>
        private static string TextoEstadoEnvio(EstadoEnvioOrden estado) => estado switch
        {
            EstadoEnvioOrden.Preparando => "Preparando",
            EstadoEnvioOrden.EnTransito => "En tránsito",
            EstadoEnvioOrden.Entregado => "Entregado",
            EstadoEnvioOrden.Incidencia => "Incidencia",
            EstadoEnvioOrden.Cancelado => "Cancelado",
            _ => estado.ToString()
        };

        /// <summary>
        /// Preparing, cancelled and any other unlisted shipment states share the grey style.
        /// </summary>
        private static string ClaseEstadoEnvio(EstadoEnvioOrden estado) => estado switch
        {
            EstadoEnvioOrden.Entregado => "badge badge-pill badge-soft-success fs--2",
            EstadoEnvioOrden.Incidencia => "badge badge-pill badge-soft-danger fs--2",
            EstadoEnvioOrden.EnTransito => "badge badge-pill badge-soft-info fs--2",
            _ => "badge badge-pill badge-soft-secondary fs--2"
        };

        #endregion

        #region Cancelación

        /// <summary>
        /// Clears the reason each time the modal opens, so text typed for an earlier order is not
        /// sent again.
        /// </summary>
        private void AbrirModalCancelar(OrdenPipelineDTO ord)
        {
            OrdenACancelar = ord;
            MotivoCancelacion = "";
            VerModalCancelar = true;
        }

        private void CerrarModalCancelar()
        {
            VerModalCancelar = false;
        }

        /// <summary>
        /// The reason is required before any request is sent. On a server error the modal stays
        /// open with the typed reason; on success it closes and the board reloads.
        /// </summary>
        private async Task CancelarOrden()
        {
            if (string.IsNullOrWhiteSpace(MotivoCancelacion))
            {
                await mostrarMensajes.MostrarMensajeError("El motivo de cancelación es requerido");
                return;
            }

            var dto = new CancelarOrdenDTO
            {
                OrdenId = OrdenACancelar.OrdenId,
                MotivoCancelacion = MotivoCancelacion
            };

            var resp = await repositorio.Put("api/Orden/CancelarOrden", dto);

            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso($"Orden #{OrdenACancelar.FolioOrden} cancelada correctamente");
                VerModalCancelar = false;
                await CargarPipeline();
            }
        }

        /// <summary>
        /// Operación de reversión: la orden deja de ser orden y vuelve a ser
        /// cotización con su folio original. No es cancelación comercial.
        /// </summary>
        private async Task RegresarACotizacion(OrdenPipelineDTO ord)
        {
            // The prompt names both the order folio and the quote folio, so the user can see which
            // quote number the order will return to.
            var mensaje = $"¿Desea regresar la orden #{ord.FolioOrden} a ser la cotización #{ord.FolioCotizacion}? "
                          + "Perderá su folio de orden, el inventario descontado se devuelve y la encontrarás en Cotizar 2.";

            var confirmado = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            // Nothing is sent unless the user confirms the dialog.
            if (!confirmado) return;

            var dto = new RegresarACotizacionDTO
            {
                OrdenId = ord.OrdenId
            };

            var resp = await repositorio.Put("api/Orden/RegresarACotizacion", dto);

            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso(
                    $"La orden #{ord.FolioOrden} regresó a ser la cotización #{ord.FolioCotizacion}");
                await CargarPipeline();
            }
        }

        #endregion

        #region Vista

        /// <summary>
        /// Sequence numbers are fixed literals so the renderer can match frames between renders;
        /// reusing one for different content in the same builder would mix up updates. The header
        /// always renders, followed by exactly one of the spinner, the empty state, or the summary
        /// plus board. The three modals are always added, so opening one only changes its
        /// visibility parameter instead of inserting a component.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3 order-mobile-page");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)Encabezado);
            builder.CloseComponent();

            if (Cargando)
            {
                builder.OpenComponent<BarraProgresivaCircular>(3);
                builder.AddComponentParameter(4, "IsLoading", Cargando);
                builder.CloseComponent();
            }
            else if (Ordenes.Count == 0)
            {
                // Also shown after a failed load, because CargarPipeline empties the list on
                // error.
                builder.AddContent(5, (RenderFragment)SinOrdenes);
            }
            else
            {
                builder.AddContent(6, (RenderFragment)Resumen);
                builder.AddContent(7, (RenderFragment)Tablero);
            }

            builder.AddContent(8, (RenderFragment)ModalCancelar);
            builder.AddContent(9, (RenderFragment)ModalEmbarcar);
            builder.AddContent(10, (RenderFragment)ModalEnvios);
        }

        /// <summary>
        /// The switch's callback is created on this component, so flipping it re-renders the page.
        /// ColumnasVisibles is then evaluated again and adds or removes the Canceladas column.
        /// </summary>
        private void Encabezado(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(0);
            builder.AddComponentParameter(1, "Class", "card-header");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(0, "div");
                cabecera.AddAttribute(1, "class", "row");

                cabecera.OpenElement(2, "div");
                cabecera.AddAttribute(3, "class", "col");
                cabecera.AddContent(4, ComoTexto(Typo.h5, "mb-0", "Ordenes 2 — Ciclo de Vida de Órdenes"));
                cabecera.AddContent(5, ComoTexto(Typo.body2, "fs--1 text-500 mb-0", "Da seguimiento desde la reserva de inventario hasta la entrega"));
                cabecera.CloseElement();

                cabecera.OpenElement(6, "div");
                cabecera.AddAttribute(7, "class", "col-auto d-flex align-items-center");
                cabecera.OpenComponent<Switch<bool>>(8);
                cabecera.AddComponentParameter(9, "Label", "Mostrar canceladas");
                cabecera.AddComponentParameter(10, "Id", "switchCanceladas");
                cabecera.AddComponentParameter(11, "Name", "switchCanceladas");
                cabecera.AddComponentParameter(12, "Value", MostrarCanceladas);
                cabecera.AddComponentParameter(13, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, (bool valor) => MostrarCanceladas = valor));
                cabecera.CloseComponent();
                cabecera.CloseElement();

                cabecera.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The button navigates to the cotizar2 route, where quotes are accepted and become orders.
        /// </summary>
        private void SinOrdenes(RenderTreeBuilder builder)
        {
            builder.AddContent(0, EnTarjeta("card mb-3", "card-body text-center py-5", contenido =>
            {
                contenido.AddContent(0, ComoIcono("fas fa-dolly fs-4 text-300 mb-3"));
                contenido.AddContent(1, ComoTexto(Typo.h5, "mb-2", "Aún no hay órdenes"));
                contenido.AddContent(2, ComoTexto(Typo.body2, "text-500 mb-3",
                    "Acepta una cotización en el pipeline de Cotizar 2 para comenzar a darle seguimiento a la orden."));

                contenido.OpenComponent<Boton>(3);
                contenido.AddComponentParameter(4, "Class", "btn btn-primary btn-sm");
                contenido.AddComponentParameter(5, "ButtonType", ButtonType.Button);
                contenido.AddComponentParameter(6, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo("cotizar2")));
                contenido.AddComponentParameter(7, "ChildContent", (RenderFragment)(boton =>
                {
                    boton.AddContent(0, ComoIcono("fas fa-funnel-dollar mr-1"));
                    boton.AddContent(1, "Ir a Cotizar 2");
                }));
                contenido.CloseComponent();
            }));
        }

        /// <summary>
        /// Five figures. "Listas para surtir" is the count of the Reservadas stage, while "En
        /// almacén" and "En tránsito" use the grouped state counts rather than single columns.
        /// </summary>
        private void Resumen(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row mb-3");
            builder.AddContent(2, TarjetaResumen("Con faltantes", ContarEtapa("Con faltantes"), "Pendientes de reservar", "fs--1 text-danger mb-0"));
            builder.AddContent(3, TarjetaResumen("Listas para surtir", ContarEtapa("Reservadas"), "Inventario reservado", "fs--1 text-primary mb-0"));
            builder.AddContent(4, TarjetaResumen("En almacén", ContarEnAlmacen(), "Surtido y empaque", "fs--1 text-warning mb-0"));
            builder.AddContent(5, TarjetaResumen("En tránsito", ContarEnTransito(), "Embarques activos", "fs--1 text-info mb-0"));
            builder.AddContent(6, TarjetaResumen("Entregadas", ContarEtapa("Entregadas"), "Entrega confirmada", "fs--1 text-success mb-0"));
            builder.CloseElement();

            // The notice appears once 300 or more orders are loaded, as a reminder that the
            // figures cover only the orders on the board.
            if (Ordenes.Count >= 300)
            {
                builder.AddContent(7, ComoTexto(Typo.body2, "fs--1 text-500 mb-2",
                    "Mostrando las 300 órdenes más recientes; el resumen se calcula solo sobre ellas."));
            }
        }

        /// <summary>
        /// Depends only on its arguments; each figure is a grid column, two per row on small
        /// screens through col-6.
        /// </summary>
        private static RenderFragment TarjetaResumen(string titulo, int cantidad, string detalle, string claseDetalle) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-6 col-md mb-2 mb-md-0");
            builder.AddContent(2, EnTarjeta("card h-100", "card-body py-3", contenido =>
            {
                contenido.AddContent(0, ComoTexto(Typo.body2, "fs--1 text-600 mb-1", titulo));
                contenido.AddContent(1, ComoTexto(Typo.h5, "mb-0", cantidad.ToString()));
                contenido.AddContent(2, ComoTexto(Typo.body2, claseDetalle, detalle));
            }));
            builder.CloseElement();
        };

        /// <summary>
        /// For each visible column, the matching orders are computed once and used for both the
        /// header badge count and the card list. The sequence numbers repeat on each loop pass,
        /// which is how the renderer expects content emitted in a loop.
        /// </summary>
        private void Tablero(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pipeline-strip");

            foreach (var columna in ColumnasVisibles)
            {
                var tarjetas = PorEtapa(columna.Nombre);

                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "pipeline-col");
                builder.OpenComponent<Card>(4);
                builder.AddComponentParameter(5, "Class", "card");
                builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(0);
                    tarjeta.AddComponentParameter(1, "Class", "card-header py-2 " + columna.ClaseCabecera);
                    tarjeta.AddComponentParameter(2, "ChildContent", ComoTexto(Typo.h6, "mb-0", titulo =>
                    {
                        titulo.AddContent(0, columna.Nombre);
                        titulo.AddContent(1, " ");
                        titulo.OpenElement(2, "span");
                        titulo.AddAttribute(3, "class", "badge badge-pill badge-light ml-1");
                        titulo.AddContent(4, tarjetas.Count);
                        titulo.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardContenido>(3);
                    tarjeta.AddComponentParameter(4, "Class", "card-body p-2");
                    tarjeta.AddComponentParameter(5, "ChildContent", (RenderFragment)(contenido =>
                    {
                        // An empty column shows a placeholder line instead of cards.
                        if (tarjetas.Count == 0)
                        {
                            contenido.AddContent(0, ComoTexto(Typo.body2, "fs--1 text-500 text-center mb-0 py-2", "Sin órdenes"));
                            return;
                        }

                        foreach (var ord in tarjetas)
                            contenido.AddContent(1, TarjetaOrden(ord));
                    }));
                    tarjeta.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Amounts are formatted with en-US currency rules, so 1234.5 shows as "$1,234.50" whatever
        /// the browser culture. The date uses a two-digit day, an abbreviated month name in the
        /// current culture and a four-digit year, and is omitted when the order has none.
        /// </summary>
        private RenderFragment TarjetaOrden(OrdenPipelineDTO ord) => builder =>
        {
            var formatoMoneda = new CultureInfo("en-US").NumberFormat;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "border rounded p-2 mb-2");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-start");
            builder.AddContent(4, ComoTexto(Typo.strong, "fs--1", folio =>
            {
                folio.AddContent(0, "#");
                folio.AddContent(1, ord.FolioOrden);
            }));
            builder.OpenComponent<Desplegable<string>>(5);
            builder.AddComponentParameter(6, "Class", "btn btn-link text-600 btn-sm btn-reveal p-0");
            builder.AddComponentParameter(7, "ClassDropdown", "dropdown text-sans-serif");
            builder.AddComponentParameter(8, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            builder.AddComponentParameter(9, "InitialTip", ComoIcono("fas fa-ellipsis-h fs--1"));
            builder.AddComponentParameter(10, "ChildContent", AccionesOrden(ord));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddContent(11, ComoTexto(Typo.body2, "fs--1 mb-1", ord.ClienteNombre));
            builder.AddContent(12, ComoTexto(Typo.strong, "fs--1 d-block mb-1", ord.Total.ToString("C", formatoMoneda)));

            if (ord.FechaOrden.HasValue)
                builder.AddContent(13, ComoTexto(Typo.body2, "fs--2 text-500 mb-1", ord.FechaOrden.Value.ToString("dd-MMM-yyyy")));

            // The state, payment, billing and tracking chips appear only on orders that are not
            // cancelled.
            if (!ord.Cancelada)
            {
                builder.AddContent(14, Chip(ClaseEstadoOperativo(ord.EstadoCumplimiento), "fas fa-box ml-1",
                    TextoEstadoOperativo(ord.EstadoCumplimiento)));

                // A balance of zero or less counts as fully paid.
                builder.AddContent(15, ord.Adeudo <= 0
                    ? Chip("badge badge-pill badge-soft-success fs--2", "fas fa-check-circle ml-1", "Pagada")
                    : Chip("badge badge-pill badge-soft-danger fs--2", "fas fa-coins ml-1", "Adeudo " + ord.Adeudo.ToString("C", formatoMoneda)));

                builder.AddContent(16, ChipFacturacion(ord));

                // The tracking chip shows carrier and tracking number, and appears only when a
                // tracking number exists.
                if (!string.IsNullOrWhiteSpace(ord.NumeroGuia))
                    builder.AddContent(17, Chip("badge badge-pill badge-soft-primary fs--2 ml-1", "fas fa-shipping-fast ml-1",
                        ord.Transportista + " " + ord.NumeroGuia));
            }

            // Placed outside the cancelled check, so a conciliated order shows this chip even when
            // cancelled.
            if (ord.Conciliada)
                builder.AddContent(18, Chip("badge badge-pill badge-soft-info fs--2 ml-1", "fas fa-link ml-1", "Conciliada"));

            builder.CloseElement();
        };

        /// <summary>
        /// Checked in priority order. Sales-note mode wins even when the order is invoiced. Next,
        /// an invoiced order shows its folio, or a plain label when there is no folio. Then an
        /// order that requires an invoice shows it as pending. Any other mode gets the question
        /// chip.
        /// </summary>
        private static RenderFragment ChipFacturacion(OrdenPipelineDTO ord)
        {
            if (ord.ModalidadFacturacion == ModalidadFacturacionCliente.NotaDeVenta)
                return Chip("badge badge-pill badge-soft-secondary fs--2 ml-1", "fas fa-receipt ml-1", "Nota de venta");

            if (ord.Facturada)
                return Chip("badge badge-pill badge-soft-info fs--2 ml-1", "fas fa-file-invoice ml-1",
                    string.IsNullOrWhiteSpace(ord.FacturaFolio) ? "Facturada" : "Factura " + ord.FacturaFolio);

            if (ord.ModalidadFacturacion == ModalidadFacturacionCliente.SiempreFacturar)
                return Chip("badge badge-pill badge-soft-warning fs--2 ml-1", "fas fa-file-invoice ml-1", "Factura pendiente");

            return Chip("badge badge-pill badge-soft-secondary fs--2 ml-1", "fas fa-question-circle ml-1", "Preguntar G01/G03");
        }

        /// <summary>
        /// Builds the card's dropdown menu. Ver Detalles is always present, and the other entries
        /// depend on balance, cancellation, conciliation, billing and fulfilment state. Each
        /// fulfilment state offers the one forward step the server workflow expects next. Empacada
        /// and EnvioParcial both open the shipping modal, under different labels.
        /// </summary>
        private RenderFragment AccionesOrden(OrdenPipelineDTO ord) => builder =>
        {
            builder.AddContent(0, EnlaceMenu("Ver Detalles", () => VerDetalle(ord.OrdenId)));

            // Payment is offered only while a balance remains on an order that is not cancelled.
            if (ord.Adeudo > 0 && !ord.Cancelada)
                builder.AddContent(1, EnlaceMenu("Registrar Pago", () => RegistrarPago(ord)));

            if (ord.EstadoCumplimiento == EstadoCumplimientoOrden.PendienteReserva)
                builder.AddContent(2, EnlaceMenu("Reintentar reserva", () => ReintentarReserva(ord)));

            // Pending orders enter the workflow through the same reservation call used for
            // retrying.
            if (ord.EstadoCumplimiento == EstadoCumplimientoOrden.NoIniciada)
                builder.AddContent(3, EnlaceMenu("Incorporar al workflow", () => ReintentarReserva(ord)));

            if (ord.EstadoCumplimiento == EstadoCumplimientoOrden.Reservada)
                builder.AddContent(4, EnlaceMenu("Iniciar surtido",
                    () => EjecutarTransicion(ord, "iniciar-surtido", "Surtido iniciado")));

            if (ord.EstadoCumplimiento == EstadoCumplimientoOrden.EnSurtido)
                builder.AddContent(5, EnlaceMenu("Marcar surtida",
                    () => EjecutarTransicion(ord, "marcar-surtida", "Orden marcada como surtida")));

            if (ord.EstadoCumplimiento == EstadoCumplimientoOrden.Surtida)
                builder.AddContent(6, EnlaceMenu("Marcar empacada",
                    () => EjecutarTransicion(ord, "marcar-empacada", "Orden empacada")));

            if (ord.EstadoCumplimiento is EstadoCumplimientoOrden.Empacada or EstadoCumplimientoOrden.ParcialmenteEnviada)
                builder.AddContent(7, EnlaceMenu(
                    ord.EstadoCumplimiento == EstadoCumplimientoOrden.Empacada ? "Embarcar" : "Crear siguiente embarque",
                    () => AbrirModalEmbarcar(ord)));

            // Shipment tracking is offered once at least one shipment may exist, including after
            // delivery.
            if (ord.EstadoCumplimiento is EstadoCumplimientoOrden.Enviada
                or EstadoCumplimientoOrden.Entregada
                or EstadoCumplimientoOrden.ParcialmenteEnviada)
                builder.AddContent(8, EnlaceMenu("Ver envíos y entregas", () => AbrirModalEnvios(ord)));

            // Stricter than cancelling: returning to a quote also requires that the order has no
            // invoice and no payment recorded.
            if (PuedeDeshacerOperacion(ord) && !ord.Conciliada && !ord.Facturada && ord.Pagado <= 0)
                builder.AddContent(9, EnlaceMenu("Regresar a Cotización", () => RegresarACotizacion(ord)));

            if (PuedeDeshacerOperacion(ord) && !ord.Conciliada)
                builder.AddContent(10, EnlaceMenu("Cancelar", () => AbrirModalCancelar(ord)));
        };

        /// <summary>
        /// The OK button submits through OnValidSubmit to CancelarOrden; closing only hides the
        /// modal and keeps the selected order.
        /// </summary>
        private void ModalCancelar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalContent>(0);
            builder.AddComponentParameter(1, "EsVisible", VerModalCancelar);
            builder.AddComponentParameter(2, "Titulo", "Cancelar Orden");
            builder.AddComponentParameter(3, "BotonesModal", ModalContent.TiposdeBoton.Ok);
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalCancelar));
            builder.AddComponentParameter(5, "OnValidSubmit", EventCallback.Factory.Create(this, CancelarOrden));
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenElement(0, "div");
                contenido.AddAttribute(1, "class", "form-group");
                contenido.AddContent(2, Etiqueta("Motivo de Cancelación"));
                contenido.OpenElement(3, "textarea");
                contenido.AddAttribute(4, "class", "form-control");
                contenido.AddAttribute(5, "rows", "3");
                contenido.AddAttribute(6, "placeholder", "Ingresa el motivo de cancelación...");
                // Setting the value, adding an onchange binder and calling SetUpdatesAttributeName
                // together make a two-way binding. The text is stored when the field changes and
                // loses focus, not on each keystroke.
                contenido.AddAttribute(7, "value", BindConverter.FormatValue(MotivoCancelacion));
                contenido.AddAttribute(8, "onchange",
                    EventCallback.Factory.CreateBinder(this, (string valor) => MotivoCancelacion = valor, MotivoCancelacion));
                contenido.SetUpdatesAttributeName("value");
                contenido.CloseElement();
                contenido.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Shows the lines table only when the preparation has loaded and has lines, otherwise the
        /// spinner or a warning. The carrier, tracking, service, weight and notes fields below
        /// always show and write into DatosEmbarque.
        /// </summary>
        private void ModalEmbarcar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalContent>(0);
            builder.AddComponentParameter(1, "EsVisible", VerModalEmbarcar);
            builder.AddComponentParameter(2, "Titulo", "Embarcar Orden");
            builder.AddComponentParameter(3, "BotonesModal", ModalContent.TiposdeBoton.Ok);
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalEmbarcar));
            builder.AddComponentParameter(5, "OnValidSubmit", EventCallback.Factory.Create(this, EmbarcarOrden));
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(contenido =>
            {
                if (CargandoPreparacionEmbarque)
                {
                    contenido.OpenComponent<BarraProgresivaCircular>(0);
                    contenido.AddComponentParameter(1, "IsLoading", true);
                    contenido.CloseComponent();
                }
                else if (PreparacionEmbarque.Lineas.Count == 0)
                {
                    contenido.AddMarkupContent(2, "<div class=\"alert alert-warning\">No hay cantidades pendientes disponibles para embarcar.</div>");
                }
                else
                {
                    contenido.AddContent(3, (RenderFragment)TablaLineasEmbarque);
                }

                contenido.AddContent(4, GrupoCampoTexto("Transportista", "DHL, FedEx, UPS...",
                    DatosEmbarque.Transportista, valor => DatosEmbarque.Transportista = valor));
                contenido.AddContent(5, GrupoCampoTexto("Número de guía", null,
                    DatosEmbarque.NumeroGuia, valor => DatosEmbarque.NumeroGuia = valor));
                contenido.AddContent(6, GrupoCampoTexto("Servicio", "Estándar, día siguiente...",
                    DatosEmbarque.Servicio, valor => DatosEmbarque.Servicio = valor));

                contenido.OpenElement(7, "div");
                contenido.AddAttribute(8, "class", "form-group");
                contenido.AddContent(9, Etiqueta("Peso"));
                contenido.OpenElement(10, "input");
                contenido.AddAttribute(11, "class", "form-control");
                contenido.AddAttribute(12, "type", "number");
                contenido.AddAttribute(13, "step", "0.0001");
                // Invariant culture keeps the decimal separator as the dot that number inputs use,
                // whatever the browser culture. Weight is nullable, so an empty input binds as
                // null.
                contenido.AddAttribute(14, "value", BindConverter.FormatValue(DatosEmbarque.Peso, CultureInfo.InvariantCulture));
                contenido.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this,
                    (decimal? valor) => DatosEmbarque.Peso = valor, DatosEmbarque.Peso, CultureInfo.InvariantCulture));
                contenido.SetUpdatesAttributeName("value");
                contenido.CloseElement();
                contenido.CloseElement();

                contenido.OpenElement(16, "div");
                contenido.AddAttribute(17, "class", "form-group");
                contenido.AddContent(18, Etiqueta("Notas"));
                contenido.OpenElement(19, "textarea");
                contenido.AddAttribute(20, "class", "form-control");
                contenido.AddAttribute(21, "rows", "2");
                contenido.AddAttribute(22, "value", BindConverter.FormatValue(DatosEmbarque.Notas));
                contenido.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this,
                    (string valor) => DatosEmbarque.Notas = valor, DatosEmbarque.Notas));
                contenido.SetUpdatesAttributeName("value");
                contenido.CloseElement();
                contenido.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Each input writes into its own line object inside PreparacionEmbarque, so EmbarcarOrden
        /// sees the typed amounts without any copying. Ordered, sent and available quantities are
        /// shown with up to four decimals.
        /// </summary>
        private void TablaLineasEmbarque(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "table-responsive mb-3");
            builder.OpenElement(2, "table");
            builder.AddAttribute(3, "class", "table table-sm");
            builder.AddMarkupContent(4,
                "<thead><tr><th>Producto</th>"
                + "<th class=\"text-right\">Ordenado</th>"
                + "<th class=\"text-right\">Enviado</th>"
                + "<th class=\"text-right\">Disponible</th>"
                + "<th style=\"width: 120px\">A enviar</th></tr></thead>");
            builder.OpenElement(5, "tbody");

            foreach (var linea in PreparacionEmbarque.Lineas)
            {
                builder.OpenElement(6, "tr");
                builder.OpenElement(7, "td");
                builder.AddContent(8, linea.ProductoNombre);
                builder.CloseElement();
                builder.AddContent(9, CeldaNumerica(linea.CantidadOrdenada.ToString("0.####")));
                builder.AddContent(10, CeldaNumerica(linea.CantidadEnviada.ToString("0.####")));
                builder.AddContent(11, CeldaNumerica(linea.CantidadDisponibleParaEnvio.ToString("0.####")));

                builder.OpenElement(12, "td");
                builder.OpenElement(13, "input");
                builder.AddAttribute(14, "class", "form-control form-control-sm");
                builder.AddAttribute(15, "type", "number");
                builder.AddAttribute(16, "min", "0");
                // min, max and step only guide the browser's number control; EmbarcarOrden applies
                // the real range check.
                builder.AddAttribute(17, "max", linea.CantidadDisponibleParaEnvio);
                builder.AddAttribute(18, "step", "0.0001");
                builder.AddAttribute(19, "value", BindConverter.FormatValue(linea.CantidadAEnviar, CultureInfo.InvariantCulture));
                builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this,
                    (decimal valor) => linea.CantidadAEnviar = valor, linea.CantidadAEnviar, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Has only a cancel-type button and no submit handler; the only actions inside are the
        /// per-shipment delivery buttons.
        /// </summary>
        private void ModalEnvios(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalContent>(0);
            builder.AddComponentParameter(1, "EsVisible", VerModalEnvios);
            builder.AddComponentParameter(2, "Titulo", "Envíos de la Orden");
            builder.AddComponentParameter(3, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalEnvios));
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(contenido =>
            {
                if (CargandoEnvios)
                {
                    contenido.OpenComponent<BarraProgresivaCircular>(0);
                    contenido.AddComponentParameter(1, "IsLoading", true);
                    contenido.CloseComponent();
                    // Returns early so nothing from a previous list renders under the spinner.
                    return;
                }

                if (EnviosOrden.Count == 0)
                {
                    contenido.AddMarkupContent(2, "<div class=\"alert alert-info\">Esta orden todavía no tiene envíos registrados.</div>");
                    return;
                }

                foreach (var envio in EnviosOrden)
                    contenido.AddContent(3, TarjetaEnvio(envio));
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// One shipment card: carrier, tracking number, optional service, state chip, send time (a
        /// dash when missing), total quantity and per-product lines. A confirm button appears only
        /// while the shipment is in transit; otherwise the delivery time shows when one exists.
        /// </summary>
        private RenderFragment TarjetaEnvio(EnvioOrdenResumenDTO envio) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "border rounded p-3 mb-2");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-start mb-2");
            builder.OpenElement(4, "div");
            builder.OpenElement(5, "strong");
            builder.AddContent(6, envio.Transportista);
            builder.CloseElement();
            builder.AddContent(7, " ");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "ml-2");
            builder.AddContent(10, envio.NumeroGuia);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(envio.Servicio))
            {
                builder.OpenElement(11, "small");
                builder.AddAttribute(12, "class", "text-500 ml-2");
                builder.AddContent(13, envio.Servicio);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddContent(14, Chip(ClaseEstadoEnvio(envio.Estado), "fas fa-shipping-fast ml-1", TextoEstadoEnvio(envio.Estado)));
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "fs--1 text-500 mb-2");
            builder.AddContent(17, "Enviado: " + (envio.FechaEnvio?.ToString("dd-MMM-yyyy HH:mm") ?? "—"));
            builder.AddContent(18, " · Cantidad: " + envio.CantidadTotal.ToString("0.####"));
            builder.CloseElement();

            foreach (var linea in envio.Lineas)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "fs--1");
                builder.AddContent(21, linea.ProductoNombre);
                builder.AddContent(22, ": ");
                builder.OpenElement(23, "strong");
                builder.AddContent(24, linea.Cantidad.ToString("0.####"));
                builder.CloseElement();
                builder.CloseElement();
            }

            if (envio.Estado == EstadoEnvioOrden.EnTransito)
            {
                builder.OpenComponent<Boton>(25);
                builder.AddComponentParameter(26, "Class", "btn btn-success btn-sm mt-2");
                builder.AddComponentParameter(27, "ButtonType", ButtonType.Button);
                builder.AddComponentParameter(28, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmarEntregaEnvio(envio)));
                builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(boton =>
                {
                    boton.AddContent(0, ComoIcono("fas fa-check mr-1"));
                    boton.AddContent(1, "Confirmar entrega");
                }));
                builder.CloseComponent();
            }
            else if (envio.FechaEntrega.HasValue)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "fs--1 text-success mt-2");
                builder.AddContent(32, "Entregado: ");
                builder.AddContent(33, envio.FechaEntrega.Value.ToString("dd-MMM-yyyy HH:mm"));
                builder.CloseElement();
            }

            builder.CloseElement();
        };

        /// <summary>
        /// Wraps the given content in a Card with a CardContenido body, each with its own class
        /// list.
        /// </summary>
        private static RenderFragment EnTarjeta(string claseTarjeta, string claseContenido, RenderFragment contenido) => builder =>
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", claseTarjeta);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardContenido>(0);
                tarjeta.AddComponentParameter(1, "Class", claseContenido);
                tarjeta.AddComponentParameter(2, "ChildContent", contenido);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// This overload takes a fragment so callers can compose the content, such as the folio
        /// with its "#" prefix or a column title with its count badge.
        /// </summary>
        private static RenderFragment ComoTexto(Typo typo, string clase, RenderFragment contenido) => builder =>
        {
            builder.OpenComponent<Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            builder.AddComponentParameter(2, "Class", clase);
            builder.AddComponentParameter(3, "ChildContent", contenido);
            builder.CloseComponent();
        };

        /// <summary>
        /// Convenience overload that wraps plain text in the fragment form.
        /// </summary>
        private static RenderFragment ComoTexto(Typo typo, string clase, string texto) =>
            ComoTexto(typo, clase, builder => builder.AddContent(0, texto));

        private static RenderFragment ComoIcono(string icono) => builder =>
        {
            builder.OpenComponent<Icono>(0);
            builder.AddComponentParameter(1, "Icon", icono);
            builder.CloseComponent();
        };

        private static RenderFragment Chip(string clase, string icono, string texto) => builder =>
        {
            builder.OpenComponent<Chips>(0);
            builder.AddComponentParameter(1, "Class", clase);
            builder.AddComponentParameter(2, "Icon", icono);
            builder.AddComponentParameter(3, "Text", texto);
            builder.CloseComponent();
        };

        private static RenderFragment Etiqueta(string texto) => builder =>
        {
            builder.OpenComponent<InputLabel>(0);
            builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(0, texto)));
            builder.CloseComponent();
        };

        private static RenderFragment CeldaNumerica(string texto) => builder =>
        {
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "text-right");
            builder.AddContent(2, texto);
            builder.CloseElement();
        };

        /// <summary>
        /// Two overloads turn both sync and async handlers into EventCallbacks bound to this
        /// component. Async handlers are awaited, and the page re-renders when they finish, so
        /// reloads and modal changes made inside them show up.
        /// </summary>
        private RenderFragment EnlaceMenu(string texto, Action accion) =>
            EnlaceMenu(texto, EventCallback.Factory.Create<MouseEventArgs>(this, accion));

        private RenderFragment EnlaceMenu(string texto, Func<Task> accion) =>
            EnlaceMenu(texto, EventCallback.Factory.Create<MouseEventArgs>(this, accion));

        private static RenderFragment EnlaceMenu(string texto, EventCallback<MouseEventArgs> alHacerClic) => builder =>
        {
            builder.OpenComponent<DesplegableLink>(0);
            builder.AddComponentParameter(1, "onclick", alHacerClic);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(0, texto)));
            builder.CloseComponent();
        };

        /// <summary>
        /// Not static, because the change callback must be bound to this component so each edit
        /// re-renders the page. The placeholder parameter is left out entirely when null, so
        /// CampoTexto keeps its own default.
        /// </summary>
        private RenderFragment GrupoCampoTexto(string etiqueta, string placeholder, string valor, Action<string> alCambiar) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-group");
            builder.AddContent(2, Etiqueta(etiqueta));
            builder.OpenComponent<CampoTexto<string>>(3);
            if (placeholder != null)
                builder.AddComponentParameter(4, "Placeholder", placeholder);
            builder.AddComponentParameter(5, "Value", valor);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, alCambiar));
            builder.CloseComponent();
            builder.CloseElement();
        };

        #endregion

        /// <summary>
        /// Nombre must exactly equal one of the labels returned by ObtenerEtapa, because PorEtapa
        /// matches orders to columns by string equality. ClaseCabecera is appended to the header's
        /// base classes.
        /// </summary>
        private class ColumnaPipeline
        {
            public string Nombre { get; set; }
            public string ClaseCabecera { get; set; }
        }
    }
}
