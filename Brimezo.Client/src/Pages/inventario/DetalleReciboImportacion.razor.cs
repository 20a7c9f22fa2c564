/*
 * Loads an import receipt, wraps each package in a row that holds the supplier and in-transit
 * order chosen on screen, and copies those choices back onto the packages before every save. The
 * supplier list and the unfiltered in-transit orders are fetched once in parallel, then Cargar
 * fetches the receipt and, for each row, the orders of its supplier. Save, review, rejection and
 * reception all go through GuardarInterno, which PUTs the whole receipt. Photos are posted or
 * deleted one at a time, and only the photo list is refreshed afterwards. Guardando disables the
 * action buttons while these calls run.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Modal;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Client.Pages.inventario
{
    [Authorize(Roles = "admin")]
    [Route("/recibo-importacion/{ReciboId:guid}")]
    public partial class DetalleReciboImportacion : ComponentBase
    {
        /// <summary>
        /// Pairs a package with its on-screen selections. Proveedor and Pedido are objects looked
        /// up in the loaded lists. The NoEncontrado flags mark a package that stores an id that was
        /// not found in those lists, so saving keeps that id even though the selection is null.
        /// </summary>
        private class PaqueteRow
        {
            public ReciboImportacionPaquete Paquete { get; set; }
            public Cliente? Proveedor { get; set; }
            public PedidoTransitoDTO? Pedido { get; set; }
            /// <summary>
            /// True when the package has a ProveedorClienteId that is missing from
            /// ListaProveedores. AplicarEdiciones then leaves the stored id untouched while
            /// Proveedor stays null.
            /// </summary>
            public bool ProveedorNoEncontrado { get; set; }
            public bool PedidoNoEncontrado { get; set; }
            /// <summary>
            /// The options of this row's order selector. For a row without a supplier it is the
            /// same list instance as PedidosTransito, not a copy.
            /// </summary>
            public List<PedidoTransitoDTO> Pedidos { get; set; } = new();
        }

        [Parameter] public Guid ReciboId { get; set; }

        [Inject] private IModalService modal { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Holds only clients whose ClienteProveedor is Proveedor. GuardarProveedor appends
        /// suppliers created from this screen without reloading the list.
        /// </summary>
        private List<Cliente> ListaProveedores { get; set; } = new();
        /// <summary>
        /// In-transit orders of all suppliers, offered to rows that have no supplier yet.
        /// </summary>
        private List<PedidoTransitoDTO> PedidosTransito { get; set; } = new();
        private ReciboImportacion? Recibo { get; set; }
        private List<PaqueteRow> Filas { get; set; } = new();
        private bool Guardando;
        private bool VerModalRechazar;
        private string? MotivoRechazo;
        /// <summary>
        /// The package that the next uploaded photo belongs to; null means a general receipt photo.
        /// AgregarFoto sets it, and ModalFotoClosed reads and clears it.
        /// </summary>
        private Guid? _fotoTargetPaqueteId;
        private bool VerModalProveedor;
        /// <summary>
        /// The row that opened the new-supplier modal; it receives the created supplier.
        /// </summary>
        private PaqueteRow? _filaProveedorActiva;
        private string? NuevoProveedorNombre;
        private string? NuevoProveedorRfc;
        private string? NuevoProveedorCelular;
        private string? NuevoProveedorEmail;

        /// <summary>
        /// Only Pendiente and EnRevision receipts can be edited; Procesado and Rechazado are shown
        /// read-only.
        /// </summary>
        private bool EsEditable =>
            Recibo is not null
            && (Recibo.Estado == EstadoReciboImportacion.Pendiente
                || Recibo.Estado == EstadoReciboImportacion.EnRevision);

        /// <summary>
        /// A row is editable only if the receipt is editable and the package has no
        /// TransaccionArticulosId and is neither Procesado nor Rechazado.
        /// </summary>
        private bool FilaEditable(PaqueteRow fila) =>
            EsEditable
            && !fila.Paquete.TransaccionArticulosId.HasValue
            && fila.Paquete.Estado != EstadoPaqueteRecibo.Procesado
            && fila.Paquete.Estado != EstadoPaqueteRecibo.Rechazado;

        /// <summary>
        /// Both lists are requested concurrently. Cargar runs after them because it resolves stored
        /// supplier ids against ListaProveedores and falls back to PedidosTransito. If a request
        /// fails, its list stays empty, so every stored id in that list shows as not found.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var proveedoresTask = repositorio.Get<List<Cliente>>("api/Cliente");
            var pedidosTask = repositorio.Get<List<PedidoTransitoDTO>>("api/ReciboImportacion/pedidos-transito");
            await Task.WhenAll(proveedoresTask, pedidosTask);

            var proveedoresResponse = await proveedoresTask;
            if (!proveedoresResponse.Error && proveedoresResponse.Response is not null)
            {
                ListaProveedores = proveedoresResponse.Response
                    .Where(x => x.ClienteProveedor == ClienteProveedor.Proveedor)
                    .ToList();
            }

            var pedidosResponse = await pedidosTask;
            if (!pedidosResponse.Error && pedidosResponse.Response is not null)
            {
                PedidosTransito = pedidosResponse.Response;
            }

            await Cargar();
        }

        /// <summary>
        /// If the request fails, shows the error and navigates back to the receipt list. Otherwise
        /// it rebuilds Filas from scratch, sorted by Numero, which discards any unsaved row
        /// selections. The per-row order requests are awaited one after another.
        /// </summary>
        private async Task Cargar()
        {
            var response = await repositorio.Get<ReciboImportacion>($"api/ReciboImportacion/{ReciboId}");
            if (response.Error)
            {
                var mensaje = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
                navigationManager.NavigateTo("recibos-importacion");
                return;
            }

            Recibo = response.Response;
            Filas = Recibo!.Paquetes
                .OrderBy(x => x.Numero)
                .Select(p => new PaqueteRow { Paquete = p })
                .ToList();

            foreach (var fila in Filas)
            {
                // A stored supplier id that is missing from the list gives a null Proveedor and
                // sets the not-found flag.
                fila.Proveedor = fila.Paquete.ProveedorClienteId.HasValue
                    ? ListaProveedores.FirstOrDefault(x => x.ClienteId == fila.Paquete.ProveedorClienteId.Value)
                    : null;
                fila.ProveedorNoEncontrado = fila.Paquete.ProveedorClienteId.HasValue && fila.Proveedor is null;

                await CargarPedidosFila(fila, fila.Paquete.OrdenId);
            }
        }

        /// <summary>
        /// For a row with a supplier, fetches that supplier's in-transit orders; if the request
        /// fails, the row gets an empty list. It then looks up ordenIdSeleccionada in the new list.
        /// Example: stored order X, supplier list without X, so Pedido is null and
        /// PedidoNoEncontrado is true.
        /// </summary>
        private async Task CargarPedidosFila(PaqueteRow fila, Guid? ordenIdSeleccionada)
        {
            if (fila.Proveedor is not null)
            {
                var response = await repositorio.Get<List<PedidoTransitoDTO>>(
                    $"api/ReciboImportacion/pedidos-transito?proveedorId={fila.Proveedor.ClienteId}");
                fila.Pedidos = response.Error || response.Response is null
                    ? new List<PedidoTransitoDTO>()
                    : response.Response;
            }
            else
            {
                fila.Pedidos = PedidosTransito;
            }

            fila.Pedido = ordenIdSeleccionada.HasValue
                ? fila.Pedidos.FirstOrDefault(x => x.OrdenId == ordenIdSeleccionada.Value)
                : null;
            fila.PedidoNoEncontrado = ordenIdSeleccionada.HasValue && fila.Pedido is null;
        }

        /// <summary>
        /// Keeps the current order only if it also appears in the new supplier's list. Example: the
        /// package stored order X, which was not found, so Pedido was null. CargarPedidosFila is
        /// then called with null, and the lines below clear OrdenId, so choosing a supplier drops
        /// that old link.
        /// </summary>
        private async Task SeleccionarProveedorFila(PaqueteRow fila, Cliente proveedor)
        {
            fila.Proveedor = proveedor;
            await CargarPedidosFila(fila, fila.Pedido?.OrdenId);
            // Si el pedido previo no pertenece al proveedor nuevo, se limpia la asociación.
            if (fila.Pedido is null)
            {
                // Clearing the flag lets AplicarEdiciones write the null order instead of keeping
                // the stored id.
                fila.PedidoNoEncontrado = false;
                fila.Paquete.OrdenId = null;
            }
            // Re-renders so that the order selector, whose @key includes the supplier id, is
            // rebuilt with the new Pedidos.
            StateHasChanged();
        }

        /// <summary>
        /// Does not reload Pedidos for an auto-filled supplier. If the order's supplier is not in
        /// ListaProveedores, Proveedor stays null. Pedido may arrive null, which is why the check
        /// uses pedido?.
        /// </summary>
        private void SeleccionarPedidoFila(PaqueteRow fila, PedidoTransitoDTO pedido)
        {
            fila.Pedido = pedido;
            // Si se eligió un pedido pero aún no hay proveedor confirmado, se autocompleta
            // con el proveedor del pedido para que se pueda guardar.
            if (pedido?.ProveedorClienteId is Guid proveedorId && fila.Proveedor is null)
            {
                fila.Proveedor = ListaProveedores.FirstOrDefault(x => x.ClienteId == proveedorId);
            }
        }

        /// <summary>
        /// Returns "—" when there is no id and "Proveedor" when the id is not in the loaded list.
        /// </summary>
        private string NombreProveedor(Guid? proveedorClienteId)
        {
            if (!proveedorClienteId.HasValue)
            {
                return "—";
            }

            return ListaProveedores.FirstOrDefault(x => x.ClienteId == proveedorClienteId.Value)?.Nombre ?? "Proveedor";
        }

        /// <summary>
        /// Packages with a transaction or in the Procesado state are skipped. A null selection
        /// overwrites a stored id only when that id was not flagged as not found.
        /// </summary>
        private void AplicarEdiciones()
        {
            foreach (var fila in Filas)
            {
                var paquete = fila.Paquete;
                if (paquete.TransaccionArticulosId is not null || paquete.Estado == EstadoPaqueteRecibo.Procesado)
                {
                    continue;
                }

                if (fila.Proveedor is not null || !fila.ProveedorNoEncontrado)
                {
                    paquete.ProveedorClienteId = fila.Proveedor?.ClienteId;
                }

                if (fila.Pedido is not null || !fila.PedidoNoEncontrado)
                {
                    paquete.OrdenId = fila.Pedido?.OrdenId;
                }

                if (paquete.Estado != EstadoPaqueteRecibo.Rechazado)
                {
                    // Rejected packages keep their state; any other package becomes Identificado
                    // if either id is set, and Pendiente otherwise. Example: supplier chosen and
                    // no order gives Identificado; both cleared gives Pendiente, so a restored
                    // package may return as Identificado.
                    paquete.Estado = paquete.OrdenId is not null || paquete.ProveedorClienteId is not null
                        ? EstadoPaqueteRecibo.Identificado
                        : EstadoPaqueteRecibo.Pendiente;
                }
            }

            // Writes the packages back in row order, which is the Numero order.
            Recibo!.Paquetes = Filas.Select(x => x.Paquete).ToList();
        }

        /// <summary>
        /// On failure it shows the server message and returns false. The edits already applied by
        /// AplicarEdiciones remain on the local objects. With recargar false, the existing Filas
        /// objects stay in use.
        /// </summary>
        private async Task<bool> GuardarInterno(bool recargar, string? mensajeExito)
        {
            AplicarEdiciones();

            var response = await repositorio.Put("api/ReciboImportacion", Recibo!);
            if (response.Error)
            {
                var mensaje = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
                return false;
            }

            if (!string.IsNullOrWhiteSpace(mensajeExito))
            {
                await mostrarMensajes.MostrarMensajeExitoso(mensajeExito);
            }

            if (recargar)
            {
                await Cargar();
            }

            return true;
        }

        /// <summary>
        /// Does nothing on a read-only receipt, and Guardando is always reset in finally.
        /// </summary>
        private async Task Guardar()
        {
            if (!EsEditable)
            {
                return;
            }

            Guardando = true;
            try
            {
                await GuardarInterno(recargar: true, mensajeExito: "Recibo actualizado");
            }
            finally
            {
                Guardando = false;
            }
        }

        private async Task MarcarEnRevision()
        {
            if (!EsEditable)
            {
                return;
            }

            Guardando = true;
            var estadoAnterior = Recibo!.Estado;
            try
            {
                // The state is set before saving so it goes out in the PUT; if the save fails, the
                // old state is put back locally.
                Recibo!.Estado = EstadoReciboImportacion.EnRevision;
                var ok = await GuardarInterno(recargar: true, mensajeExito: "Recibo marcado en revisión");
                if (!ok)
                {
                    Recibo.Estado = estadoAnterior;
                }
            }
            finally
            {
                Guardando = false;
            }
        }

        private void AbrirModalRechazar()
        {
            // Pre-fills the modal with any reason already stored.
            MotivoRechazo = Recibo?.MotivoRechazo;
            VerModalRechazar = true;
        }

        private void CerrarModalRechazar()
        {
            VerModalRechazar = false;
        }

        /// <summary>
        /// A blank reason is refused before anything is sent. The PUT also carries any pending row
        /// edits. If it fails, the previous state and reason are restored and the modal stays open.
        /// </summary>
        private async Task RechazarRecibo()
        {
            if (string.IsNullOrWhiteSpace(MotivoRechazo))
            {
                await mostrarMensajes.MostrarMensajeError("Ingresa el motivo de rechazo");
                return;
            }

            Guardando = true;
            var estadoAnterior = Recibo!.Estado;
            var motivoAnterior = Recibo.MotivoRechazo;
            try
            {
                Recibo.MotivoRechazo = MotivoRechazo;
                Recibo.Estado = EstadoReciboImportacion.Rechazado;
                var ok = await GuardarInterno(recargar: true, mensajeExito: "Recibo rechazado");
                if (ok)
                {
                    VerModalRechazar = false;
                }
                else
                {
                    Recibo!.Estado = estadoAnterior;
                    Recibo.MotivoRechazo = motivoAnterior;
                }
            }
            finally
            {
                Guardando = false;
            }
        }

        /// <summary>
        /// Changes the package only locally; it is sent with the next save, and FilaEditable then
        /// makes the row read-only.
        /// </summary>
        private void RechazarPaquete(PaqueteRow fila)
        {
            fila.Paquete.Estado = EstadoPaqueteRecibo.Rechazado;
        }

        /// <summary>
        /// Only sets Pendiente locally; on save AplicarEdiciones may raise it to Identificado.
        /// </summary>
        private void RestaurarPaquete(PaqueteRow fila)
        {
            fila.Paquete.Estado = EstadoPaqueteRecibo.Pendiente;
        }

        /// <summary>
        /// Saves the current edits, then reads the receipt back to check the server's copy of the
        /// package. It matches by id, then by Numero. If another reception has already claimed the
        /// package, it reloads instead of navigating.
        /// </summary>
        private async Task CrearRecepcion(PaqueteRow fila)
        {
            Guardando = true;
            try
            {
                // Guarda pero NO recarga para no perder la referencia del paquete usada abajo.
                var ok = await GuardarInterno(recargar: false, mensajeExito: null);
                if (!ok)
                {
                    return;
                }

                var response = await repositorio.Get<ReciboImportacion>($"api/ReciboImportacion/{ReciboId}");
                if (response.Error)
                {
                    var mensaje = await response.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensaje);
                    return;
                }

                var actualizado = response.Response!;
                var paqueteActualizado = actualizado.Paquetes.FirstOrDefault(x => x.ReciboImportacionPaqueteId == fila.Paquete.ReciboImportacionPaqueteId)
                    ?? actualizado.Paquetes.FirstOrDefault(x => x.Numero == fila.Paquete.Numero);

                if (paqueteActualizado is null)
                {
                    await mostrarMensajes.MostrarMensajeError("No se encontró el paquete en el recibo actualizado");
                    return;
                }

                if (paqueteActualizado.TransaccionArticulosId is not null)
                {
                    await mostrarMensajes.MostrarMensajeError("El paquete ya fue procesado en otra recepción");
                    await Cargar();
                    return;
                }

                // When no supplier was chosen, falls back to the supplier of the selected order.
                var proveedor = fila.Proveedor?.ClienteId ?? fila.Pedido?.ProveedorClienteId;
                var url = $"formulario-recepcion?reciboPaqueteId={paqueteActualizado.ReciboImportacionPaqueteId}";
                // The order id comes from the server's copy of the package, not from the row.
                if (paqueteActualizado.OrdenId is not null)
                {
                    url += $"&ordenCompraId={paqueteActualizado.OrdenId.Value}";
                }

                if (proveedor is not null)
                {
                    url += $"&proveedorId={proveedor.Value}";
                }
                // The comment text is escaped because folio and guide number go into the query
                // string as free text.
                url += "&comentario=" + Uri.EscapeDataString($"Recibo #{actualizado.Folio} guía {actualizado.NumeroGuia}");

                navigationManager.NavigateTo(url);
            }
            finally
            {
                Guardando = false;
            }
        }

        /// <summary>
        /// Opens the full-size image in a new browser tab through the JavaScript open function.
        /// </summary>
        private async Task VerFotoOriginal(Guid archivoId)
        {
            await JS.InvokeVoidAsync("open", $"/api/Imagenes/original/{archivoId}/", "_blank");
        }

        private void AgregarFoto(Guid? paqueteId)
        {
            _fotoTargetPaqueteId = paqueteId;
            modal.Show<Brimezo.Client.BrimezoBlazor.Componentes.SubirArchivo.SubirArchivoDragDrop>("Subir Foto");
            // The handler unsubscribes itself when the modal closes, so each opening adds exactly
            // one subscription.
            modal.OnClose += ModalFotoClosed;
        }

        /// <summary>
        /// The modal result is expected to carry the uploaded file id; a cancel, a missing value or
        /// a non-Guid string ends the handler without a request.
        /// </summary>
        private async void ModalFotoClosed(ModalResult modalResult)
        {
            modal.OnClose -= ModalFotoClosed;
            var targetPaqueteId = _fotoTargetPaqueteId;
            _fotoTargetPaqueteId = null;

            if (modalResult.Cancelled || modalResult.Data is null)
            {
                return;
            }

            if (!Guid.TryParse(modalResult.Data.ToString(), out var archivoId))
            {
                return;
            }

            var dto = new ReciboFotoDTO {
                ArchivoId = archivoId,
                NombreArchivo = $"Recibo {Recibo?.Folio} guía {Recibo?.NumeroGuia}",
                ReciboImportacionPaqueteId = targetPaqueteId
            };
            var response = await repositorio.Post<ReciboFotoDTO, Guid>($"api/ReciboImportacion/{ReciboId}/fotos", dto);
            if (response.Error)
            {
                var mensaje = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
            }
            else
            {
                await RecargarFotos();
            }
            // Needed because this runs from a plain C# event rather than a component event, so
            // Blazor does not re-render on its own.
            StateHasChanged();
        }

        /// <summary>
        /// Deletes on the server immediately, independent of Guardar.
        /// </summary>
        private async Task QuitarFoto(ReciboImportacionFoto foto)
        {
            var response = await repositorio.Delete($"api/ReciboImportacion/{ReciboId}/fotos/{foto.ReciboImportacionFotoId}");
            if (response.Error)
            {
                var mensaje = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
            }
            else
            {
                await RecargarFotos();
            }
        }

        /// <summary>
        /// Fetches the whole receipt but copies only Fotos, so unsaved description and row edits
        /// survive.
        /// </summary>
        private async Task RecargarFotos()
        {
            var response = await repositorio.Get<ReciboImportacion>($"api/ReciboImportacion/{ReciboId}");
            if (!response.Error && response.Response is not null && Recibo is not null)
            {
                Recibo.Fotos = response.Response.Fotos;
            }
        }

        /// <summary>
        /// Clears the previous entries so that each opening starts with an empty form.
        /// </summary>
        private void AbrirModalProveedor(PaqueteRow fila)
        {
            _filaProveedorActiva = fila;
            NuevoProveedorNombre = null;
            NuevoProveedorRfc = null;
            NuevoProveedorCelular = null;
            NuevoProveedorEmail = null;
            VerModalProveedor = true;
        }

        private void CerrarModalProveedor()
        {
            VerModalProveedor = false;
            _filaProveedorActiva = null;
        }

        /// <summary>
        /// The name is required. Optional fields are trimmed, and blank ones are sent as null. The
        /// server returns the new id, and the Cliente is built locally from that id. It is then
        /// assigned to the row that opened the modal and that row's orders are loaded, but the
        /// package keeps it only after the next save.
        /// </summary>
        private async Task GuardarProveedor()
        {
            if (string.IsNullOrWhiteSpace(NuevoProveedorNombre))
            {
                await mostrarMensajes.MostrarMensajeError("El nombre es requerido");
                return;
            }

            var dto = new CrearProveedorRapidoDTO
            {
                Nombre = NuevoProveedorNombre.Trim(),
                Rfc = string.IsNullOrWhiteSpace(NuevoProveedorRfc) ? null : NuevoProveedorRfc.Trim(),
                Celular = string.IsNullOrWhiteSpace(NuevoProveedorCelular) ? null : NuevoProveedorCelular.Trim(),
                Email = string.IsNullOrWhiteSpace(NuevoProveedorEmail) ? null : NuevoProveedorEmail.Trim()
            };

            var response = await repositorio.Post<CrearProveedorRapidoDTO, Guid>("api/ReciboImportacion/proveedor", dto);
            if (response.Error)
            {
                var mensaje = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje);
                return;
            }

            var nuevo = new Cliente
            {
                ClienteId = response.Response,
                Nombre = dto.Nombre,
                Rfc = dto.Rfc,
                Celular = dto.Celular,
                Email = dto.Email,
                ClienteProveedor = ClienteProveedor.Proveedor
            };
            ListaProveedores.Add(nuevo);

            var fila = _filaProveedorActiva;
            VerModalProveedor = false;
            _filaProveedorActiva = null;

            if (fila is not null)
            {
                await SeleccionarProveedorFila(fila, nuevo);
            }
            await mostrarMensajes.MostrarMensajeExitoso("Proveedor creado");
        }
    }
}
