/*
 * Runs the admin WhatsApp inbox as a Blazor component whose markup is built by hand in
 * BuildRenderTree, split into a header, a conversation list pane, a chat pane and an optional
 * EmbarqueRevision dialog. OnInitializedAsync loads the conversation list through repositorio and
 * starts a ten-second loop that reloads it. Picking a conversation fetches the full OrdenTrabajo
 * and its sending accounts, then images into the Adjuntos cache. Sending a reply posts it and then
 * reloads both the chat and the list. Elegidos is the message selection shared by the bubbles, the
 * shipment toolbar and the dialog, and _cancelacion stops the refresh loop when the component is
 * disposed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Client.Pages.ordentrabajo
{
    /// <summary>
    /// Only users in the admin role can open this page, and it answers at /whatsapp; the two
    /// query-string parameters below let other pages link to a given order and message.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/whatsapp")]
    public class WhatsAppInbox : ComponentBase, IAsyncDisposable
    {
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Read from ?orden=; OnParametersSetAsync opens the matching conversation once for each
        /// distinct value.
        /// </summary>
        [Parameter, SupplyParameterFromQuery(Name = "orden")]
        public Guid? OrdenOrigen { get; set; }

        /// <summary>
        /// Read from ?mensaje=; used only to scroll to the bubble whose id is "mensaje-" plus this
        /// Guid, right after an OrdenOrigen conversation has been opened.
        /// </summary>
        [Parameter, SupplyParameterFromQuery(Name = "mensaje")]
        public Guid? MensajeOrigen { get; set; }

        /// <summary>
        /// Ids of OrdenTrabajoInteraccion rows picked for a shipment; cleared whenever the open
        /// conversation changes and whenever the shipment dialog is opened from search or a tag, or
        /// closed.
        /// </summary>
        private HashSet<Guid> Elegidos = new();
        /// <summary>
        /// Last OrdenOrigen already applied, so later parameter sets with the same query value
        /// don't reselect the conversation and discard the user's own choice.
        /// </summary>
        private Guid? OrigenCargado;
        /// <summary>
        /// One-shot flag: set after the origin conversation loads and consumed by the next
        /// OnAfterRenderAsync, so the scroll happens once.
        /// </summary>
        private bool DesplazarOrigen;
        /// <summary>
        /// Whether the EmbarqueRevision dialog is rendered; while true, the periodic refresh does
        /// not reload the open chat.
        /// </summary>
        private bool MostrarEmbarque;
        /// <summary>
        /// Passed to the dialog as BuscarExistente: true when it opens to search for a shipment
        /// instead of creating one.
        /// </summary>
        private bool BuscarExistente;
        /// <summary>
        /// Id of a shipment the dialog should open directly; null when creating or searching.
        /// </summary>
        private Guid? EmbarqueAbierto;

        /// <summary>
        /// Each helper is wrapped in OpenRegion so it can number its frames from 0 without
        /// colliding with the sequence numbers used here. The dialog is emitted after the page div,
        /// as a sibling of it, only while MostrarEmbarque is true, and it receives a new list
        /// copied from Elegidos on every render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<link href=\"css/whatsapp-inbox.css?v=1\" rel=\"stylesheet\">");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "wa-page");
            builder.OpenRegion(3);
            RenderEncabezado(builder);
            builder.CloseRegion();
            builder.OpenElement(4, "section");
            builder.AddAttribute(5, "class", "wa-shell");
            builder.OpenRegion(6);
            RenderLista(builder);
            builder.CloseRegion();
            builder.OpenRegion(7);
            RenderChat(builder);
            builder.CloseRegion();
            builder.CloseElement();
            builder.CloseElement();

            // Closing the dialog goes through CerrarEmbarque, which also clears the selection and
            // reloads the chat so shipment tags are up to date.
            if (MostrarEmbarque)
            {
                builder.OpenComponent<EmbarqueRevision>(8);
                builder.AddComponentParameter(9, "InteraccionIds", Elegidos.ToList());
                builder.AddComponentParameter(10, "EmbarqueId", EmbarqueAbierto);
                builder.AddComponentParameter(11, "BuscarExistente", BuscarExistente);
                builder.AddComponentParameter(12, "AlCerrar", EventCallback.Factory.Create(this, CerrarEmbarque));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Renders the title block, the total and awaiting-reply counters and the manual refresh
        /// button.
        /// </summary>
        private void RenderEncabezado(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "wa-hero");
            builder.AddMarkupContent(2, "<div><div class=\"wa-eyebrow\"><i class=\"fab fa-whatsapp\"></i> Centro de mensajes</div> <h1>WhatsApp</h1> <p>Conversaciones de Laura Méndez Ruiz y BrimezoMX en un solo lugar.</p></div> ");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "wa-hero-actions");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "wa-stat");
            builder.OpenElement(7, "strong");
            // Total of all loaded conversations, not of the filtered list.
            builder.AddContent(8, Conversaciones.Count);
            builder.CloseElement();
            builder.AddMarkupContent(9, " <span>conversaciones</span>");
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "wa-stat wa-stat-attention");
            builder.OpenElement(12, "strong");
            builder.AddContent(13, PorResponder);
            builder.CloseElement();
            builder.AddMarkupContent(14, " <span>por responder</span>");
            builder.CloseElement();

            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "wa-icon-button wa-refresh");
            // Refrescar passes notificarError true, so a manual refresh reports errors while the
            // timed refresh stays silent.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refrescar));
            // Disabled while any load is running; CargarConversaciones would ignore an overlapping
            // call anyway.
            builder.AddAttribute(18, "disabled", Actualizando);
            builder.AddAttribute(19, "title", "Actualizar conversaciones");
            builder.OpenElement(20, "i");
            builder.AddAttribute(21, "class", "fas fa-sync-alt " + (Actualizando ? "fa-spin" : null));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders the search box, the awaiting-reply filter, the conversation buttons and the
        /// last-update footer. The pane gets wa-mobile-hidden while a conversation is open, and the
        /// chat pane gets it when none is open, so narrow screens show one pane at a time.
        /// </summary>
        private void RenderLista(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "aside");
            builder.AddAttribute(1, "class", "wa-list-pane " + (Seleccionada is not null ? "wa-mobile-hidden" : null));

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "wa-list-tools");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "wa-search");
            builder.AddMarkupContent(6, "<i class=\"fas fa-search\"></i> ");
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "placeholder", "Buscar nombre, teléfono o mensaje");
            // Manual two-way binding on oninput, so Busqueda changes and the list refilters on
            // every keystroke rather than on blur.
            builder.AddAttribute(9, "value", BindConverter.FormatValue(Busqueda));
            builder.AddAttribute(10, "oninput", EventCallback.Factory.CreateBinder(this, (string? valor) => Busqueda = valor, Busqueda));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(11, "label");
            builder.AddAttribute(12, "class", "wa-filter");
            builder.OpenElement(13, "input");
            builder.AddAttribute(14, "type", "checkbox");
            builder.AddAttribute(15, "checked", BindConverter.FormatValue(SoloPorResponder));
            // Checkbox bound on change; ConversacionesFiltradas reads SoloPorResponder on the next
            // render.
            builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, (bool valor) => SoloPorResponder = valor, SoloPorResponder));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(17, " <span>Solo por responder</span> ");
            builder.OpenElement(18, "b");
            builder.AddContent(19, PorResponder);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "wa-conversation-list");
            // Cargando is true only until the first CargarConversaciones finishes, even if that
            // load failed, after which the empty-list message appears instead.
            if (Cargando)
            {
                builder.AddMarkupContent(22, "<div class=\"wa-loading\"><i class=\"fas fa-circle-notch fa-spin\"></i> Cargando conversaciones…</div>");
            }
            else if (!ConversacionesFiltradas.Any())
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "wa-empty-list");
                builder.AddMarkupContent(25, "<i class=\"far fa-comments\"></i> <strong>No hay conversaciones</strong> ");
                builder.OpenElement(26, "span");
                // Shows a "try another filter" hint only when a filter or search term is active;
                // otherwise it says incoming messages will appear here.
                builder.AddContent(27, SoloPorResponder || !string.IsNullOrWhiteSpace(Busqueda) ? "Prueba con otro filtro." : "Los mensajes entrantes aparecerán aquí.");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // ConversacionesFiltradas is a deferred query, so the Any() above and this loop
                // each rerun the filter and the sort.
                foreach (var item in ConversacionesFiltradas)
                {
                    builder.OpenElement(28, "button");
                    // Compared by OrdenTrabajoId rather than by reference, because every refresh
                    // replaces the DTO instances.
                    builder.AddAttribute(29, "class", "wa-conversation " + (Seleccionada?.OrdenTrabajoId == item.OrdenTrabajoId ? "is-active" : null));
                    // The lambda captures this item, so each button opens its own conversation.
                    builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SeleccionarConversacion(item)));
                    builder.OpenElement(31, "span");
                    builder.AddAttribute(32, "class", "wa-avatar");
                    builder.AddContent(33, Iniciales(item.ContactoNombre));
                    builder.CloseElement();
                    builder.OpenElement(34, "span");
                    builder.AddAttribute(35, "class", "wa-conversation-content");
                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", "wa-conversation-topline");
                    builder.OpenElement(38, "strong");
                    builder.AddContent(39, NombreContacto(item));
                    builder.CloseElement();
                    builder.OpenElement(40, "time");
                    builder.AddContent(41, FechaLista(item.FechaUltimoMensaje));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(42, "span");
                    builder.AddAttribute(43, "class", "wa-company");
                    builder.AddContent(44, item.EmpresaNombre);
                    builder.AddContent(45, " · Orden #");
                    builder.AddContent(46, item.Folio);
                    builder.CloseElement();
                    builder.OpenElement(47, "span");
                    builder.AddAttribute(48, "class", "wa-preview " + (item.RequiereRespuesta ? "needs-reply" : null));
                    builder.OpenElement(49, "i");
                    // Double check when the last message was outgoing, reply arrow when it came
                    // from the contact.
                    builder.AddAttribute(50, "class", "fas " + (item.UltimaDireccion == DireccionInteraccion.Saliente ? "fa-check-double" : "fa-reply"));
                    builder.CloseElement();
                    builder.AddContent(51, " ");
                    builder.AddContent(52, item.UltimoMensaje);
                    builder.CloseElement();
                    builder.CloseElement();
                    if (item.RequiereRespuesta)
                    {
                        builder.AddMarkupContent(53, "<span class=\"wa-unread-dot\" title=\"Requiere respuesta\"></span>");
                    }
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "wa-list-footer");
            builder.OpenElement(56, "span");
            builder.AddMarkupContent(57, "<i class=\"fas fa-circle\"></i> Actualizado ");
            // Time of the last successful list load, or a dash before the first one.
            builder.AddContent(58, FechaActualizacion);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders either the empty welcome panel or the open conversation: header, messages
        /// grouped by day, shipment toolbar and composer.
        /// </summary>
        private void RenderChat(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "main");
            builder.AddAttribute(1, "class", "wa-chat-pane " + (Seleccionada is null ? "wa-mobile-hidden" : null));
            if (Seleccionada is null)
            {
                builder.AddMarkupContent(2, "<div class=\"wa-chat-empty\"><div class=\"wa-chat-empty-icon\"><i class=\"fab fa-whatsapp\"></i></div> <h2>Tu bandeja de WhatsApp</h2> <p>Selecciona una conversación para revisar el historial y responder sin salir de Brimezo.</p> <span><i class=\"fas fa-lock\"></i> Cada cuenta permanece aislada en su empresa.</span></div>");
            }
            else
            {
                builder.OpenElement(3, "header");
                builder.AddAttribute(4, "class", "wa-chat-header");
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "class", "wa-back-button");
                // VolverALista clears Seleccionada, which swaps the mobile-visible pane back to
                // the list.
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VolverALista));
                builder.AddAttribute(8, "title", "Volver a conversaciones");
                builder.AddMarkupContent(9, "<i class=\"fas fa-arrow-left\"></i>");
                builder.CloseElement();
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "wa-avatar wa-avatar-small");
                builder.AddContent(12, Iniciales(Seleccionada.ContactoNombre));
                builder.CloseElement();
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "wa-chat-identity");
                builder.OpenElement(15, "strong");
                builder.AddContent(16, NombreContacto(Seleccionada));
                builder.CloseElement();
                builder.OpenElement(17, "span");
                builder.AddMarkupContent(18, "<i class=\"fab fa-whatsapp\"></i> ");
                builder.AddContent(19, Seleccionada.Telefono);
                builder.AddContent(20, " · ");
                builder.AddContent(21, Seleccionada.EmpresaNombre);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "wa-chat-actions");
                builder.OpenElement(24, "span");
                // ClaseEstado and TextoEstado map the same order state to a CSS class and a label,
                // and both fall back to the pending look for states they don't list.
                builder.AddAttribute(25, "class", "wa-status " + ClaseEstado(Seleccionada.Estado));
                builder.AddContent(26, TextoEstado(Seleccionada.Estado));
                builder.CloseElement();
                builder.OpenElement(27, "a");
                builder.AddAttribute(28, "href", $"/detalles-orden-trabajo/{Seleccionada.OrdenTrabajoId}");
                builder.AddAttribute(29, "title", "Abrir orden de trabajo");
                builder.AddMarkupContent(30, "<i class=\"fas fa-external-link-alt\"></i>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "wa-chat-body");
                if (CargandoConversacion)
                {
                    builder.AddMarkupContent(33, "<div class=\"wa-loading wa-loading-chat\"><i class=\"fas fa-circle-notch fa-spin\"></i> Cargando mensajes…</div>");
                }
                else if (Mensajes.Count == 0)
                {
                    builder.AddMarkupContent(34, "<div class=\"wa-no-messages\">No hay mensajes de WhatsApp en esta conversación.</div>");
                }
                else
                {
                    // Mensajes is sorted by Fecha ascending, so a separator appears before the
                    // first message and whenever the calendar date differs from the last
                    // separator's; messages at 23:50 Monday and 00:10 Tuesday get two separators.
                    DateTime? diaAnterior = null;
                    foreach (var mensaje in Mensajes)
                    {
                        if (!diaAnterior.HasValue || diaAnterior.Value.Date != mensaje.Fecha.Date)
                        {
                            builder.OpenElement(35, "div");
                            builder.AddAttribute(36, "class", "wa-day-separator");
                            builder.OpenElement(37, "span");
                            builder.AddContent(38, FechaDia(mensaje.Fecha));
                            builder.CloseElement();
                            builder.CloseElement();
                            diaAnterior = mensaje.Fecha;
                        }
                        // Region per message so RenderMensaje's numbering restarts at 0 for every
                        // bubble.
                        builder.OpenRegion(39);
                        RenderMensaje(builder, mensaje);
                        builder.CloseRegion();
                    }
                }
                builder.CloseElement();

                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "wa-shipment-toolbar");
                builder.OpenElement(42, "span");
                builder.AddContent(43, Elegidos.Count);
                builder.AddContent(44, " mensajes · ");
                // Counts selected messages in this chat that carry a file, meaning they have an
                // ArchivoId or any attachment state other than Ninguno; the figure before it
                // counts every selected id.
                builder.AddContent(45, Mensajes.Count(x => Elegidos.Contains(x.OrdenTrabajoInteraccionId) && (x.ArchivoId.HasValue || x.EstadoAdjunto != EstadoAdjuntoWhatsApp.Ninguno)));
                builder.AddContent(46, " archivos seleccionados");
                builder.CloseElement();
                builder.OpenElement(47, "button");
                // Creating or adding needs at least one selected message; searching stays enabled
                // because it clears the selection first.
                builder.AddAttribute(48, "disabled", Elegidos.Count == 0);
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CrearEmbarque));
                builder.AddContent(50, "Crear embarque");
                builder.CloseElement();
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "disabled", Elegidos.Count == 0);
                builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AnadirEmbarque));
                builder.AddContent(54, "Añadir a embarque existente");
                builder.CloseElement();
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BuscarEmbarques));
                builder.AddContent(57, "Buscar embarques");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(58, "footer");
                builder.AddAttribute(59, "class", "wa-composer");
                // With no account the composer is replaced by a warning, so nothing can be sent.
                if (CuentasWhatsApp.Count == 0)
                {
                    builder.AddMarkupContent(60, "<div class=\"wa-account-warning\"><i class=\"fas fa-exclamation-triangle\"></i> No hay una cuenta WAAPI disponible para esta empresa.</div>");
                }
                else
                {
                    builder.OpenElement(61, "div");
                    builder.AddAttribute(62, "class", "wa-composer-row");
                    // The account picker appears only when there is a choice; with a single
                    // account CargarConversacion has already put its Key in CuentaWhatsAppKey.
                    if (CuentasWhatsApp.Count > 1)
                    {
                        builder.OpenElement(63, "select");
                        builder.AddAttribute(64, "class", "wa-account-select");
                        builder.AddAttribute(65, "title", "Cuenta de envío");
                        builder.AddAttribute(66, "value", BindConverter.FormatValue(CuentaWhatsAppKey));
                        builder.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(this, (string? valor) => CuentaWhatsAppKey = valor, CuentaWhatsAppKey));
                        builder.SetUpdatesAttributeName("value");
                        foreach (var cuenta in CuentasWhatsApp)
                        {
                            builder.OpenElement(68, "option");
                            builder.AddAttribute(69, "value", cuenta.Key);
                            builder.AddContent(70, cuenta.Nombre);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.OpenElement(71, "textarea");
                    builder.AddAttribute(72, "placeholder", "Escribe un mensaje…");
                    builder.AddAttribute(73, "rows", "1");
                    builder.AddAttribute(74, "disabled", Enviando);
                    builder.AddAttribute(75, "value", BindConverter.FormatValue(Mensaje));
                    // Bound on change, so Mensaje and therefore PuedeEnviar update when the
                    // textarea commits its value, not on each keystroke.
                    builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, (string? valor) => Mensaje = valor, Mensaje));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.OpenElement(77, "button");
                    builder.AddAttribute(78, "class", "wa-send-button");
                    builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Enviar));
                    // PuedeEnviar needs an account key, a phone, non-blank text and no send in
                    // progress.
                    builder.AddAttribute(80, "disabled", !PuedeEnviar);
                    builder.AddAttribute(81, "title", "Enviar mensaje");
                    builder.OpenElement(82, "i");
                    builder.AddAttribute(83, "class", "fas " + (Enviando ? "fa-circle-notch fa-spin" : "fa-paper-plane"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "wa-composer-meta");
                    builder.OpenElement(86, "span");
                    builder.AddContent(87, "Desde ");
                    builder.OpenElement(88, "strong");
                    builder.AddContent(89, CuentaActualNombre);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(90, "span");
                    builder.AddContent(91, "Se enviará a ");
                    // Number chosen in CargarConversacion: the conversation's phone, else the
                    // customer's Celular from the loaded order.
                    builder.AddContent(92, TelefonoEnvio);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one message bubble: selection checkbox, shipment tag, attachment status notes,
        /// the attachment itself, text and time.
        /// </summary>
        private void RenderMensaje(RenderTreeBuilder builder, OrdenTrabajoInteraccion mensaje)
        {
            builder.OpenElement(0, "div");
            // The outgoing or incoming class sets which side the bubble sits on.
            builder.AddAttribute(1, "class", "wa-message-row " + (mensaje.Direccion == DireccionInteraccion.Saliente ? "outgoing" : "incoming"));
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "wa-bubble");
            // This id is the target that OnAfterRenderAsync scrolls to, so the "mensaje-" prefix
            // must match there.
            builder.AddAttribute(4, "id", "mensaje-" + mensaje.OrdenTrabajoInteraccionId);

            builder.OpenElement(5, "label");
            builder.AddAttribute(6, "class", "wa-shipment-select");
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "type", "checkbox");
            builder.AddAttribute(9, "checked", Elegidos.Contains(mensaje.OrdenTrabajoInteraccionId));
            // Toggles through Elegir instead of reading the event value; checked is recomputed
            // from Elegidos on the next render.
            builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, _ => Elegir(mensaje.OrdenTrabajoInteraccionId)));
            builder.CloseElement();
            builder.AddContent(11, " Seleccionar mensaje");
            builder.CloseElement();

            // A message already in a shipment shows a tag that opens that shipment in the dialog.
            if (mensaje.Embarque is not null)
            {
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "class", "wa-shipment-tag");
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirEmbarque(mensaje.Embarque.Id)));
                builder.AddContent(15, mensaje.Embarque.Tipo);
                builder.AddContent(16, " · ");
                builder.AddContent(17, mensaje.Embarque.Paqueteria);
                builder.AddContent(18, " · ");
                builder.AddContent(19, mensaje.Embarque.Proveedor);
                builder.AddContent(20, " · Guía ");
                builder.AddContent(21, mensaje.Embarque.CodigoRastreo);
                builder.CloseElement();
            }

            // A failed attachment download shows the stored error and a retry button; pending and
            // downloading states show only a notice.
            if (mensaje.EstadoAdjunto == EstadoAdjuntoWhatsApp.Error)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "role", "status");
                builder.AddContent(24, mensaje.DescargaError);
                builder.AddContent(25, " ");
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reintentar(mensaje)));
                builder.AddContent(28, "Reintentar descarga");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (mensaje.EstadoAdjunto == EstadoAdjuntoWhatsApp.Pendiente || mensaje.EstadoAdjunto == EstadoAdjuntoWhatsApp.Descargando)
            {
                builder.AddMarkupContent(29, "<small role=\"status\">Archivo pendiente de descarga</small>");
            }

            // A null MensajeExternoId gets a "pending reconciliation" note in the bubble.
            if (mensaje.MensajeExternoId == null)
            {
                builder.AddMarkupContent(30, "<small>Origen pendiente de conciliación</small>");
            }

            // Images come from the Adjuntos cache as a data URI and show a spinner until
            // CargarImagenes has fetched them. Other files show a button that fetches the file on
            // click.
            if (mensaje.TieneAdjunto)
            {
                var adjunto = Adjunto(mensaje);
                if (mensaje.EsImagen && adjunto is not null)
                {
                    builder.OpenElement(31, "img");
                    builder.AddAttribute(32, "class", "wa-media");
                    builder.AddAttribute(33, "src", adjunto.DataUri);
                    builder.AddAttribute(34, "alt", mensaje.ArchivoNombre);
                    builder.AddAttribute(35, "title", "Descargar " + mensaje.ArchivoNombre);
                    builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DescargarAdjunto(mensaje)));
                    builder.CloseElement();
                }
                else if (mensaje.EsImagen)
                {
                    builder.AddMarkupContent(37, "<div class=\"wa-media-loading\"><i class=\"fas fa-circle-notch fa-spin\"></i></div>");
                }
                else
                {
                    builder.OpenElement(38, "button");
                    builder.AddAttribute(39, "type", "button");
                    builder.AddAttribute(40, "class", "wa-file");
                    builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DescargarAdjunto(mensaje)));
                    builder.OpenElement(42, "i");
                    builder.AddAttribute(43, "class", "fas " + WhatsAppAdjunto.IconoDe(mensaje.ArchivoTipo));
                    builder.CloseElement();
                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "wa-file-info");
                    builder.OpenElement(46, "strong");
                    // Falls back to a generic label when the file has no name.
                    builder.AddContent(47, mensaje.ArchivoNombre ?? "Archivo");
                    builder.CloseElement();
                    builder.OpenElement(48, "small");
                    builder.AddContent(49, WhatsAppAdjunto.TipoLegible(mensaje.ArchivoTipo));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(50, " <i class=\"fas fa-download\"></i>");
                    builder.CloseElement();
                }
            }

            // Text is hidden when the message has an attachment and WhatsAppAdjunto.EsMarcador
            // reports the content as a marker.
            if (MostrarTexto(mensaje))
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "wa-message-text");
                builder.AddContent(53, mensaje.Contenido);
                builder.CloseElement();
            }

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "wa-message-meta");
            // Hour and minute only; the date comes from the day separators.
            builder.AddContent(56, mensaje.Fecha.ToString("HH:mm"));
            if (mensaje.Direccion == DireccionInteraccion.Saliente)
            {
                builder.AddMarkupContent(57, "<i class=\"fas fa-check-double\"></i>");
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Blazor awaits OnInitializedAsync before this runs, so Conversaciones already holds the
        /// first load. If the order isn't in the list, OrigenCargado stays unset and the lookup is
        /// tried again on the next parameter set. The timed refresh alone doesn't trigger it.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (OrdenOrigen.HasValue && OrdenOrigen != OrigenCargado)
            {
                var conversacion = Conversaciones.FirstOrDefault(x => x.OrdenTrabajoId == OrdenOrigen);
                if (conversacion is not null)
                {
                    // Mark the origin as applied only after the messages have loaded, so the
                    // scroll target exists when the page renders next.
                    await SeleccionarConversacion(conversacion);
                    OrigenCargado = OrdenOrigen;
                    DesplazarOrigen = true;
                }
            }
        }

        /// <summary>
        /// Runs after every render but acts only on the render that follows opening an origin
        /// conversation.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (DesplazarOrigen && MensajeOrigen.HasValue)
            {
                // Cleared before the await so a render that overlaps the JS call doesn't scroll
                // again.
                DesplazarOrigen = false;
                await JS.InvokeVoidAsync("mudWindow.scrollToId", $"mensaje-{MensajeOrigen.Value}");
            }
        }

        /// <summary>
        /// HashSet.Add returns false when the id is already present, so the same call selects or
        /// unselects.
        /// </summary>
        private void Elegir(Guid id)
        {
            if (!Elegidos.Add(id)) Elegidos.Remove(id);
        }

        /// <summary>
        /// Opens the dialog to create a new shipment from the current selection.
        /// </summary>
        private void CrearEmbarque()
        {
            EmbarqueAbierto = null;
            BuscarExistente = false;
            MostrarEmbarque = true;
        }

        /// <summary>
        /// Opens the dialog in search mode to attach the current selection to an existing shipment.
        /// </summary>
        private void AnadirEmbarque()
        {
            EmbarqueAbierto = null;
            BuscarExistente = true;
            MostrarEmbarque = true;
        }

        /// <summary>
        /// Search without a selection, only to browse shipments.
        /// </summary>
        private void BuscarEmbarques()
        {
            Elegidos.Clear();
            AnadirEmbarque();
        }

        /// <summary>
        /// Opens one existing shipment from a message's tag, with no messages selected.
        /// </summary>
        private void AbrirEmbarque(Guid id)
        {
            Elegidos.Clear();
            EmbarqueAbierto = id;
            BuscarExistente = false;
            MostrarEmbarque = true;
        }

        /// <summary>
        /// Reloads the chat without reloading accounts, so the chosen sending account is kept and
        /// the message tags reflect the dialog's changes.
        /// </summary>
        private async Task CerrarEmbarque()
        {
            MostrarEmbarque = false;
            Elegidos.Clear();
            if (Seleccionada is not null) await CargarConversacion(Seleccionada, false);
        }

        /// <summary>
        /// Asks the server to fetch the attachment again and reloads the chat on success. The retry
        /// button only exists inside an open chat, so Seleccionada is set here.
        /// </summary>
        private async Task Reintentar(OrdenTrabajoInteraccion mensaje)
        {
            var respuesta = await repositorio.Post<object>($"api/OrdenTrabajo/interaccion/{mensaje.OrdenTrabajoInteraccionId}/reintentar-adjunto", new { });
            if (respuesta.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            }
            else
            {
                await CargarConversacion(Seleccionada, false);
            }
        }

        /// <summary>
        /// Replaced as a whole by each list load, never edited in place.
        /// </summary>
        private List<WhatsAppConversacionDTO> Conversaciones { get; set; } = new();
        /// <summary>
        /// Open conversation; after each list load it is swapped for the fresh instance with the
        /// same OrdenTrabajoId, or set to null if that order is gone.
        /// </summary>
        private WhatsAppConversacionDTO? Seleccionada { get; set; }
        /// <summary>
        /// Full order returned by the API, whose WhatsApp interactions feed Mensajes.
        /// </summary>
        private OrdenTrabajo? Conversacion { get; set; }
        private List<WhatsAppCuentaDTO> CuentasWhatsApp { get; set; } = new();
        /// <summary>
        /// Key of the account used to send; reset to the first account whenever accounts are
        /// reloaded.
        /// </summary>
        private string? CuentaWhatsAppKey { get; set; }
        private string? TelefonoEnvio { get; set; }
        private string? Busqueda { get; set; }
        private string? Mensaje { get; set; }
        private bool SoloPorResponder { get; set; }
        /// <summary>
        /// Starts true so the first render shows the loading message instead of the empty-list
        /// text.
        /// </summary>
        private bool Cargando { get; set; } = true;
        private bool CargandoConversacion { get; set; }
        /// <summary>
        /// Guard shared by manual and timed refreshes; also disables the refresh button and spins
        /// its icon.
        /// </summary>
        private bool Actualizando { get; set; }
        private bool Enviando { get; set; }
        private DateTime? UltimaActualizacion { get; set; }
        /// <summary>
        /// Cancelled in DisposeAsync to end the loop in ActualizarPeriodicamente.
        /// </summary>
        private readonly CancellationTokenSource _cancelacion = new();
        /// <summary>
        /// Attachment cache keyed by interaction id; entries are only ever added or overwritten, so
        /// files stay cached across conversations and refreshes.
        /// </summary>
        private Dictionary<Guid, InteraccionAdjuntoDTO> Adjuntos { get; set; } = new();

        /// <summary>
        /// Filters by the awaiting-reply flag and, when a term is entered, by a trimmed,
        /// case-insensitive substring of name, phone, company, last message or subject. Results are
        /// newest first, and conversations with no FechaUltimoMensaje go last. Example: " ana "
        /// matches contact "Ana López" and company "Mariana SA".
        /// </summary>
        private IEnumerable<WhatsAppConversacionDTO> ConversacionesFiltradas
        {
            get
            {
                var query = Conversaciones.AsEnumerable();
                if (SoloPorResponder) query = query.Where(x => x.RequiereRespuesta);
                if (!string.IsNullOrWhiteSpace(Busqueda))
                {
                    var termino = Busqueda.Trim();
                    query = query.Where(x =>
                        Contiene(x.ContactoNombre, termino) ||
                        Contiene(x.Telefono, termino) ||
                        Contiene(x.EmpresaNombre, termino) ||
                        Contiene(x.UltimoMensaje, termino) ||
                        Contiene(x.Asunto, termino));
                }
                return query.OrderByDescending(x => x.FechaUltimoMensaje);
            }
        }

        /// <summary>
        /// Rebuilt on every access from the loaded order, keeping only WhatsApp-channel
        /// interactions sorted oldest first; empty when no order is loaded.
        /// </summary>
        private List<OrdenTrabajoInteraccion> Mensajes =>
            Conversacion?.Interacciones?.Where(x => x.Canal == CanalInteraccion.WhatsApp).OrderBy(x => x.Fecha).ToList()
            ?? new();

        /// <summary>
        /// Counts over all conversations, so the figure ignores the search box and the checkbox.
        /// </summary>
        private int PorResponder => Conversaciones.Count(x => x.RequiereRespuesta);
        private bool PuedeEnviar => !Enviando && CuentasWhatsApp.Count > 0 && !string.IsNullOrWhiteSpace(CuentaWhatsAppKey) && !string.IsNullOrWhiteSpace(TelefonoEnvio) && !string.IsNullOrWhiteSpace(Mensaje);
        /// <summary>
        /// Shows a dash when the key matches no loaded account.
        /// </summary>
        private string CuentaActualNombre => CuentasWhatsApp.FirstOrDefault(x => x.Key == CuentaWhatsAppKey)?.Nombre ?? "—";
        private string FechaActualizacion => UltimaActualizacion?.ToString("HH:mm:ss") ?? "—";

        /// <summary>
        /// The refresh loop starts only after the first load and runs fire-and-forget, so its first
        /// tick comes about ten seconds later.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await CargarConversaciones(true);
            _ = ActualizarPeriodicamente();
        }

        /// <summary>
        /// Reloads the conversation list, then reloads the open chat only if the server's
        /// FechaActualizacion or TotalMensajes for it changed. Example: TotalMensajes moving from
        /// 12 to 13 triggers a chat reload, while equal values leave the chat as it is.
        /// </summary>
        private async Task CargarConversaciones(bool notificarError = false)
        {
            // A call that arrives during another load returns at once without loading.
            if (Actualizando) return;
            Actualizando = true;
            try
            {
                // Snapshot taken before the request, because Seleccionada is replaced by the fresh
                // instance below.
                var idSeleccionado = Seleccionada?.OrdenTrabajoId;
                var revisionAnterior = Seleccionada?.FechaActualizacion;
                var cantidadAnterior = Seleccionada?.TotalMensajes;

                var respuesta = await repositorio.Get<List<WhatsAppConversacionDTO>>("api/OrdenTrabajo/whatsapp/conversaciones");
                if (respuesta.Error)
                {
                    // Only manual and first loads report errors; the timed refresh fails silently
                    // and keeps the previous list.
                    if (notificarError) await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                    return;
                }

                Conversaciones = respuesta.Response ?? new();
                UltimaActualizacion = DateTime.Now;

                if (idSeleccionado.HasValue && Seleccionada?.OrdenTrabajoId == idSeleccionado)
                {
                    Seleccionada = Conversaciones.FirstOrDefault(x => x.OrdenTrabajoId == idSeleccionado.Value);
                    // Skipped while the shipment dialog is open so the messages behind it don't
                    // change.
                    if (Seleccionada is not null && !MostrarEmbarque &&
                        (Seleccionada.FechaActualizacion != revisionAnterior || Seleccionada.TotalMensajes != cantidadAnterior))
                    {
                        await CargarConversacion(Seleccionada, false);
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including errors and the early return, so the loading
                // state and the guard are always released.
                Cargando = false;
                Actualizando = false;
            }
        }

        /// <summary>
        /// The selection belongs to the previous chat's messages, so it is dropped; accounts are
        /// reloaded for the new order's company.
        /// </summary>
        private async Task SeleccionarConversacion(WhatsAppConversacionDTO item)
        {
            Elegidos.Clear();
            Seleccionada = item;
            await CargarConversacion(item, true);
        }

        /// <summary>
        /// Loads the full order for a conversation, picks the destination phone, reloads accounts
        /// when asked or when none are loaded, then fetches missing images. On a failed order
        /// request it returns before CargarImagenes, and finally still clears CargandoConversacion.
        /// </summary>
        private async Task CargarConversacion(WhatsAppConversacionDTO item, bool cargarCuentas)
        {
            CargandoConversacion = true;
            try
            {
                var respuesta = await repositorio.Get<OrdenTrabajo>($"api/OrdenTrabajo/{item.OrdenTrabajoId}");
                if (Seleccionada?.OrdenTrabajoId != item.OrdenTrabajoId) return;
                if (respuesta.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                    return;
                }

                Conversacion = respuesta.Response;
                // The conversation's own phone wins; the customer's Celular from the order is used
                // only when that phone is blank.
                TelefonoEnvio = !string.IsNullOrWhiteSpace(item.Telefono) ? item.Telefono : Conversacion?.Cliente?.Celular;

                if (cargarCuentas || CuentasWhatsApp.Count == 0)
                {
                    var cuentas = await repositorio.Get<List<WhatsAppCuentaDTO>>($"api/OrdenTrabajo/whatsapp/cuentas/{item.OrdenTrabajoId}");
                    if (Seleccionada?.OrdenTrabajoId != item.OrdenTrabajoId) return;
                    // A failed account request leaves an empty list, which makes the composer show
                    // its no-account warning.
                    CuentasWhatsApp = cuentas.Error ? new() : cuentas.Response ?? new();
                    CuentaWhatsAppKey = CuentasWhatsApp.FirstOrDefault()?.Key;
                }


            }
            finally
            {
                CargandoConversacion = false;
            }

            // Runs after the spinner is cleared, so messages render first and images fill in
            // afterwards.
            await CargarImagenes();
        }

        /// <summary>
        /// Returns the cached attachment for a message, or null if it hasn't been fetched.
        /// </summary>
        private InteraccionAdjuntoDTO? Adjunto(OrdenTrabajoInteraccion mensaje) =>
            Adjuntos.TryGetValue(mensaje.OrdenTrabajoInteraccionId, out var adjunto) ? adjunto : null;

        /// <summary>
        /// Text shows when it is not blank, unless it is the attachment marker on a message that
        /// carries a file.
        /// </summary>
        private bool MostrarTexto(OrdenTrabajoInteraccion mensaje) =>
            !string.IsNullOrWhiteSpace(mensaje.Contenido) && (!mensaje.TieneAdjunto || !WhatsAppAdjunto.EsMarcador(mensaje.Contenido));

        /// <summary>
        /// Fetches, one at a time, every image not yet cached, re-rendering after each success so
        /// images appear as they arrive. Failures aren't cached, so they are tried again on the
        /// next chat load. ToList snapshots the pending images before the awaits.
        /// </summary>
        private async Task CargarImagenes()
        {
            foreach (var imagen in Mensajes.Where(x => x.TieneAdjunto && x.EsImagen && !Adjuntos.ContainsKey(x.OrdenTrabajoInteraccionId)).ToList())
            {
                if (await PedirAdjunto(imagen, false) is not null) StateHasChanged();
            }
        }

        /// <summary>
        /// Uses the cached file or fetches it with an error notice, then hands the name, type and
        /// base64 content to the JS downloadFile function.
        /// </summary>
        private async Task DescargarAdjunto(OrdenTrabajoInteraccion mensaje)
        {
            var adjunto = Adjunto(mensaje) ?? await PedirAdjunto(mensaje, true);
            if (adjunto is null) return;
            await JS.InvokeVoidAsync("mudWindow.downloadFile", adjunto.Nombre, adjunto.Tipo, adjunto.ContenidoBase64);
        }

        /// <summary>
        /// Fetches one attachment and caches it on success; a null body counts as failure, and
        /// errors are shown only when notificarError is set.
        /// </summary>
        private async Task<InteraccionAdjuntoDTO?> PedirAdjunto(OrdenTrabajoInteraccion mensaje, bool notificarError)
        {
            var respuesta = await repositorio.Get<InteraccionAdjuntoDTO>($"api/OrdenTrabajo/interaccion/{mensaje.OrdenTrabajoInteraccionId}/adjunto");
            if (respuesta.Error || respuesta.Response is null)
            {
                if (notificarError)
                    await mostrarMensajes.MostrarMensajeError("No se pudo obtener el archivo adjunto.");
                return null;
            }

            Adjuntos[mensaje.OrdenTrabajoInteraccionId] = respuesta.Response;
            return respuesta.Response;
        }

        /// <summary>
        /// Sends the trimmed text from the chosen account to TelefonoEnvio. On error the text stays
        /// in the box so it can be sent again. On success the box is cleared and the chat and list
        /// are reloaded.
        /// </summary>
        private async Task Enviar()
        {
            if (!PuedeEnviar || Seleccionada is null) return;
            // Mensaje is known to be non-blank here because PuedeEnviar checked it.
            var texto = Mensaje.Trim();
            Enviando = true;
            try
            {
                var dto = new EnviarWhatsAppOrdenTrabajoDTO
                {
                    OrdenTrabajoId = Seleccionada.OrdenTrabajoId,
                    CuentaKey = CuentaWhatsAppKey,
                    Telefono = TelefonoEnvio,
                    Mensaje = texto
                };

                var respuesta = await repositorio.Post<EnviarWhatsAppOrdenTrabajoDTO>("api/OrdenTrabajo/whatsapp", dto);
                if (respuesta.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                    return;
                }

                Mensaje = string.Empty;

                // The chat is reloaded before the list so the new message appears without waiting;
                // the list reload then updates previews and counters.
                await CargarConversacion(Seleccionada, false);
                await CargarConversaciones();
            }
            finally { Enviando = false; }
        }

        /// <summary>
        /// Manual refresh, which reports errors.
        /// </summary>
        private Task Refrescar() => CargarConversaciones(true);

        /// <summary>
        /// Reloads the list every ten seconds until _cancelacion is cancelled. InvokeAsync runs the
        /// work on the renderer's context, and StateHasChanged is called because no UI event
        /// triggers a render here.
        /// </summary>
        private async Task ActualizarPeriodicamente()
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
            try
            {
                while (await timer.WaitForNextTickAsync(_cancelacion.Token))
                {
                    await InvokeAsync(async () => { await CargarConversaciones(false); StateHasChanged(); });
                }
            }
            catch (OperationCanceledException) { }
        }


        /// <summary>
        /// Returns to the list and clears the chat, accounts and draft; Adjuntos and Elegidos are
        /// left as they are.
        /// </summary>
        private void VolverALista()
        {
            Seleccionada = null;
            Conversacion = null;
            CuentasWhatsApp = new();
            CuentaWhatsAppKey = null;
            Mensaje = null;
        }

        /// <summary>
        /// Blank or null fields never match; otherwise a case-insensitive substring test.
        /// </summary>
        private static bool Contiene(string? valor, string termino) => !string.IsNullOrWhiteSpace(valor) && valor.Contains(termino, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Display name falls back from the contact name to the phone, then to a fixed label.
        /// </summary>
        private static string NombreContacto(WhatsAppConversacionDTO item)
        {
            if (!string.IsNullOrWhiteSpace(item.ContactoNombre)) return item.ContactoNombre!;
            return string.IsNullOrWhiteSpace(item.Telefono) ? "Contacto sin nombre" : item.Telefono!;
        }

        /// <summary>
        /// First letter of up to two words, upper-cased: "maria del carmen" gives "MD" and "Ana"
        /// gives "A"; a blank name gives "WA".
        /// </summary>
        private static string Iniciales(string? nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return "WA";
            return string.Concat(nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(x => char.ToUpperInvariant(x[0])));
        }

        /// <summary>
        /// List timestamp: the time for today, "Ayer" for yesterday, otherwise day/month/two-digit
        /// year, e.g. "05/03/24"; empty when there is no date.
        /// </summary>
        private static string FechaLista(DateTime? fecha)
        {
            if (!fecha.HasValue) return string.Empty;
            if (fecha.Value.Date == DateTime.Today) return fecha.Value.ToString("HH:mm");
            if (fecha.Value.Date == DateTime.Today.AddDays(-1)) return "Ayer";
            return fecha.Value.ToString("dd/MM/yy");
        }

        /// <summary>
        /// Separator label: "Hoy", "Ayer", or the weekday, day and month name as formatted by the
        /// current culture.
        /// </summary>
        private static string FechaDia(DateTime fecha)
        {
            if (fecha.Date == DateTime.Today) return "Hoy";
            if (fecha.Date == DateTime.Today.AddDays(-1)) return "Ayer";
            return fecha.ToString("dddd d 'de' MMMM");
        }

        /// <summary>
        /// Any state not listed, including values added later, is shown as "Pendiente".
        /// </summary>
        private static string TextoEstado(EstadoOrdenTrabajo estado) => estado switch
        {
            EstadoOrdenTrabajo.EnProceso => "En proceso",
            EstadoOrdenTrabajo.Terminada => "Terminada",
            EstadoOrdenTrabajo.Cerrada => "Cerrada",
            EstadoOrdenTrabajo.Cancelada => "Cancelada",
            _ => "Pendiente"
        };

        /// <summary>
        /// Same mapping as TextoEstado, giving the CSS class for the status badge.
        /// </summary>
        private static string ClaseEstado(EstadoOrdenTrabajo estado) => estado switch
        {
            EstadoOrdenTrabajo.EnProceso => "is-progress",
            EstadoOrdenTrabajo.Terminada => "is-done",
            EstadoOrdenTrabajo.Cerrada => "is-closed",
            EstadoOrdenTrabajo.Cancelada => "is-cancelled",
            _ => "is-pending"
        };

        /// <summary>
        /// Cancelling ends the refresh loop's wait with OperationCanceledException, which that loop
        /// catches; the token source is then disposed.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            _cancelacion.Cancel();
            _cancelacion.Dispose();
            return ValueTask.CompletedTask;
        }


    }
}
