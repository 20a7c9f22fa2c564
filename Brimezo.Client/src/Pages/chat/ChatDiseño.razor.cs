/*
 * Builds a chat page by hand as a Blazor render tree that has two states, switched by the chatting
 * flag. Before joining, it shows a name box and a Chat button. After joining, it shows a contact
 * sidebar, a header with a disconnect button, the message list and a message editor. Chats creates
 * a ChatClient, subscribes to its MessageReceived event and starts it. From then on, each incoming
 * message is appended to messages and triggers a re-render, SendAsync passes typed text to the
 * client, and DisconnectAsync stops it. The render helpers and the event handlers share username,
 * newMessage, messages, client and chatting, so every handler's effect appears on the next render.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Brimezo.Client.Pages.chat
{
    /// <summary>
    /// The page is served at the relative path /chatdiseño, including the non-ASCII letter.
    /// </summary>
    [Route("/chatdiseño")]
    public class ChatDiseño : ComponentBase, IDisposable
    {
        /// <summary>
        /// The logger is handed to each ChatClient and also records failures to start the chat.
        /// </summary>
        [Inject]
        private ILogger<ChatDiseño> logger { get; set; }
        /// <summary>
        /// Passed into the ChatClient constructor; this component does not use it to navigate.
        /// </summary>
        [Inject]
        private NavigationManager navigationManager { get; set; }
        /// <summary>
        /// Every conditional block in the render helpers reads this flag. Chats sets it true only
        /// after StartAsync completes, and DisconnectAsync sets it false.
        /// </summary>
        private bool chatting = false;
        private string username;
        /// <summary>
        /// Null until Chats runs, and reset to null by DisconnectAsync. SendAsync and
        /// DisconnectAsync check chatting before they touch it.
        /// </summary>
        private ChatClient client;
        /// <summary>
        /// Status text written by Chats and DisconnectAsync, for example the prompt to enter a name
        /// or the text of a start error.
        /// </summary>
        private string message;
        private string newMessage;
        /// <summary>
        /// Set once when the component instance is created and never refreshed, so both date
        /// displays show that moment and not the current time.
        /// </summary>
        public DateTime Fecha = DateTime.Now;
        /// <summary>
        /// Received messages in arrival order. Chats clears it on each join, MessageReceived
        /// appends to it, and BuildBody renders it.
        /// </summary>
        private List<Message> messages = new List<Message>();

        /// <summary>
        /// The sequence numbers keep rising across the helper calls: sidebar 4–50, 51, header
        /// 59–81, 82, body 83–127, 128, editor 129–141. The helpers must stay in this order so that
        /// each source location keeps one fixed, increasing number, which the renderer's diffing
        /// relies on.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card overflow-hidden card-chat");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-body d-flex p-0 h-100");

            // Writes the chat-sidebar div as the first child of the card-body div.
            BuildSidebar(builder);

            builder.AddMarkupContent(51, "\n\n        ");

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "tab-content card-chat-content fs--1 position-relative");
            // This tab-pane wraps the header and the body. The editor is placed after the pane is
            // closed.
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "tab-pane card-chat-pane");
            builder.AddAttribute(56, "id", "chat-0");
            builder.AddAttribute(57, "role", "tabpanel");
            builder.AddAttribute(58, "aria-labelledby", "chat-link-0");

            BuildHeader(builder);

            builder.AddMarkupContent(82, "\n                ");

            BuildBody(builder);

            // Closes the tab-pane div opened at sequence 54, so the editor form becomes its
            // sibling inside tab-content.
            builder.CloseElement();
            builder.AddMarkupContent(128, "\n            ");

            BuildEditor(builder);

            // These three close tab-content, card-body and the outer card, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Opens five nested divs (sequences 4, 6, 8, 12 and 21). The first four closes below
        /// unwind the inner four, and the last one closes chat-sidebar after the optional search
        /// form. Each conditional branch opens and closes its own elements, so the nesting stays
        /// balanced in both states.
        /// </summary>
        private void BuildSidebar(RenderTreeBuilder builder)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "chat-sidebar");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "contacts-list bg-white scrollbar perfect-scrollbar");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "nav nav-tabs border-0 flex-column");
            builder.AddAttribute(10, "role", "tablist");
            builder.AddAttribute(11, "aria-orientation", "vertical");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "media chat-contact hover-actions-trigger w-100");
            builder.AddAttribute(14, "id", "chat-link-0");
            builder.AddAttribute(15, "data-toggle", "tab");
            builder.AddAttribute(16, "data-target", "#chat-0");
            builder.AddAttribute(17, "role", "tab");
            builder.AddAttribute(18, "aria-controls", "chat-0");
            builder.AddAttribute(19, "aria-selected", "false");

            // The online avatar appears only after joining.
            if (chatting)
            {
                builder.AddMarkupContent(20, "<div class=\"avatar avatar-xl status-online\"><img class=\"rounded-circle\" src=\"/Img/usuario.png\" alt></div>");
            }

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "media-body chat-contact-body ml-2 d-md-none d-lg-block");

            // Before joining, shows the name input and the join button. The browser limits the
            // name to 32 characters through maxlength.
            if (!chatting)
            {
                builder.AddMarkupContent(23, "<br><br>\n                                ");
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "d-flex justify-content-between");
                builder.OpenElement(26, "input");
                builder.AddAttribute(27, "type", "text");
                builder.AddAttribute(28, "class", "form-control");
                builder.AddAttribute(29, "maxlength", "32");
                builder.AddAttribute(30, "placeholder", "Ingresa tu Nombre para Chatear");
                // This hand-written version of @bind writes the formatted username into value. The
                // binder assigns username only when the change event fires (on blur or Enter), not
                // on each keystroke. SetUpdatesAttributeName lets the renderer keep value in step
                // with what the user typed.
                builder.AddAttribute(31, "value", BindConverter.FormatValue(username));
                builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => username = value, username));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(33, "\n                                <br>\n                                ");
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "min-w-0");
                builder.OpenElement(36, "button");
                // Clicking runs Chats. Because it is an EventCallback, the component re-renders
                // after the returned task finishes, which is when the chatting state appears.
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Chats));
                builder.AddAttribute(38, "class", "btn btn-falcon-default btn-sm");
                builder.AddMarkupContent(39, "<span class=\"oi oi-chat\" aria-hidden=\"true\"></span> Chat!");
                builder.CloseElement();
                builder.CloseElement();
            }

            // After joining, shows the chosen name and the weekday of Fecha, abbreviated in the
            // current culture by the "ddd" format.
            if (chatting)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "d-flex justify-content-between");
                builder.OpenElement(42, "h6");
                builder.AddAttribute(43, "class", "mb-0 chat-contact-title");
                builder.AddContent(44, username);
                builder.CloseElement();
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "message-time fs--2");
                builder.AddContent(47, Fecha.ToString("ddd"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(48, "\n                                ");
                // Static markup. Its dropdown links point at "#!" and are not tied to any handler
                // in this component.
                builder.AddMarkupContent(49, "<div class=\"min-w-0\"><div class=\"chat-contact-content pr-3\">\n                                        Bienvenido!!\n                                    </div>\n                                    <div class=\"dropdown dropdown-active-trigger position-absolute b-0 r-0 hover-actions\"><button class=\"btn btn-link btn-sm text-400 dropdown-toggle dropdown-caret-none p-0 fs-0\" type=\"button\" data-toggle=\"dropdown\" data-boundary=\"viewport\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-cog\" data-fa-transform=\"shrink-3 down-4\"></span></button>\n                                        <div class=\"dropdown-menu dropdown-menu-right border py-2 rounded-soft\"><a class=\"dropdown-item\" href=\"#!\">Mute</a>\n                                            <div class=\"dropdown-divider\"></div>\n                                            <a class=\"dropdown-item\" href=\"#!\">Archivar</a>\n                                            <a class=\"dropdown-item\" href=\"#!\">Eliminar</a>\n                                            <div class=\"dropdown-divider\"></div>\n                                            <a class=\"dropdown-item\" href=\"#!\">Marcar como leído</a>\n                                            <a class=\"dropdown-item\" href=\"#!\">Algo esta mal</a>\n                                            <a class=\"dropdown-item\" href=\"#!\">Ignorar mensajes</a>\n                                            <a class=\"dropdown-item\" href=\"#!\">Bloquear mensajes</a></div></div>\n                                    <div class=\"position-absolute b-0 r-0 hover-hide\"></div></div>");
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The search form is added only when chatting. It sits inside chat-sidebar, after the
            // contacts list closed just above.
            if (chatting)
            {
                builder.AddMarkupContent(50, "<form class=\"contacts-search-wrapper\"><div class=\"form-group mb-0 position-relative d-md-none d-lg-block w-100 h-100\"><input class=\"form-control form-control-sm chat-contacts-search border-0 h-100\" type=\"text\" placeholder=\"Buscar Contactos ...\"><span class=\"fas fa-search contacts-search-icon\"></span></div>\n                    <button class=\"btn btn-sm btn-transparent d-none d-md-inline-block d-lg-none\"><span class=\"fas fa-search fs--1\"></span></button></form>");
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The header div is always rendered, but it stays empty until the user joins. After that
        /// it shows the name, the activity note and the Desconectar button wired to
        /// DisconnectAsync.
        /// </summary>
        private void BuildHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "chat-content-header");

            if (chatting)
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "row justify-content-between align-items-center");
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "col-6 col-sm-8 d-flex align-items-center");
                builder.AddMarkupContent(65, "<a class=\"pr-3 text-700 d-md-none contacts-lishow\" href=\"#!\"><div class=\"fas fa-chevron-left\"></div></a>\n                                ");
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "min-w-0");
                builder.OpenElement(68, "h5");
                builder.AddAttribute(69, "class", "mb-0 text-truncate fs-0");
                builder.AddContent(70, username);
                builder.CloseElement();
                builder.AddMarkupContent(71, "\n                                    ");
                builder.AddMarkupContent(72, "<div class=\"fs--2 text-400\">\n                                        Activo en el Chat\n                                    </div>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(73, "\n                            ");
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "col-auto");
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "class", "btn btn-sm btn-success");
                // Clicking runs DisconnectAsync, and the re-render that follows shows the join
                // form again.
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DisconnectAsync));
                builder.AddContent(79, "Desconectar");
                builder.CloseElement();
                builder.AddMarkupContent(80, "\n                                ");
                builder.AddMarkupContent(81, "<button class=\"btn btn-sm btn-falcon-primary btn-info\" type=\"button\" data-index=\"0\" data-toggle=\"tooltip\" data-placement=\"top\" title=\"Información de la conversación\"><span class=\"fas fa-info\"></span></button>");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// When chatting, adds a conversation-info panel with the profile and static option links.
        /// The scroll area is always rendered, with the full date line. The message list is added
        /// inside it only when chatting.
        /// </summary>
        private void BuildBody(RenderTreeBuilder builder)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "chat-content-body");
            builder.AddAttribute(85, "style", "display: inherit;");

            if (chatting)
            {
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "conversation-info show");
                builder.AddAttribute(88, "data-index", "0");
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "h-100 overflow-auto scrollbar perfect-scrollbar");
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "media position-relative align-items-center p-3 border-bottom");
                builder.AddMarkupContent(93, "<div class=\"avatar avatar-xl status-online\"><img class=\"rounded-circle\" src=\"/Img/usuario.png\" alt></div>\n                                    ");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "media-body ml-2 d-flex justify-content-between align-items-center");
                builder.OpenElement(96, "h6");
                builder.AddAttribute(97, "class", "mb-0");
                builder.OpenElement(98, "a");
                builder.AddAttribute(99, "class", "text-decoration-none stretched-link text-700");
                builder.AddAttribute(100, "href", "pages/profile.html");
                builder.AddContent(101, username);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(102, "\n                                        ");
                builder.AddMarkupContent(103, "<div class=\"dropdown z-index-1\"><button class=\"btn btn-link btn-sm text-400 dropdown-toggle dropdown-caret-none pr-0\" type=\"button\" id=\"profile-dropdown-0\" data-toggle=\"dropdown\" aria-haspopup=\"true\" aria-expanded=\"false\"><span class=\"fas fa-cog\"></span></button>\n                                            <div class=\"dropdown-menu dropdown-menu-right border py-2\" aria-labelledby=\"profile-dropdown-0\"><a class=\"dropdown-item\" href=\"#!\">Mute</a>\n                                                <div class=\"dropdown-divider\"></div>\n                                                <a class=\"dropdown-item\" href=\"#!\">Archivar</a>\n                                                <a class=\"dropdown-item text-danger\" href=\"#!\">Eliminar</a></div></div>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n                                ");
                builder.AddMarkupContent(105, "<div class=\"px-3 pt-2\"><div class=\"nav flex-column text-sans-serif font-weight-medium\"><a class=\"nav-link d-flex align-items-center py-1 px-0 text-600\" href=\"#!\"><span class=\"conversation-info-icon\"><span class=\"fas fa-search mr-1\" data-fa-transform=\"shrink-1 down-3\"></span></span>\n                                            Buscar en conversación\n                                        </a>\n\n                                        <a class=\"nav-link d-flex align-items-center py-1 px-0 text-600\" href=\"#!\"><span class=\"conversation-info-icon\"><span class=\"fas fa-pencil-alt mr-1\" data-fa-transform=\"shrink-1\"></span></span>\n                                            Editar NickName\n                                        </a>\n\n                                        <a class=\"nav-link d-flex align-items-center py-1 px-0 text-600\" href=\"#!\"><span class=\"conversation-info-icon\"><span class=\"fas fa-palette mr-1\" data-fa-transform=\"shrink-1\"></span></span>\n                                            <span>\n                                                Cambiar Color\n                                            </span></a>\n\n                                        <a class=\"nav-link d-flex align-items-center py-1 px-0 text-600\" href=\"#!\"><span class=\"conversation-info-icon\"><span class=\"fas fa-thumbs-up mr-1\" data-fa-transform=\"shrink-1\"></span></span>\n                                            Cambiar Emoji\n                                        </a>\n\n                                        <a class=\"nav-link d-flex align-items-center py-1 px-0 text-600\" href=\"#!\"><span class=\"conversation-info-icon\"><span class=\"fas fa-bell mr-1\" data-fa-transform=\"shrink-1\"></span></span>\n                                            Notificaciones\n                                        </a></div></div>\n                                <hr class=\"my-2\">");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "chat-content-scroll-area scrollbar perfect-scrollbar");
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "text-center fs--2 text-500");
            builder.OpenElement(110, "span");
            // "dddd, dd MMMM yyyy" gives the full weekday name, a two-digit day, the full month
            // name and a four-digit year, all in the current culture.
            builder.AddContent(111, Fecha.ToString("dddd, dd MMMM yyyy"));
            builder.CloseElement();
            builder.CloseElement();

            if (chatting)
            {
                builder.OpenElement(112, "div");
                // The same sequence numbers repeat on every pass of this loop and there is no
                // @key. Entries are matched by position, and because messages only grows at the
                // end (or is cleared), existing entries keep their positions.
                foreach (var item in messages)
                {
                    // A notice is shown as a warning alert holding only its body, without the
                    // sender line.
                    if (item.IsNotice)
                    {
                        builder.OpenElement(113, "div");
                        builder.AddAttribute(114, "class", "alert alert-warning");
                        builder.AddContent(115, item.Body);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(116, "div");
                        // CSS evaluates to "sent" for the user's own messages and "received" for
                        // everyone else's, which sets the two apart visually.
                        builder.AddAttribute(117, "class", item.CSS);
                        builder.OpenElement(118, "div");
                        builder.AddAttribute(119, "class", "user");
                        builder.OpenElement(120, "strong");
                        builder.AddContent(121, "NickName: ");
                        builder.AddContent(122, item.Username);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(123, "\n                                            ");
                        builder.OpenElement(124, "div");
                        builder.AddAttribute(125, "class", "msg");
                        builder.AddContent(126, item.Body);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    // A line break follows every entry, notice or not.
                    builder.AddMarkupContent(127, "<br>");
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The form element is always present, but the textarea and the send button appear only
        /// while chatting. The button has type "button", so clicking it runs SendAsync without
        /// submitting the form.
        /// </summary>
        private void BuildEditor(RenderTreeBuilder builder)
        {
            builder.OpenElement(129, "form");
            builder.AddAttribute(130, "class", "chat-editor-area");

            if (chatting)
            {
                builder.OpenElement(131, "textarea");
                builder.AddAttribute(132, "class", "form-control border-0 outline-none shadow-none");
                builder.AddAttribute(133, "placeholder", "Comentarios");
                builder.AddAttribute(134, "value", BindConverter.FormatValue(newMessage));
                // Like the name box, newMessage is updated only on change. The value attribute
                // also lets SendAsync clear the box by setting newMessage to an empty string.
                builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, value => newMessage = value, newMessage));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(136, "\n                    ");
                builder.OpenElement(137, "button");
                builder.AddAttribute(138, "class", "btn btn-sm btn-send outline-none ml-2");
                builder.AddAttribute(139, "type", "button");
                builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
                builder.AddContent(141, "Enviar");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Joins the chat. A blank or whitespace-only name stops here, sets the prompt text and
        /// leaves chatting false.
        /// </summary>
        private async Task Chats()
        {
            if (String.IsNullOrWhiteSpace(username))
            {
                message = "Por favor ingrese su nombre";
                return;
            }

            try
            {
                // Clears the messages from any earlier session so that a rejoin starts with an
                // empty list.
                messages.Clear();

                client = new ChatClient(username, navigationManager, logger);

                // The handler is attached before StartAsync, so messages that arrive during or
                // right after connection setup are not missed.
                client.MessageReceived += MessageReceived;

                // If this throws, the catch block below runs, chatting stays false, and the join
                // form is still shown on the next render.
                await client.StartAsync();

                chatting = true;
            }
            catch (Exception ex)
            {
                // The exception text is appended right after the prefix with no separator.
                message = "ERROR: Failed to start chat" + ex.Message;
                logger.LogError(ex, "No se pudo iniciar la conexion del chat");
            }
        }

        /// <summary>
        /// Turns a client event into a list entry. A sender name is treated as the user's own when
        /// it equals username, ignoring case in the current culture: "Ana" and "ana" match. An
        /// empty or whitespace-only sender name is never treated as the user's own.
        /// </summary>
        private void MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            bool esMensajePropio = false;

            if (!string.IsNullOrWhiteSpace(e.Username))
            {
                esMensajePropio = string.Equals(e.Username, username, StringComparison.CurrentCultureIgnoreCase);
            }

            // Both notices and chat lines take this path; Message decides later which kind it is,
            // from its body.
            var item = new Message(e.Username, e.Message, esMensajePropio);
            messages.Add(item);
            // The event does not come from a Blazor UI callback, so nothing re-renders on its own.
            // Without this call, new messages would appear only after the next user interaction.
            StateHasChanged(); 
        }

        /// <summary>
        /// Does nothing when the user is not chatting. Otherwise it waits for the client to stop
        /// and then drops the reference. The entries in messages are kept but hidden until the next
        /// Chats call clears them.
        /// </summary>
        private async Task DisconnectAsync()
        {
            if(chatting)
            {
                await client.StopAsync();
                client = null;
                message = "Chat finalizado";
                // Setting this false makes the next render drop back to the join form.
                chatting = false;
            }
        }

        /// <summary>
        /// Blank or whitespace-only text is not sent. SendAsync adds nothing to messages; the list
        /// grows only through MessageReceived.
        /// </summary>
        private async Task SendAsync()
        {
            if(chatting && !String.IsNullOrWhiteSpace(newMessage))
            {
                await client.SendAsync(newMessage);
                // The box is cleared only after the send completes, and the re-render after the
                // callback empties the textarea through its value attribute.
                newMessage = "";
            }
        }

        /// <summary>
        /// Runs when the page is removed. Detaches the handler and stops the client if one exists.
        /// </summary>
        public void Dispose()
        {
            if (client != null)
            {
                client.MessageReceived -= MessageReceived;
                _ = client.StopAsync();
                client = null;
            }
        }

        /// <summary>
        /// Holds one received line. IsNotice and CSS are recomputed on every read, so changing Body
        /// or Mine changes how the line is rendered.
        /// </summary>
        private class Message
        {
            public Message(string username, string body, bool mine)
            {
                Username = username;
                Body = body;
                Mine = mine;
            }

            public string Username { get; set; }
            public string Body { get; set; }
            public bool Mine { get; set; }
            /// <summary>
            /// The prefix check is case-sensitive. "[Aviso] sala cerrada" counts as a notice, but
            /// "[aviso] sala cerrada" does not.
            /// </summary>
            public bool IsNotice => Body.StartsWith("[Aviso]");

            public string CSS => Mine ? "sent" : "received";
        }
    }

}
