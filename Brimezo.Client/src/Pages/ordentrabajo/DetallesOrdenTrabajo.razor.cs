/*
 * Renders the detail page of one work order for users in the admin role and handles its actions.
 * On initialization it loads the user catalog. Then Cargar fetches the order by its route id,
 * prefills a WhatsApp phone, loads the company's WhatsApp accounts and preloads image attachments
 * into the Adjuntos cache, which is keyed by interaction id. BuildRenderTree draws nothing until
 * OrdenTrabajo is set. After that it builds cards for the header, data, dates, description, notes,
 * WhatsApp sending, the interaction log and, when toggled, the status editor. Sending a WhatsApp
 * message or registering an interaction posts to the API and calls Cargar again to refresh
 * everything, while saving a status only sends a put and hides the editor.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;
using System.Linq.Expressions;
using System.Net;
using Brimezo.Shared.Helpers;

namespace Brimezo.Client.Pages.ordentrabajo
{
    /// <summary>
    /// Only users in the admin role reach this page. The :guid constraint means a path whose last
    /// segment is not a GUID does not match this route, and a matching segment is bound to
    /// OrdenTrabajoId.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/detalles-orden-trabajo/{OrdenTrabajoId:guid}")]
    public class DetallesOrdenTrabajo : ComponentBase
    {
        /// <summary>
        /// Used only by DescargarAdjunto, to call a browser function that saves a file from its
        /// base64 content.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
        /// <summary>
        /// Used to leave the page: to the list when the order is not found, and to the edit form
        /// from Editar.
        /// </summary>
        [Inject] private NavigationManager navigationManager { get; set; } = default!;
        /// <summary>
        /// Shows success and error messages. Every failed request here ends in a call to
        /// MostrarMensajeError, except image preloading, which stays silent.
        /// </summary>
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = default!;
        /// <summary>
        /// Wraps all HTTP calls. Each response is checked through Error, and failure bodies are
        /// read with GetBody so the server's own message is shown.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; } = default!;
        /// <summary>
        /// Filled from the route segment. Every API path built in this class uses it, except
        /// GuardarEstado, which reads the id from the loaded order.
        /// </summary>
        [Parameter] public Guid OrdenTrabajoId { get; set; }

        /// <summary>
        /// Null until the first successful Cargar. While it is null BuildRenderTree renders
        /// nothing, so a failed first load leaves a blank page with only the error message. A later
        /// failed reload keeps the previous value.
        /// </summary>
        private OrdenTrabajo? OrdenTrabajo { get; set; }
        /// <summary>
        /// Toggled by the Cambiar Estado menu item, and set back to false by Cancelar or by a
        /// successful GuardarEstado.
        /// </summary>
        private bool CambiarEstadoVisible { get; set; } = false;

        // Usuarios (para mostrar el nombre del asignado y del autor de cada bitácora)
        private List<UsuarioDTO> ListaUsuarios { get; set; } = new();

        // Nueva interacción
        private CanalInteraccion NuevoCanal { get; set; } = CanalInteraccion.Llamada;
        /// <summary>
        /// Together with NuevoCanal, these hold the new-interaction form. After a successful
        /// registration only NuevoContenido is cleared, so channel and direction carry over to the
        /// next entry.
        /// </summary>
        private DireccionInteraccion NuevaDireccion { get; set; } = DireccionInteraccion.Entrante;
        private string? NuevoContenido { get; set; }
        /// <summary>
        /// True while RegistrarInteraccion waits on its post. It disables the Registrar button so a
        /// second submit cannot start.
        /// </summary>
        private bool Registrando { get; set; } = false;

        // Adjuntos: imágenes se precargan; el resto se cachea al pedirlo para descarga.
        private Dictionary<Guid, InteraccionAdjuntoDTO> Adjuntos { get; set; } = new();

        // WhatsApp
        private List<WhatsAppCuentaDTO> CuentasWhatsApp { get; set; } = new();
        /// <summary>
        /// Prefilled by every Cargar from the order's contact phone, or from the client's cell when
        /// that is blank. Any manual edit is therefore replaced after each reload.
        /// </summary>
        private string TelefonoWhatsApp { get; set; } = "";
        /// <summary>
        /// Cleared only after a successful send. On failure the text stays for a retry.
        /// </summary>
        private string MensajeWhatsApp { get; set; } = "";
        /// <summary>
        /// Disables the send button and swaps its label to Enviando... while the post runs.
        /// </summary>
        private bool EnviandoWhatsApp { get; set; } = false;
        /// <summary>
        /// Key of the account to send from; null means no choice yet. CargarCuentasWhatsApp sets it
        /// when exactly one account exists and clears it when the current key is no longer among
        /// the loaded accounts.
        /// </summary>
        private string? CuentaWhatsAppKey { get; set; }

        /// <summary>
        /// Builds the whole page by hand. Each integer passed to the builder is a sequence number
        /// that Blazor's diffing uses to match frames between renders, so each must be a constant
        /// literal that follows source order. New markup needs fresh numbers rather than reused
        /// ones. Conditional blocks keep their numbers whether or not they render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Nothing renders before the order loads or when loading fails. Every block below can
            // therefore dereference OrdenTrabajo without null checks.
            if (OrdenTrabajo is null) return;

            // Cabecero con folio, fecha de creación y acciones
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<CardCabecera>(3);
                builder2.AddComponentParameter(4, "Class", "card-header");
                builder2.AddAttribute(5, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenElement(6, "div");
                    builder3.AddAttribute(7, "class", "form-row");
                    builder3.OpenElement(8, "div");
                    builder3.AddAttribute(9, "class", "col-sm-6");
                    builder3.OpenComponent<Texto>(10);
                    builder3.AddComponentParameter(11, "Typo", Typo.h5);
                    builder3.AddAttribute(12, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddContent(13, "Orden de Trabajo #");
                        builder4.AddContent(14, OrdenTrabajo.Folio);
                    }));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(15, "\n");
                    builder3.OpenComponent<Texto>(16);
                    builder3.AddComponentParameter(17, "Typo", Typo.body2);
                    builder3.AddComponentParameter(18, "Class", "fs--1");
                    builder3.AddAttribute(19, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddContent(20, "Creada: ");
                        // The format dd-MMM-yyyy HH:mm uses the current culture's month
                        // abbreviation and a 24-hour clock. A missing creation date shows a dash.
                        builder4.AddContent(21, OrdenTrabajo.FechaCreacion.HasValue ? OrdenTrabajo.FechaCreacion.Value.ToString("dd-MMM-yyyy HH:mm") : "-");
                    }));
                    builder3.CloseComponent();
                    builder3.CloseElement();
                    builder3.AddMarkupContent(22, "\n");
                    builder3.OpenElement(23, "div");
                    builder3.AddAttribute(24, "class", "col-sm-6 d-flex justify-content-end align-items-start");
                    // Actions dropdown. Its two links call Editar, which navigates away, and
                    // CambiarEstado, which toggles the status card at the bottom of the page.
                    builder3.OpenComponent<Desplegable<string>>(25);
                    builder3.AddComponentParameter(26, "Class", "btn btn-sm btn-secondary mr-2");
                    builder3.AddAttribute(27, "InitialTip", (RenderFragment)(builder4 =>
                    {
                        builder4.AddContent(28, "Acciones");
                    }));
                    builder3.AddAttribute(29, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<DesplegableLink>(30);
                        // onclick is passed as a component parameter with a MouseEventArgs
                        // callback bound to this component, so the page re-renders after Editar or
                        // CambiarEstado runs.
                        builder4.AddComponentParameter(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Editar));
                        builder4.AddAttribute(32, "ChildContent", (RenderFragment)(builder5 =>
                        {
                            builder5.AddContent(33, "Editar");
                        }));
                        builder4.CloseComponent();
                        builder4.AddMarkupContent(34, "\n");
                        builder4.OpenComponent<DesplegableLink>(35);
                        builder4.AddComponentParameter(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CambiarEstado));
                        builder4.AddAttribute(37, "ChildContent", (RenderFragment)(builder5 =>
                        {
                            builder5.AddContent(38, "Cambiar Estado");
                        }));
                        builder4.CloseComponent();
                    }));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(39, "\n");
                    // Plain link back to the work order list; it saves nothing.
                    builder3.OpenComponent<Enlace>(40);
                    builder3.AddComponentParameter(41, "Class", "btn btn-sm btn-falcon-default");
                    builder3.AddComponentParameter(42, "Href", "/ordenes-trabajo");
                    builder3.AddAttribute(43, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddContent(44, "Volver");
                    }));
                    builder3.CloseComponent();
                    builder3.CloseElement();
                    builder3.CloseElement();
                }));
                builder2.CloseComponent();
            }));
            builder.CloseComponent();

            // Row holding two half-width columns on large screens: general information and dates.
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "row");

            // Información general
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "col-lg-6");
            builder.OpenComponent<Card>(49);
            builder.AddComponentParameter(50, "Class", "card mb-3");
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<CardCabecera>(52);
                builder2.AddComponentParameter(53, "Class", "card-header");
                builder2.AddAttribute(54, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenComponent<Texto>(55);
                    builder3.AddComponentParameter(56, "Typo", Typo.h6);
                    builder3.AddComponentParameter(57, "Class", "mb-0");
                    builder3.AddAttribute(58, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddMarkupContent(59, "Información General");
                    }));
                    builder3.CloseComponent();
                }));
                builder2.CloseComponent();
                builder2.AddMarkupContent(60, "\n");
                builder2.OpenComponent<CardContenido>(61);
                builder2.AddComponentParameter(62, "Class", "card-body");
                builder2.AddAttribute(63, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenElement(64, "dl");
                    builder3.AddAttribute(65, "class", "row fs--1");
                    builder3.AddMarkupContent(66, "<dt class=\"col-sm-5\">Estado</dt>\n");
                    builder3.OpenElement(67, "dd");
                    builder3.AddAttribute(68, "class", "col-sm-7");
                    // One colored chip per status; a value outside these five cases renders an
                    // empty cell. The chip reads OrdenTrabajo.Estado, which the status editor
                    // changes directly, so a new selection shows here before it is saved.
                    switch (OrdenTrabajo.Estado)
                    {
                        case EstadoOrdenTrabajo.Pendiente:
                            builder3.OpenComponent<Chips>(69);
                            builder3.AddComponentParameter(70, "Class", "badge badge rounded-capsule badge-soft-warning");
                            builder3.AddAttribute(71, "ChildContent", (RenderFragment)(builder4 =>
                            {
                                builder4.AddContent(72, "Pendiente");
                            }));
                            builder3.CloseComponent();
                            break;
                        case EstadoOrdenTrabajo.EnProceso:
                            builder3.OpenComponent<Chips>(73);
                            builder3.AddComponentParameter(74, "Class", "badge badge rounded-capsule badge-soft-primary");
                            builder3.AddAttribute(75, "ChildContent", (RenderFragment)(builder4 =>
                            {
                                builder4.AddContent(76, "En Proceso");
                            }));
                            builder3.CloseComponent();
                            break;
                        case EstadoOrdenTrabajo.Terminada:
                            builder3.OpenComponent<Chips>(77);
                            builder3.AddComponentParameter(78, "Class", "badge badge rounded-capsule badge-soft-success");
                            builder3.AddAttribute(79, "ChildContent", (RenderFragment)(builder4 =>
                            {
                                builder4.AddContent(80, "Terminada");
                            }));
                            builder3.CloseComponent();
                            break;
                        case EstadoOrdenTrabajo.Cerrada:
                            builder3.OpenComponent<Chips>(81);
                            builder3.AddComponentParameter(82, "Class", "badge badge rounded-capsule badge-soft-secondary");
                            builder3.AddAttribute(83, "ChildContent", (RenderFragment)(builder4 =>
                            {
                                builder4.AddContent(84, "Cerrada");
                            }));
                            builder3.CloseComponent();
                            break;
                        case EstadoOrdenTrabajo.Cancelada:
                            builder3.OpenComponent<Chips>(85);
                            builder3.AddComponentParameter(86, "Class", "badge badge rounded-capsule badge-soft-danger");
                            builder3.AddAttribute(87, "ChildContent", (RenderFragment)(builder4 =>
                            {
                                builder4.AddContent(88, "Cancelada");
                            }));
                            builder3.CloseComponent();
                            break;
                    }
                    builder3.CloseElement();
                    // Optional rows such as Asunto and Técnico externo are omitted when blank.
                    // Contacto and Teléfono always render and fall back to a dash.
                    if (!string.IsNullOrWhiteSpace(OrdenTrabajo.Asunto))
                    {
                        builder3.AddMarkupContent(89, "<dt class=\"col-sm-5\">Asunto</dt>\n");
                        builder3.OpenElement(90, "dd");
                        builder3.AddAttribute(91, "class", "col-sm-7");
                        builder3.AddContent(92, OrdenTrabajo.Asunto);
                        builder3.CloseElement();
                    }
                    builder3.AddMarkupContent(93, "<dt class=\"col-sm-5\">Cliente</dt>\n");
                    builder3.OpenElement(94, "dd");
                    builder3.AddAttribute(95, "class", "col-sm-7");
                    // A missing client shows a dash instead of throwing.
                    builder3.AddContent(96, OrdenTrabajo.Cliente?.Nombre ?? "-");
                    builder3.CloseElement();
                    builder3.AddMarkupContent(97, "\n");
                    builder3.AddMarkupContent(98, "<dt class=\"col-sm-5\">Contacto</dt>\n");
                    builder3.OpenElement(99, "dd");
                    builder3.AddAttribute(100, "class", "col-sm-7");
                    builder3.AddContent(101, string.IsNullOrWhiteSpace(OrdenTrabajo.NombreContacto) ? "-" : OrdenTrabajo.NombreContacto);
                    builder3.CloseElement();
                    builder3.AddMarkupContent(102, "\n");
                    builder3.AddMarkupContent(103, "<dt class=\"col-sm-5\">Teléfono</dt>\n");
                    builder3.OpenElement(104, "dd");
                    builder3.AddAttribute(105, "class", "col-sm-7");
                    builder3.AddContent(106, string.IsNullOrWhiteSpace(OrdenTrabajo.TelefonoContacto) ? "-" : OrdenTrabajo.TelefonoContacto);
                    builder3.CloseElement();
                    builder3.AddMarkupContent(107, "\n");
                    builder3.AddMarkupContent(108, "<dt class=\"col-sm-5\">Asignado a</dt>\n");
                    builder3.OpenElement(109, "dd");
                    builder3.AddAttribute(110, "class", "col-sm-7");
                    // Resolved against ListaUsuarios. An empty or unknown id, or a failed catalog
                    // load, shows Sin asignar.
                    builder3.AddContent(111, NombreUsuario(OrdenTrabajo.AsignadoUserId));
                    builder3.CloseElement();
                    if (!string.IsNullOrWhiteSpace(OrdenTrabajo.Tecnico))
                    {
                        builder3.AddMarkupContent(112, "<dt class=\"col-sm-5\">Técnico externo</dt>\n");
                        builder3.OpenElement(113, "dd");
                        builder3.AddAttribute(114, "class", "col-sm-7");
                        builder3.AddContent(115, OrdenTrabajo.Tecnico);
                        builder3.CloseElement();
                    }
                    builder3.AddMarkupContent(116, "<dt class=\"col-sm-5\">Costo M.O.</dt>\n");
                    builder3.OpenElement(117, "dd");
                    builder3.AddAttribute(118, "class", "col-sm-7");
                    // The currency format C follows the current culture; for example, 1500 becomes
                    // $1,500.00 under en-US.
                    builder3.AddContent(119, OrdenTrabajo.CostoManoObra.ToString("C"));
                    builder3.CloseElement();
                    // Shown only when the work order is linked to a sales order. The row prints
                    // FolioOrden after a hash sign.
                    if (OrdenTrabajo.Orden != null)
                    {
                        builder3.AddMarkupContent(120, "<dt class=\"col-sm-5\">Orden de Venta</dt>\n");
                        builder3.OpenElement(121, "dd");
                        builder3.AddAttribute(122, "class", "col-sm-7");
                        builder3.AddContent(123, "#");
                        builder3.AddContent(124, OrdenTrabajo.Orden.FolioOrden);
                        builder3.CloseElement();
                    }
                    builder3.CloseElement();
                }));
                builder2.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(125, "\n");

            // Fechas
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "col-lg-6");
            builder.OpenComponent<Card>(128);
            builder.AddComponentParameter(129, "Class", "card mb-3");
            builder.AddAttribute(130, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<CardCabecera>(131);
                builder2.AddComponentParameter(132, "Class", "card-header");
                builder2.AddAttribute(133, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenComponent<Texto>(134);
                    builder3.AddComponentParameter(135, "Typo", Typo.h6);
                    builder3.AddComponentParameter(136, "Class", "mb-0");
                    builder3.AddAttribute(137, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddContent(138, "Fechas");
                    }));
                    builder3.CloseComponent();
                }));
                builder2.CloseComponent();
                builder2.AddMarkupContent(139, "\n");
                builder2.OpenComponent<CardContenido>(140);
                builder2.AddComponentParameter(141, "Class", "card-body");
                builder2.AddAttribute(142, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenElement(143, "dl");
                    builder3.AddAttribute(144, "class", "row fs--1");
                    builder3.AddMarkupContent(145, "<dt class=\"col-sm-5\">Inicio</dt>\n");
                    builder3.OpenElement(146, "dd");
                    builder3.AddAttribute(147, "class", "col-sm-7");
                    // Dates in this card show day, month and year only, and each missing date
                    // shows a dash.
                    builder3.AddContent(148, OrdenTrabajo.FechaInicio.HasValue ? OrdenTrabajo.FechaInicio.Value.ToString("dd-MMM-yyyy") : "-");
                    builder3.CloseElement();
                    builder3.AddMarkupContent(149, "\n");
                    builder3.AddMarkupContent(150, "<dt class=\"col-sm-5\">Fin Estimado</dt>\n");
                    builder3.OpenElement(151, "dd");
                    builder3.AddAttribute(152, "class", "col-sm-7");
                    builder3.AddContent(153, OrdenTrabajo.FechaFinEstimada.HasValue ? OrdenTrabajo.FechaFinEstimada.Value.ToString("dd-MMM-yyyy") : "-");
                    builder3.CloseElement();
                    builder3.AddMarkupContent(154, "\n");
                    builder3.AddMarkupContent(155, "<dt class=\"col-sm-5\">Fin Real</dt>\n");
                    builder3.OpenElement(156, "dd");
                    builder3.AddAttribute(157, "class", "col-sm-7");
                    builder3.AddContent(158, OrdenTrabajo.FechaFinReal.HasValue ? OrdenTrabajo.FechaFinReal.Value.ToString("dd-MMM-yyyy") : "-");
                    builder3.CloseElement();
                    builder3.CloseElement();
                }));
                builder2.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Descripción
            if (!string.IsNullOrWhiteSpace(OrdenTrabajo.Descripcion))
            {
                // The description card appears only when the text is not blank. The text is added
                // as content, so any markup in it is shown literally rather than interpreted.
                builder.OpenComponent<Card>(159);
                builder.AddComponentParameter(160, "Class", "card mb-3");
                builder.AddAttribute(161, "ChildContent", (RenderFragment)(builder2 =>
                {
                    builder2.OpenComponent<CardCabecera>(162);
                    builder2.AddComponentParameter(163, "Class", "card-header");
                    builder2.AddAttribute(164, "ChildContent", (RenderFragment)(builder3 =>
                    {
                        builder3.OpenComponent<Texto>(165);
                        builder3.AddComponentParameter(166, "Typo", Typo.h6);
                        builder3.AddComponentParameter(167, "Class", "mb-0");
                        builder3.AddAttribute(168, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.AddMarkupContent(169, "Descripción del Trabajo");
                        }));
                        builder3.CloseComponent();
                    }));
                    builder2.CloseComponent();
                    builder2.AddMarkupContent(170, "\n");
                    builder2.OpenComponent<CardContenido>(171);
                    builder2.AddComponentParameter(172, "Class", "card-body");
                    builder2.AddAttribute(173, "ChildContent", (RenderFragment)(builder3 =>
                    {
                        builder3.OpenElement(174, "p");
                        builder3.AddAttribute(175, "class", "fs--1");
                        builder3.AddContent(176, OrdenTrabajo.Descripcion);
                        builder3.CloseElement();
                    }));
                    builder2.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // Notas
            if (!string.IsNullOrWhiteSpace(OrdenTrabajo.Notas))
            {
                // The notes card follows the same rule: it renders only when Notas has
                // non-whitespace text.
                builder.OpenComponent<Card>(177);
                builder.AddComponentParameter(178, "Class", "card mb-3");
                builder.AddAttribute(179, "ChildContent", (RenderFragment)(builder2 =>
                {
                    builder2.OpenComponent<CardCabecera>(180);
                    builder2.AddComponentParameter(181, "Class", "card-header");
                    builder2.AddAttribute(182, "ChildContent", (RenderFragment)(builder3 =>
                    {
                        builder3.OpenComponent<Texto>(183);
                        builder3.AddComponentParameter(184, "Typo", Typo.h6);
                        builder3.AddComponentParameter(185, "Class", "mb-0");
                        builder3.AddAttribute(186, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.AddContent(187, "Notas");
                        }));
                        builder3.CloseComponent();
                    }));
                    builder2.CloseComponent();
                    builder2.AddMarkupContent(188, "\n");
                    builder2.OpenComponent<CardContenido>(189);
                    builder2.AddComponentParameter(190, "Class", "card-body");
                    builder2.AddAttribute(191, "ChildContent", (RenderFragment)(builder3 =>
                    {
                        builder3.OpenElement(192, "p");
                        builder3.AddAttribute(193, "class", "fs--1");
                        builder3.AddContent(194, OrdenTrabajo.Notas);
                        builder3.CloseElement();
                    }));
                    builder2.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // Envío de WhatsApp
            builder.OpenComponent<Card>(195);
            // The WhatsApp card always renders, and its body depends on how many accounts
            // CargarCuentasWhatsApp loaded. Zero shows a warning, one shows a fixed sender note,
            // and more than one shows a selector.
            builder.AddComponentParameter(196, "Class", "card mb-3");
            builder.AddAttribute(197, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<CardCabecera>(198);
                builder2.AddComponentParameter(199, "Class", "card-header");
                builder2.AddAttribute(200, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenComponent<Texto>(201);
                    builder3.AddComponentParameter(202, "Typo", Typo.h6);
                    builder3.AddComponentParameter(203, "Class", "mb-0");
                    builder3.AddAttribute(204, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<Icono>(205);
                        builder4.AddComponentParameter(206, "Icon", "fab fa-whatsapp text-success mr-1");
                        builder4.CloseComponent();
                        builder4.AddContent(207, "Enviar WhatsApp al cliente");
                    }));
                    builder3.CloseComponent();
                }));
                builder2.CloseComponent();
                builder2.AddMarkupContent(208, "\n");
                builder2.OpenComponent<CardContenido>(209);
                builder2.AddComponentParameter(210, "Class", "card-body border-top");
                builder2.AddAttribute(211, "ChildContent", (RenderFragment)(builder3 =>
                {
                    // With no accounts the fragment returns right after the warning. This return
                    // ends only this child fragment, so the surrounding card still closes
                    // normally.
                    if (CuentasWhatsApp.Count == 0)
                    {
                        builder3.AddMarkupContent(212, "<div class=\"alert alert-warning fs--1 mb-0\">\n                    No hay una cuenta de WhatsApp configurada para la empresa de esta orden.\n                </div>");
                        return;
                    }

                    builder3.OpenElement(213, "div");
                    builder3.AddAttribute(214, "class", "form-row");
                    // The selector appears only when there is a real choice. With a single account
                    // CuentaWhatsAppKey is already set, and the sender is shown as text below.
                    if (CuentasWhatsApp.Count > 1)
                    {
                        builder3.OpenElement(215, "div");
                        builder3.AddAttribute(216, "class", "col-sm-3");
                        builder3.OpenElement(217, "div");
                        builder3.AddAttribute(218, "class", "form-group");
                        builder3.OpenComponent<InputLabel>(219);
                        builder3.AddAttribute(220, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.AddContent(221, "Enviar desde");
                        }));
                        builder3.CloseComponent();
                        builder3.AddMarkupContent(222, "\n");
                        builder3.OpenElement(223, "select");
                        builder3.AddAttribute(224, "class", "form-control form-control-sm");
                        // Manual two-way binding. value writes the field into the element, and the
                        // onchange binder writes the chosen option back. SetUpdatesAttributeName
                        // tells the renderer that onchange updates value, which keeps the element
                        // in step with the field.
                        builder3.AddAttribute(225, "value", BindConverter.FormatValue(CuentaWhatsAppKey));
                        builder3.AddAttribute(226, "onchange", EventCallback.Factory.CreateBinder(this, valor => CuentaWhatsAppKey = valor, CuentaWhatsAppKey));
                        builder3.SetUpdatesAttributeName("value");
                        builder3.OpenElement(227, "option");
                        // Placeholder option with an empty value. EnviarWhatsApp tests the key
                        // with IsNullOrWhiteSpace, so choosing this option counts as no account
                        // selected.
                        builder3.AddAttribute(228, "value");
                        builder3.AddContent(229, "Selecciona una cuenta");
                        builder3.CloseElement();
                        foreach (var cuenta in CuentasWhatsApp)
                        {
                            builder3.OpenElement(230, "option");
                            // Each option carries the account Key as its value and shows Nombre,
                            // so the binder stores the Key.
                            builder3.AddAttribute(231, "value", cuenta.Key);
                            builder3.AddContent(232, cuenta.Nombre);
                            builder3.CloseElement();
                        }
                        builder3.CloseElement();
                        builder3.CloseElement();
                        builder3.CloseElement();
                    }
                    builder3.OpenElement(233, "div");
                    // Column widths add up to twelve either way: 3 + 3 + 6 with the selector, 4 +
                    // 8 without it.
                    builder3.AddAttribute(234, "class", CuentasWhatsApp.Count > 1 ? "col-sm-3" : "col-sm-4");
                    builder3.OpenElement(235, "div");
                    builder3.AddAttribute(236, "class", "form-group");
                    builder3.OpenComponent<InputLabel>(237);
                    builder3.AddAttribute(238, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddMarkupContent(239, "Teléfono");
                    }));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(240, "\n");
                    builder3.OpenElement(241, "input");
                    builder3.AddAttribute(242, "class", "form-control form-control-sm");
                    builder3.AddAttribute(243, "placeholder", "Teléfono / WhatsApp del cliente");
                    builder3.AddAttribute(244, "value", BindConverter.FormatValue(TelefonoWhatsApp));
                    // The binder runs on the change event, which fires when the field commits its
                    // value, not on each keystroke.
                    builder3.AddAttribute(245, "onchange", EventCallback.Factory.CreateBinder(this, valor => TelefonoWhatsApp = valor, TelefonoWhatsApp));
                    builder3.SetUpdatesAttributeName("value");
                    builder3.CloseElement();
                    builder3.CloseElement();
                    builder3.CloseElement();
                    builder3.AddMarkupContent(246, "\n");
                    builder3.OpenElement(247, "div");
                    builder3.AddAttribute(248, "class", CuentasWhatsApp.Count > 1 ? "col-sm-6" : "col-sm-8");
                    builder3.OpenElement(249, "div");
                    builder3.AddAttribute(250, "class", "form-group");
                    builder3.OpenComponent<InputLabel>(251);
                    builder3.AddAttribute(252, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddContent(253, "Mensaje");
                    }));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(254, "\n");
                    builder3.OpenElement(255, "textarea");
                    builder3.AddAttribute(256, "class", "form-control form-control-sm");
                    builder3.AddAttribute(257, "rows", "2");
                    builder3.AddAttribute(258, "placeholder", "Escribe el mensaje para el cliente...");
                    builder3.AddAttribute(259, "value", BindConverter.FormatValue(MensajeWhatsApp));
                    // The message textarea uses the same value and onchange binding as the phone
                    // input.
                    builder3.AddAttribute(260, "onchange", EventCallback.Factory.CreateBinder(this, valor => MensajeWhatsApp = valor, MensajeWhatsApp));
                    builder3.SetUpdatesAttributeName("value");
                    builder3.CloseElement();
                    builder3.CloseElement();
                    builder3.CloseElement();
                    builder3.CloseElement();
                    // With exactly one account the sender is named instead of offered as a choice.
                    // Indexing element zero cannot fail here because the count was just checked.
                    if (CuentasWhatsApp.Count == 1)
                    {
                        builder3.OpenElement(261, "div");
                        builder3.AddAttribute(262, "class", "fs--1 text-500 mb-2");
                        builder3.AddMarkupContent(263, "Se enviará desde ");
                        builder3.AddContent(264, CuentasWhatsApp[0].Nombre);
                        builder3.AddContent(265, ".");
                        builder3.CloseElement();
                    }
                    builder3.OpenElement(266, "div");
                    builder3.AddAttribute(267, "class", "d-flex justify-content-end");
                    builder3.OpenComponent<Boton>(268);
                    builder3.AddComponentParameter(269, "Class", "btn btn-success btn-sm");
                    builder3.AddComponentParameter(270, "ButtonType", ButtonType.Button);
                    builder3.AddComponentParameter(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnviarWhatsApp));
                    // Disabled while EnviandoWhatsApp is true, which blocks a second send until
                    // the first post returns.
                    builder3.AddComponentParameter(272, "Disabled", EnviandoWhatsApp);
                    builder3.AddAttribute(273, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<Icono>(274);
                        builder4.AddComponentParameter(275, "Icon", "fab fa-whatsapp mr-1");
                        builder4.CloseComponent();
                        builder4.AddContent(276, EnviandoWhatsApp ? "Enviando..." : "Enviar WhatsApp");
                    }));
                    builder3.CloseComponent();
                    builder3.CloseElement();
                }));
                builder2.CloseComponent();
            }));
            builder.CloseComponent();

            // Bitácora de interacciones
            builder.OpenComponent<Card>(277);
            // Interaction log card: a form to register a new entry, followed by the entries,
            // newest first.
            builder.AddComponentParameter(278, "Class", "card mb-3");
            builder.AddAttribute(279, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<CardCabecera>(280);
                builder2.AddComponentParameter(281, "Class", "card-header");
                builder2.AddAttribute(282, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenComponent<Texto>(283);
                    builder3.AddComponentParameter(284, "Typo", Typo.h6);
                    builder3.AddComponentParameter(285, "Class", "mb-0");
                    builder3.AddAttribute(286, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddMarkupContent(287, "Bitácora de Interacciones");
                    }));
                    builder3.CloseComponent();
                }));
                builder2.CloseComponent();
                builder2.AddMarkupContent(288, "\n");
                builder2.OpenComponent<CardContenido>(289);
                builder2.AddComponentParameter(290, "Class", "card-body border-top");
                builder2.AddAttribute(291, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenElement(292, "div");
                    builder3.AddAttribute(293, "class", "form-row align-items-end mb-3");

                    builder3.OpenElement(294, "div");
                    builder3.AddAttribute(295, "class", "col-sm-3");
                    builder3.OpenComponent<InputLabel>(296);
                    builder3.AddAttribute(297, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddContent(298, "Canal");
                    }));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(299, "\n");
                    builder3.OpenElement(300, "select");
                    builder3.AddAttribute(301, "class", "form-control form-control-sm");
                    // The enum select uses the same binding pattern. Option values render as the
                    // enum member names, and the binder parses the chosen name back into
                    // CanalInteraccion.
                    builder3.AddAttribute(302, "value", BindConverter.FormatValue(NuevoCanal));
                    builder3.AddAttribute(303, "onchange", EventCallback.Factory.CreateBinder(this, (CanalInteraccion valor) => NuevoCanal = valor, NuevoCanal));
                    builder3.SetUpdatesAttributeName("value");
                    builder3.OpenElement(304, "option");
                    builder3.AddAttribute(305, "value", CanalInteraccion.Llamada);
                    builder3.AddContent(306, "Llamada");
                    builder3.CloseElement();
                    builder3.AddMarkupContent(307, "\n");
                    builder3.OpenElement(308, "option");
                    builder3.AddAttribute(309, "value", CanalInteraccion.WhatsApp);
                    builder3.AddContent(310, "WhatsApp");
                    builder3.CloseElement();
                    builder3.AddMarkupContent(311, "\n");
                    builder3.OpenElement(312, "option");
                    builder3.AddAttribute(313, "value", CanalInteraccion.Correo);
                    builder3.AddContent(314, "Correo");
                    builder3.CloseElement();
                    builder3.AddMarkupContent(315, "\n");
                    builder3.OpenElement(316, "option");
                    builder3.AddAttribute(317, "value", CanalInteraccion.Presencial);
                    builder3.AddContent(318, "Presencial");
                    builder3.CloseElement();
                    builder3.AddMarkupContent(319, "\n");
                    builder3.OpenElement(320, "option");
                    builder3.AddAttribute(321, "value", CanalInteraccion.Nota);
                    builder3.AddContent(322, "Nota");
                    builder3.CloseElement();
                    builder3.AddMarkupContent(323, "\n");
                    builder3.OpenElement(324, "option");
                    builder3.AddAttribute(325, "value", CanalInteraccion.Otro);
                    builder3.AddContent(326, "Otro");
                    builder3.CloseElement();
                    builder3.CloseElement();
                    builder3.CloseElement();
                    builder3.AddMarkupContent(327, "\n");

                    builder3.OpenElement(328, "div");
                    builder3.AddAttribute(329, "class", "col-sm-3");
                    builder3.OpenComponent<InputLabel>(330);
                    builder3.AddAttribute(331, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddMarkupContent(332, "Dirección");
                    }));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(333, "\n");
                    builder3.OpenElement(334, "select");
                    builder3.AddAttribute(335, "class", "form-control form-control-sm");
                    // The direction select follows the same pattern. Entrante is preselected by
                    // the field's initial value.
                    builder3.AddAttribute(336, "value", BindConverter.FormatValue(NuevaDireccion));
                    builder3.AddAttribute(337, "onchange", EventCallback.Factory.CreateBinder(this, (DireccionInteraccion valor) => NuevaDireccion = valor, NuevaDireccion));
                    builder3.SetUpdatesAttributeName("value");
                    builder3.OpenElement(338, "option");
                    builder3.AddAttribute(339, "value", DireccionInteraccion.Entrante);
                    builder3.AddContent(340, "Entrante");
                    builder3.CloseElement();
                    builder3.AddMarkupContent(341, "\n");
                    builder3.OpenElement(342, "option");
                    builder3.AddAttribute(343, "value", DireccionInteraccion.Saliente);
                    builder3.AddContent(344, "Saliente");
                    builder3.CloseElement();
                    builder3.AddMarkupContent(345, "\n");
                    builder3.OpenElement(346, "option");
                    builder3.AddAttribute(347, "value", DireccionInteraccion.Interna);
                    builder3.AddContent(348, "Interna");
                    builder3.CloseElement();
                    builder3.CloseElement();
                    builder3.CloseElement();
                    builder3.AddMarkupContent(349, "\n");

                    builder3.OpenElement(350, "div");
                    builder3.AddAttribute(351, "class", "col-sm-6");
                    builder3.OpenComponent<InputLabel>(352);
                    builder3.AddAttribute(353, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.AddContent(354, "Detalle");
                    }));
                    builder3.CloseComponent();
                    builder3.AddMarkupContent(355, "\n");
                    builder3.OpenElement(356, "input");
                    builder3.AddAttribute(357, "class", "form-control form-control-sm");
                    // Detalle is required: RegistrarInteraccion rejects blank text before posting.
                    builder3.AddAttribute(358, "placeholder", "¿Qué se habló o acordó?");
                    builder3.AddAttribute(359, "value", BindConverter.FormatValue(NuevoContenido));
                    builder3.AddAttribute(360, "onchange", EventCallback.Factory.CreateBinder(this, valor => NuevoContenido = valor, NuevoContenido));
                    builder3.SetUpdatesAttributeName("value");
                    builder3.CloseElement();
                    builder3.CloseElement();
                    builder3.CloseElement();
                    builder3.AddMarkupContent(361, "\n");

                    builder3.OpenElement(362, "div");
                    builder3.AddAttribute(363, "class", "d-flex justify-content-end mb-3");
                    builder3.OpenComponent<Boton>(364);
                    builder3.AddComponentParameter(365, "Class", "btn btn-primary btn-sm");
                    builder3.AddComponentParameter(366, "ButtonType", ButtonType.Button);
                    builder3.AddComponentParameter(367, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RegistrarInteraccion));
                    // Disabled while Registrando is true, so the same interaction is not posted
                    // twice.
                    builder3.AddComponentParameter(368, "Disabled", Registrando);
                    builder3.AddAttribute(369, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<Icono>(370);
                        builder4.AddComponentParameter(371, "Icon", "fas fa-plus mr-1");
                        builder4.CloseComponent();
                        builder4.AddContent(372, "Registrar");
                    }));
                    builder3.CloseComponent();
                    builder3.CloseElement();

                    // An order with a null or empty interaction list shows a placeholder and stops
                    // this fragment.
                    if (OrdenTrabajo.Interacciones == null || OrdenTrabajo.Interacciones.Count == 0)
                    {
                        builder3.OpenComponent<Texto>(373);
                        builder3.AddComponentParameter(374, "Typo", Typo.body2);
                        builder3.AddComponentParameter(375, "Class", "fs--1 text-500 mb-0");
                        builder3.AddAttribute(376, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.AddMarkupContent(377, "Aún no hay interacciones registradas.");
                        }));
                        builder3.CloseComponent();
                        return;
                    }

                    builder3.OpenElement(378, "div");
                    builder3.AddAttribute(379, "class", "border-left ml-2");
                    builder3.AddAttribute(380, "style", "border-left-width:2px !important;");
                    // Entries are listed newest first by Fecha. The loop reuses the same sequence
                    // numbers for every entry, which is how repeated content is built with the
                    // render tree.
                    foreach (var inter in OrdenTrabajo.Interacciones.OrderByDescending(i => i.Fecha))
                    {
                        builder3.OpenElement(381, "div");
                        builder3.AddAttribute(382, "class", "pl-3 pb-3 position-relative");

                        builder3.OpenElement(383, "div");
                        builder3.AddAttribute(384, "class", "fs--1");
                        builder3.OpenComponent<Icono>(385);
                        // IconoCanal picks the icon classes for the channel. Canal and Direccion
                        // below print their enum names.
                        builder3.AddComponentParameter(386, "Icon", IconoCanal(inter.Canal) + " text-primary mr-1");
                        builder3.CloseComponent();
                        builder3.AddMarkupContent(387, "\n");
                        builder3.OpenElement(388, "span");
                        builder3.AddAttribute(389, "class", "font-weight-semi-bold");
                        builder3.AddContent(390, inter.Canal);
                        builder3.CloseElement();
                        builder3.AddMarkupContent(391, "\n");
                        builder3.OpenElement(392, "span");
                        builder3.AddAttribute(393, "class", "badge badge-soft-secondary ml-1");
                        builder3.AddContent(394, inter.Direccion);
                        builder3.CloseElement();
                        builder3.AddMarkupContent(395, "\n");
                        builder3.OpenElement(396, "span");
                        builder3.AddAttribute(397, "class", "text-500 ml-2");
                        builder3.AddContent(398, inter.Fecha.ToString("dd-MMM-yyyy HH:mm"));
                        builder3.CloseElement();
                        // The author span is added only when an author id exists. An id that is
                        // not in the catalog still shows Sin asignar.
                        if (!string.IsNullOrWhiteSpace(inter.AutorUserId))
                        {
                            builder3.OpenElement(399, "span");
                            builder3.AddAttribute(400, "class", "text-500 ml-2");
                            builder3.AddMarkupContent(401, "· ");
                            builder3.AddContent(402, NombreUsuario(inter.AutorUserId));
                            builder3.CloseElement();
                        }
                        builder3.CloseElement();

                        // An image appears inline only once its data is in Adjuntos. While
                        // preloading is still running, or after it failed, the same entry is drawn
                        // as a download button. Once a download click caches the file, the next
                        // render shows the image.
                        if (inter.TieneAdjunto)
                        {
                            var adjunto = Adjunto(inter);
                            if (inter.EsImagen && adjunto != null)
                            {
                                builder3.OpenElement(403, "img");
                                // The cached DTO's DataUri is the image source. Clicking the image
                                // downloads the file through DescargarAdjunto, which finds it in
                                // the cache.
                                builder3.AddAttribute(404, "src", adjunto.DataUri);
                                builder3.AddAttribute(405, "alt", inter.ArchivoNombre);
                                builder3.AddAttribute(406, "class", "rounded mt-1 mb-1");
                                builder3.AddAttribute(407, "style", "cursor:pointer;max-height:220px;max-width:100%;");
                                builder3.AddAttribute(408, "title", "Descargar " + inter.ArchivoNombre);
                                // The lambda captures this iteration's inter, so each image or
                                // button downloads its own attachment.
                                builder3.AddAttribute(409, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DescargarAdjunto(inter)));
                                builder3.CloseElement();
                            }
                            else
                            {
                                builder3.OpenElement(410, "button");
                                builder3.AddAttribute(411, "type", "button");
                                builder3.AddAttribute(412, "class", "btn btn-sm btn-link pl-0 fs--1");
                                builder3.AddAttribute(413, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DescargarAdjunto(inter)));
                                builder3.OpenComponent<Icono>(414);
                                // Non-image or not-yet-loaded attachments show an icon and a
                                // readable type from WhatsAppAdjunto, plus the file name, or
                                // Archivo when the name is null.
                                builder3.AddComponentParameter(415, "Icon", "fas " + WhatsAppAdjunto.IconoDe(inter.ArchivoTipo) + " mr-1");
                                builder3.CloseComponent();
                                builder3.AddMarkupContent(416, "\n");
                                builder3.AddContent(417, inter.ArchivoNombre ?? "Archivo");
                                builder3.AddMarkupContent(418, "\n");
                                builder3.OpenElement(419, "span");
                                builder3.AddAttribute(420, "class", "text-500 ml-1");
                                builder3.AddContent(421, "(");
                                builder3.AddContent(422, WhatsAppAdjunto.TipoLegible(inter.ArchivoTipo));
                                builder3.AddContent(423, ")");
                                builder3.CloseElement();
                                builder3.CloseElement();
                            }
                        }

                        // Text is shown only when MostrarTexto allows it, which hides blank
                        // content and placeholder text on entries with a file.
                        if (MostrarTexto(inter))
                        {
                            builder3.OpenElement(424, "div");
                            builder3.AddAttribute(425, "class", "fs--1");
                            builder3.AddContent(426, inter.Contenido);
                            builder3.CloseElement();
                        }

                        builder3.CloseElement();
                    }
                    builder3.CloseElement();
                }));
                builder2.CloseComponent();
            }));
            builder.CloseComponent();

            // Cambio de estado
            if (CambiarEstadoVisible)
            {
                // Status editor card, rendered at the bottom of the page while
                // CambiarEstadoVisible is true.
                builder.OpenComponent<Card>(427);
                builder.AddComponentParameter(428, "Class", "card mb-3");
                builder.AddAttribute(429, "ChildContent", (RenderFragment)(builder2 =>
                {
                    builder2.OpenComponent<CardCabecera>(430);
                    builder2.AddComponentParameter(431, "Class", "card-header");
                    builder2.AddAttribute(432, "ChildContent", (RenderFragment)(builder3 =>
                    {
                        builder3.OpenComponent<Texto>(433);
                        builder3.AddComponentParameter(434, "Typo", Typo.h6);
                        builder3.AddComponentParameter(435, "Class", "mb-0");
                        builder3.AddAttribute(436, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.AddContent(437, "Cambiar Estado");
                        }));
                        builder3.CloseComponent();
                    }));
                    builder2.CloseComponent();
                    builder2.AddMarkupContent(438, "\n");
                    builder2.OpenComponent<CardContenido>(439);
                    builder2.AddComponentParameter(440, "Class", "card-body");
                    builder2.AddAttribute(441, "ChildContent", (RenderFragment)(builder3 =>
                    {
                        builder3.OpenElement(442, "div");
                        builder3.AddAttribute(443, "class", "form-row align-items-end");
                        builder3.OpenElement(444, "div");
                        builder3.AddAttribute(445, "class", "col-sm-4");
                        builder3.OpenComponent<InputSelect<EstadoOrdenTrabajo>>(446);
                        builder3.AddComponentParameter(447, "class", "form-control form-control-sm");
                        builder3.AddComponentParameter(448, "Value", OrdenTrabajo.Estado);
                        // The select writes straight into OrdenTrabajo.Estado, so the loaded order
                        // itself holds the pending status. GuardarEstado sends that value, and
                        // Cancelar only hides the card.
                        builder3.AddComponentParameter(449, "ValueChanged", EventCallback.Factory.Create<EstadoOrdenTrabajo>(this, (EstadoOrdenTrabajo valor) => OrdenTrabajo.Estado = valor));
                        // ValueExpression lets InputSelect identify the bound field; input
                        // components need it alongside Value and ValueChanged.
                        builder3.AddComponentParameter(450, "ValueExpression", (Expression<Func<EstadoOrdenTrabajo>>)(() => OrdenTrabajo.Estado));
                        builder3.AddAttribute(451, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.OpenElement(452, "option");
                            // Option values are enum member names, which InputSelect parses back
                            // into EstadoOrdenTrabajo.
                            builder4.AddAttribute(453, "value", EstadoOrdenTrabajo.Pendiente);
                            builder4.AddContent(454, "Pendiente");
                            builder4.CloseElement();
                            builder4.AddMarkupContent(455, "\n");
                            builder4.OpenElement(456, "option");
                            builder4.AddAttribute(457, "value", EstadoOrdenTrabajo.EnProceso);
                            builder4.AddContent(458, "En Proceso");
                            builder4.CloseElement();
                            builder4.AddMarkupContent(459, "\n");
                            builder4.OpenElement(460, "option");
                            builder4.AddAttribute(461, "value", EstadoOrdenTrabajo.Terminada);
                            builder4.AddContent(462, "Terminada");
                            builder4.CloseElement();
                            builder4.AddMarkupContent(463, "\n");
                            builder4.OpenElement(464, "option");
                            builder4.AddAttribute(465, "value", EstadoOrdenTrabajo.Cerrada);
                            builder4.AddContent(466, "Cerrada");
                            builder4.CloseElement();
                            builder4.AddMarkupContent(467, "\n");
                            builder4.OpenElement(468, "option");
                            builder4.AddAttribute(469, "value", EstadoOrdenTrabajo.Cancelada);
                            builder4.AddContent(470, "Cancelada");
                            builder4.CloseElement();
                        }));
                        builder3.CloseComponent();
                        builder3.CloseElement();
                        builder3.AddMarkupContent(471, "\n");
                        builder3.OpenElement(472, "div");
                        builder3.AddAttribute(473, "class", "col-sm-auto");
                        builder3.OpenComponent<Boton>(474);
                        builder3.AddComponentParameter(475, "Class", "btn btn-primary btn-sm");
                        builder3.AddComponentParameter(476, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarEstado));
                        builder3.AddAttribute(477, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.AddContent(478, "Guardar");
                        }));
                        builder3.CloseComponent();
                        builder3.AddMarkupContent(479, "\n");
                        builder3.OpenComponent<Boton>(480);
                        builder3.AddComponentParameter(481, "Class", "btn btn-falcon-default btn-sm ml-1");
                        // Cancelar only sets CambiarEstadoVisible to false.
                        builder3.AddComponentParameter(482, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarEstadoVisible = false));
                        builder3.AddAttribute(483, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.AddContent(484, "Cancelar");
                        }));
                        builder3.CloseComponent();
                        builder3.CloseElement();
                        builder3.CloseElement();
                    }));
                    builder2.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Blazor renders once the first await here yields. OrdenTrabajo is still null at that
        /// point, so that first render is empty. Users are loaded before the order so names resolve
        /// as soon as the order appears.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // El catálogo de usuarios se carga de forma aislada: si falla, el detalle sigue
            // funcionando y los usuarios se muestran como "Sin asignar".
            var responseUsuarios = await repositorio.Get<List<UsuarioDTO>>("api/Usuarios/Sinpaginacion");
            if (!responseUsuarios.Error)
            {
                // A successful response with a null body also becomes an empty list.
                ListaUsuarios = responseUsuarios.Response ?? new List<UsuarioDTO>();
            }

            await Cargar();
        }

        /// <summary>
        /// Fetches the order and refreshes everything derived from it. It runs at startup and again
        /// after a successful WhatsApp send or interaction registration. Each call reloads the
        /// accounts and any image attachments not yet cached.
        /// </summary>
        private async Task Cargar()
        {
            // The path uses the route id, and the response deserializes into the shared
            // OrdenTrabajo model.
            var responseHttp = await repositorio.Get<OrdenTrabajo>($"api/OrdenTrabajo/{OrdenTrabajoId}");
            if (responseHttp.Error)
            {
                // A missing order sends the user back to the list instead of showing an error.
                if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("/ordenes-trabajo");
                    return;
                }

                // Other failures show the server's response body and leave the current state
                // untouched.
                var mensaje = await responseHttp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje!);
                return;
            }

            OrdenTrabajo = responseHttp.Response;
            // The contact phone wins when it has text; otherwise the client's cell is used. For
            // example, a blank TelefonoContacto with Cliente.Celular set fills the field with the
            // cell. With no client, nothing is prefilled.
            TelefonoWhatsApp = !string.IsNullOrWhiteSpace(OrdenTrabajo!.TelefonoContacto)
                ? OrdenTrabajo.TelefonoContacto
                : OrdenTrabajo.Cliente?.Celular;

            // Accounts load before images. Image preloading comes last because it issues one
            // request per uncached image and re-renders after each.
            await CargarCuentasWhatsApp();
            await CargarImagenes();
        }

        // ---------------------------------------------------------------------
        // Adjuntos
        // ---------------------------------------------------------------------

        private InteraccionAdjuntoDTO? Adjunto(OrdenTrabajoInteraccion inter)
            => Adjuntos.TryGetValue(inter.OrdenTrabajoInteraccionId, out var a) ? a : null;

        /// <summary>
        /// Las interacciones con archivo pueden llevar un texto marcador en lugar de
        /// contenido; ese texto no se repite debajo del archivo.
        /// </summary>
        private bool MostrarTexto(OrdenTrabajoInteraccion inter)
        {
            // Blank content never shows.
            if (string.IsNullOrWhiteSpace(inter.Contenido)) return false;
            // On an entry with a file, content is hidden only when WhatsAppAdjunto.EsMarcador
            // recognizes it. Any other text on such an entry still shows.
            return !(inter.TieneAdjunto && WhatsAppAdjunto.EsMarcador(inter.Contenido));
        }

        /// <summary>Precarga las imágenes adjuntas para mostrarlas al instante.</summary>
        private async Task CargarImagenes()
        {
            // Picks image attachments that are not yet in the cache, so later reloads fetch only
            // new images. A null interaction list yields nothing to load.
            var imagenes = (OrdenTrabajo?.Interacciones ?? new List<OrdenTrabajoInteraccion>())
                .Where(x => x.TieneAdjunto && x.EsImagen && !Adjuntos.ContainsKey(x.OrdenTrabajoInteraccionId))
                .ToList();

            // Requests run one after another. After each success StateHasChanged redraws, so
            // images appear one by one rather than all at the end.
            foreach (var inter in imagenes)
            {
                // No se notifica por imagen: si hay varias y una falla, ensuciaría la pantalla.
                var adjunto = await PedirAdjunto(inter, notificarError: false);
                // A failed image is skipped without a redraw and stays a download button.
                if (adjunto != null)
                    StateHasChanged();
            }
        }

        /// <summary>
        /// El usuario hace clic y se descarga a su equipo el archivo adjunto.
        /// Las imágenes ya están precargadas.
        /// </summary>
        private async Task DescargarAdjunto(OrdenTrabajoInteraccion inter)
        {
            // Uses the cached attachment when present and otherwise fetches it. This time failure
            // is reported to the user, because the download was asked for explicitly.
            var adjunto = Adjunto(inter) ?? await PedirAdjunto(inter, notificarError: true);
            if (adjunto is null) return;

            // Calls the browser function mudWindow.downloadFile with the file name, type and
            // base64 content. JS interop throws if that function is not defined on the page.
            await JS.InvokeVoidAsync("mudWindow.downloadFile",
                adjunto.Nombre, adjunto.Tipo, adjunto.ContenidoBase64);
        }

        /// <summary>
        /// Single place that fetches one attachment by interaction id. Successful results are
        /// stored in Adjuntos, overwriting any earlier entry, so the image view and later downloads
        /// reuse them. Failures are not cached, so the next request tries again.
        /// </summary>
        private async Task<InteraccionAdjuntoDTO?> PedirAdjunto(OrdenTrabajoInteraccion inter, bool notificarError)
        {
            var responseHttp = await repositorio.Get<InteraccionAdjuntoDTO>(
                $"api/OrdenTrabajo/interaccion/{inter.OrdenTrabajoInteraccionId}/adjunto");

            // A success without a body is treated the same as an error.
            if (responseHttp.Error || responseHttp.Response is null)
            {
                if (notificarError)
                    await mostrarMensajes.MostrarMensajeError("No se pudo obtener el archivo adjunto.");
                return null;
            }

            Adjuntos[inter.OrdenTrabajoInteraccionId] = responseHttp.Response;
            return responseHttp.Response;
        }

        /// <summary>
        /// Carga las cuentas de WhatsApp de la empresa. Si hay varias, se muestra el
        /// selector; si solo hay una, se usa esa; si no hay, se muestra un aviso en lugar del envío.
        /// </summary>
        private async Task CargarCuentasWhatsApp()
        {
            // Accounts are requested per work order id, so the server decides which company's
            // accounts apply.
            var responseHttp = await repositorio.Get<List<WhatsAppCuentaDTO>>(
                $"api/OrdenTrabajo/whatsapp/cuentas/{OrdenTrabajoId}");

            // Any error is treated as no accounts, which shows the warning in place of the send
            // form.
            CuentasWhatsApp = !responseHttp.Error
                ? responseHttp.Response ?? new List<WhatsAppCuentaDTO>()
                : new List<WhatsAppCuentaDTO>();

            // Examples: one account with key A sets the key to A even if another was chosen
            // before. With two accounts, a stored key that is still among them is kept. If a
            // reload drops the chosen account, the key goes back to null and the user must choose
            // again.
            if (CuentasWhatsApp.Count == 1)
            {
                CuentaWhatsAppKey = CuentasWhatsApp[0].Key;
            }
            else if (!CuentasWhatsApp.Any(x => x.Key == CuentaWhatsAppKey))
            {
                CuentaWhatsAppKey = null;
            }
        }

        private async Task EnviarWhatsApp()
        {
            // Checks run in a fixed order (message, phone, accounts, selection) and stop at the
            // first failure, so only one error is shown per click.
            if (string.IsNullOrWhiteSpace(MensajeWhatsApp))
            {
                await mostrarMensajes.MostrarMensajeError("Escribe el mensaje a enviar");
                return;
            }

            if (string.IsNullOrWhiteSpace(TelefonoWhatsApp))
            {
                await mostrarMensajes.MostrarMensajeError("Captura el teléfono del cliente");
                return;
            }

            // Guards the zero-account case even though the form is hidden then.
            if (CuentasWhatsApp.Count == 0)
            {
                await mostrarMensajes.MostrarMensajeError("No hay una cuenta de WhatsApp configurada para esta empresa");
                return;
            }

            // Con más de una cuenta hay que saber desde cuál se manda; con una sola se
            // usa esa aunque el campo quede vacío.
            if (CuentasWhatsApp.Count > 1 && string.IsNullOrWhiteSpace(CuentaWhatsAppKey))
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona la cuenta de WhatsApp desde la que se enviará el mensaje");
                return;
            }

            // The handler runs as an event callback, so the component re-renders when the handler
            // first yields at the post. That render shows the button disabled with Enviando....
            EnviandoWhatsApp = true;
            // With one account the key was set by CargarCuentasWhatsApp, and with several the
            // check above requires one. A key is therefore always sent when the form is shown.
            var dto = new EnviarWhatsAppOrdenTrabajoDTO
            {
                OrdenTrabajoId = OrdenTrabajoId,
                CuentaKey = CuentaWhatsAppKey,
                Telefono = TelefonoWhatsApp,
                Mensaje = MensajeWhatsApp
            };

            // Posts without reading a response value; only Error decides the branch.
            var responseHttp = await repositorio.Post("api/OrdenTrabajo/whatsapp", dto);
            if (responseHttp.Error)
            {
                // The server's error body is shown as is, and the typed message stays in place.
                var mensaje = await responseHttp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje!);
            }
            else
            {
                // On success the message box is cleared and Cargar reloads the order. The reload
                // also resets TelefonoWhatsApp to the order's contact phone.
                await mostrarMensajes.MostrarMensajeExitoso("WhatsApp enviado");
                MensajeWhatsApp = "";
                await Cargar();
            }
            // The flag is reset on both branches, and the button re-enables on the render that
            // follows the handler.
            EnviandoWhatsApp = false;
        }

        /// <summary>
        /// Turns a user id into a display name. Blank or unknown ids give Sin asignar, and a known
        /// user gives Nombre, or Email when Nombre is blank. Each call does a linear search over
        /// ListaUsuarios.
        /// </summary>
        private string NombreUsuario(string? userId)
        {
            if (string.IsNullOrWhiteSpace(userId)) return "Sin asignar";

            var usuario = ListaUsuarios.FirstOrDefault(x => x.UserId == userId);
            if (usuario is null) return "Sin asignar";

            return !string.IsNullOrWhiteSpace(usuario.Nombre) ? usuario.Nombre : usuario.Email;
        }

        /// <summary>
        /// Maps each channel to icon classes. Otro and any unlisted value fall through to the
        /// default.
        /// </summary>
        private string IconoCanal(CanalInteraccion canal) => canal switch
        {
            CanalInteraccion.Llamada => "fas fa-phone-alt",
            CanalInteraccion.WhatsApp => "fab fa-whatsapp",
            CanalInteraccion.Correo => "fas fa-envelope",
            CanalInteraccion.Presencial => "fas fa-handshake",
            CanalInteraccion.Nota => "fas fa-sticky-note",
            _ => "fas fa-comment-dots"
        };

        /// <summary>
        /// Validates the detail text, posts the new interaction, and reloads the page data so the
        /// new entry appears in the log.
        /// </summary>
        private async Task RegistrarInteraccion()
        {
            if (string.IsNullOrWhiteSpace(NuevoContenido))
            {
                await mostrarMensajes.MostrarMensajeError("Captura el detalle de la interacción");
                return;
            }

            // Set before the post so the Registrar button is disabled on the re-render that
            // happens at the first await.
            Registrando = true;
            var dto = new NuevaInteraccionDTO
            {
                OrdenTrabajoId = OrdenTrabajoId,
                Canal = NuevoCanal,
                Direccion = NuevaDireccion,
                Contenido = NuevoContenido
            };

            // The post is typed to return a Guid, but the branch below uses only Error.
            var responseHttp = await repositorio.Post<NuevaInteraccionDTO, Guid>("api/OrdenTrabajo/interaccion", dto);
            if (responseHttp.Error)
            {
                var mensaje = await responseHttp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje!);
            }
            else
            {
                // Only the detail text is cleared; Cargar then refreshes the log with the new
                // entry.
                NuevoContenido = "";
                await Cargar();
            }
            // Reset on both branches, so the button re-enables after success or failure.
            Registrando = false;
        }

        /// <summary>
        /// Navigates to the edit form for the same order id.
        /// </summary>
        private void Editar()
        {
            navigationManager.NavigateTo($"/formulario-orden-trabajo/{OrdenTrabajoId}");
        }

        /// <summary>
        /// A toggle, so choosing the menu item twice opens and then closes the editor.
        /// </summary>
        private void CambiarEstado()
        {
            CambiarEstadoVisible = !CambiarEstadoVisible;
        }

        /// <summary>
        /// Sends the status currently held in OrdenTrabajo.Estado. It does not reload the order; on
        /// success it hides the editor and calls StateHasChanged.
        /// </summary>
        private async Task GuardarEstado()
        {
            // The null-forgiving operator holds because the editor is reachable only after the
            // order rendered; BuildRenderTree draws nothing while OrdenTrabajo is null.
            var dto = new CambiarEstadoOrdenTrabajoDTO
            {
                OrdenTrabajoId = OrdenTrabajo!.OrdenTrabajoId,
                Estado = OrdenTrabajo.Estado
            };

            var responseHttp = await repositorio.Put("api/OrdenTrabajo/estado", dto);
            if (!responseHttp.Error)
            {
                await mostrarMensajes.MostrarMensajeExitoso("Estado actualizado");
                CambiarEstadoVisible = false;
                StateHasChanged();
            }
            else
            {
                // On failure the editor stays open with the selected value, so the user can try
                // again.
                var mensaje = await responseHttp.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensaje!);
            }
        }
    }
}
