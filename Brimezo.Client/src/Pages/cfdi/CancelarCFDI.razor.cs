/*
 * Lets an admin enter a CFDI UUID, a cancellation reason and, for reason 1, a substitute UUID,
 * then sends them with a PUT to the server. The fields can be pre-filled from the route. The page
 * renders three cards: the form, a result card that appears only once a result exists, and a debug
 * card showing the JSON sent to and received from the PAC. On submit, SolicitarCancelacion
 * validates the input in a fixed order and stores the response in resultado. Every card, badge and
 * text helper reads resultado.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using System.Text.Json;

namespace Brimezo.Client.Pages.cfdi
{
    /// <summary>
    /// Captura y ejecuta la cancelacion ante el SAT desde el repositorio CFDI.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/cancelar-cfdi")]
    [Route("/cancelar-cfdi/{Uuid:guid}")]
    [Route("/cancelar-cfdi/{Uuid:guid}/sustitucion/{Sustitucion:guid}")]
    public class CancelarCFDI : ComponentBase
    {
        /// <summary>
        /// Both debug pre blocks share this style. The fixed minimum and maximum heights with auto
        /// overflow keep long JSON from stretching the card, and pre-wrap keeps line breaks while
        /// wrapping long lines.
        /// </summary>
        private const string EstiloJson = "min-height:18rem; max-height:32rem; overflow:auto; white-space:pre-wrap; font-size:.75rem;";

        /// <summary>
        /// The UUID is kept as raw text and parsed only on submit, so text that is still invalid
        /// stays in the box instead of being rejected while the user types.
        /// </summary>
        private string uuidTexto = string.Empty;
        /// <summary>
        /// 0 is the "-- Seleccione --" option and fails validation. Valid values are 1 to 4, and 1
        /// also shows the substitute UUID field.
        /// </summary>
        private int motivo;
        private string folioSustitucionTexto = string.Empty;
        /// <summary>
        /// Cleared after a successful request, so every new submission needs a fresh confirmation.
        /// A failed request keeps it checked for a retry.
        /// </summary>
        private bool confirmada;
        /// <summary>
        /// True while the PUT is in flight. It disables every input and the submit button and swaps
        /// the button icon for a spinner.
        /// </summary>
        private bool cancelando;
        /// <summary>
        /// Null hides the result card. It is set from the success response or from an error body
        /// that parses as the result type.
        /// </summary>
        private CancelarCFDIResultadoDTO resultado;

        /// <summary>
        /// Cancelada takes precedence over SolicitudAceptada. For example, Cancelada false with
        /// SolicitudAceptada true gives the warning border, and both false or null give the danger
        /// border. The badge class and status text below use the same order, so colour and wording
        /// always agree.
        /// </summary>
        private string ClaseBordeResultado => resultado?.Cancelada == true
            ? "border-success"
            : resultado?.SolicitudAceptada == true
                ? "border-warning"
                : "border-danger";
        private string ClaseCardResultado => $"card mb-3 border-left-4 {ClaseBordeResultado}";
        private string ClaseBadgeResultado => resultado?.Cancelada == true
            ? "badge-soft-success"
            : resultado?.SolicitudAceptada == true
                ? "badge-soft-warning"
                : "badge-soft-danger";
        private string TextoEstadoResultado => resultado?.Cancelada == true
            ? "Cancelado"
            : resultado?.SolicitudAceptada == true
                ? "Solicitud pendiente"
                : "No aceptada";

        /// <summary>
        /// Because resultado is reset to null at the start of each submission, the placeholder text
        /// comes back until a new response arrives.
        /// </summary>
        private string JsonEnviadoVisible => !string.IsNullOrWhiteSpace(resultado?.JsonEnviadoMultifacturas)
            ? resultado.JsonEnviadoMultifacturas
            : "El JSON aparecerá aquí después de enviar la solicitud.";

        private string JsonRecibidoVisible => !string.IsNullOrWhiteSpace(resultado?.JsonRecibidoMultifacturas)
            ? resultado.JsonRecibidoMultifacturas
            : "Aún no se ha recibido una respuesta de MultiFacturas.";

        /// <summary>
        /// Filled from the routes, whose guid constraint only admits well-formed GUIDs.
        /// OnParametersSet copies them into the form fields.
        /// </summary>
        [Parameter] public Guid? Uuid { get; set; }
        [Parameter] public Guid? Sustitucion { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// The result card's block uses its own sequence range, 99 to 143. Frames before and after
        /// it therefore keep the same numbers whether it is rendered or not, which lets the diff
        /// match them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row justify-content-center");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-xl-8 col-lg-10");

            builder.OpenComponent<Card>(4);
            builder.AddComponentParameter(5, "Class", "card mb-3");
            // Each card's body is split into private methods that continue the sequence numbering,
            // so each number stays unique and constant within a builder.
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(7);
                card.AddComponentParameter(8, "Class", "card-header d-flex flex-wrap justify-content-between align-items-center");
                card.AddAttribute(9, "ChildContent", (RenderFragment)CabeceraFormulario);
                card.CloseComponent();
                card.AddMarkupContent(20, "\n\n            ");
                card.OpenComponent<CardContenido>(21);
                card.AddComponentParameter(22, "Class", "card-body");
                card.AddAttribute(23, "ChildContent", (RenderFragment)ContenidoFormulario);
                card.CloseComponent();
            }));
            builder.CloseComponent();

            if (resultado != null)
            {
                builder.OpenComponent<Card>(99);
                builder.AddComponentParameter(100, "Class", ClaseCardResultado);
                builder.AddAttribute(101, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<CardCabecera>(102);
                    card.AddComponentParameter(103, "Class", "card-header d-flex justify-content-between align-items-center");
                    card.AddAttribute(104, "ChildContent", (RenderFragment)CabeceraResultado);
                    card.CloseComponent();
                    card.AddMarkupContent(114, "\n                ");
                    card.OpenComponent<CardContenido>(115);
                    card.AddComponentParameter(116, "Class", "card-body");
                    card.AddAttribute(117, "ChildContent", (RenderFragment)ContenidoResultado);
                    card.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.OpenComponent<Card>(144);
            builder.AddComponentParameter(145, "Class", "card mb-3");
            builder.AddAttribute(146, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(147);
                card.AddComponentParameter(148, "Class", "card-header d-flex flex-wrap justify-content-between align-items-center");
                card.AddAttribute(149, "ChildContent", (RenderFragment)CabeceraDepuracion);
                card.CloseComponent();
                card.AddMarkupContent(160, "\n            ");
                card.OpenComponent<CardContenido>(161);
                card.AddComponentParameter(162, "Class", "card-body");
                card.AddAttribute(163, "ChildContent", (RenderFragment)ContenidoDepuracion);
                card.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void CabeceraFormulario(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "div");
            builder.OpenComponent<Texto>(11);
            builder.AddComponentParameter(12, "Typo", Typo.h5);
            builder.AddComponentParameter(13, "Class", "mb-1");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(15, "Cancelación de CFDI")));
            builder.CloseComponent();
            builder.AddMarkupContent(16, "\n                    ");
            builder.AddMarkupContent(17, "<div class=\"text-muted fs--1\">Envía la cancelación a MultiFacturas y consulta al SAT únicamente para confirmar el estado.</div>");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n                ");
            // The relative href "cfdi" leads back to the CFDI repository list.
            builder.AddMarkupContent(19, "<a class=\"btn btn-falcon-default btn-sm mt-2 mt-sm-0\" href=\"cfdi\"><span class=\"fas fa-arrow-left mr-1\"></span>Repositorio CFDI\n                </a>");
        }

        /// <summary>
        /// Each input uses the expanded form of two-way binding: a formatted value, a binder on
        /// onchange and SetUpdatesAttributeName. Fields therefore update on the change event, not
        /// on every keystroke, and every control is disabled while cancelando is true.
        /// </summary>
        private void ContenidoFormulario(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(24, "<div class=\"alert alert-warning\" role=\"alert\"><div class=\"d-flex\"><span class=\"fas fa-exclamation-triangle mt-1 mr-3\"></span>\n                        <div><strong>La cancelación no siempre es inmediata.</strong>\n                            Si requiere aceptación del receptor, el CFDI permanecerá vigente mientras la solicitud esté pendiente.\n                        </div></div></div>\n\n                ");

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "form-group");
            builder.AddMarkupContent(27, "<label class=\"form-label\" for=\"uuidCancelar\">UUID a cancelar</label>\n                    ");
            builder.OpenElement(28, "input");
            builder.AddAttribute(29, "id", "uuidCancelar");
            builder.AddAttribute(30, "class", "form-control text-monospace");
            builder.AddAttribute(31, "placeholder", "00000000-0000-0000-0000-000000000000");
            builder.AddAttribute(32, "disabled", cancelando);
            builder.AddAttribute(33, "value", BindConverter.FormatValue(uuidTexto));
            builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => uuidTexto = valor, uuidTexto));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n                    ");
            builder.AddMarkupContent(36, "<small class=\"form-text text-muted\">Use el folio fiscal (UUID) del timbre, no el folio interno de la orden.</small>");
            builder.CloseElement();
            builder.AddMarkupContent(37, "\n\n                ");

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "form-group mt-3");
            builder.AddMarkupContent(40, "<label class=\"form-label\" for=\"motivoCancelacion\">Motivo de cancelación</label>\n                    ");
            builder.OpenElement(41, "select");
            builder.AddAttribute(42, "id", "motivoCancelacion");
            builder.AddAttribute(43, "class", "form-control");
            builder.AddAttribute(44, "disabled", cancelando);
            builder.AddAttribute(45, "value", BindConverter.FormatValue(motivo));
            // The binder parses the selected option's value string into an int. Selecting "01…"
            // sets motivo to 1, which makes the substitute field below appear on the next render.
            builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => motivo = valor, motivo));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(47, "option");
            builder.AddAttribute(48, "value", "0");
            builder.AddContent(49, "-- Seleccione --");
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n                        ");
            builder.OpenElement(51, "option");
            builder.AddAttribute(52, "value", "1");
            builder.AddMarkupContent(53, "01 - Comprobante emitido con errores con relación");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n                        ");
            builder.OpenElement(55, "option");
            builder.AddAttribute(56, "value", "2");
            builder.AddMarkupContent(57, "02 - Comprobante emitido con errores sin relación");
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n                        ");
            builder.OpenElement(59, "option");
            builder.AddAttribute(60, "value", "3");
            builder.AddMarkupContent(61, "03 - No se llevó a cabo la operación");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n                        ");
            builder.OpenElement(63, "option");
            builder.AddAttribute(64, "value", "4");
            builder.AddMarkupContent(65, "04 - Operación nominativa relacionada en la factura global");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // When another reason is chosen the field is hidden, but folioSustitucionTexto keeps
            // its text. SolicitarCancelacion reads it only when motivo is 1.
            if (motivo == 1)
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "form-group mt-3");
                builder.AddMarkupContent(68, "<label class=\"form-label\" for=\"uuidSustitucion\">UUID del CFDI de sustitución</label>\n                        ");
                builder.OpenElement(69, "input");
                builder.AddAttribute(70, "id", "uuidSustitucion");
                builder.AddAttribute(71, "class", "form-control text-monospace");
                builder.AddAttribute(72, "placeholder", "00000000-0000-0000-0000-000000000000");
                builder.AddAttribute(73, "disabled", cancelando);
                builder.AddAttribute(74, "value", BindConverter.FormatValue(folioSustitucionTexto));
                builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => folioSustitucionTexto = valor, folioSustitucionTexto));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n                        ");
                builder.AddMarkupContent(77, "<small class=\"form-text text-muted\">\n                            El CFDI correcto debe emitirse primero y relacionar al anterior con el tipo de relación 04.\n                        </small>");
                builder.CloseElement();
            }

            builder.AddMarkupContent(78, "<div class=\"text-muted fs--1 mt-4\">\n                    El servidor usará automáticamente el ambiente en el que fue emitido el CFDI.\n                </div>\n\n                ");

            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "custom-control custom-checkbox mt-4");
            builder.OpenElement(81, "input");
            builder.AddAttribute(82, "type", "checkbox");
            builder.AddAttribute(83, "class", "custom-control-input");
            builder.AddAttribute(84, "id", "confirmarCancelacion");
            builder.AddAttribute(85, "disabled", cancelando);
            builder.AddAttribute(86, "checked", BindConverter.FormatValue(confirmada));
            // A checkbox binds through "checked", not "value", so SetUpdatesAttributeName targets
            // that attribute.
            builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, (bool valor) => confirmada = valor, confirmada));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(88, "\n                    ");
            builder.AddMarkupContent(89, "<label class=\"custom-control-label\" for=\"confirmarCancelacion\">\n                        Confirmo que revisé el UUID, el motivo y, cuando aplica, el CFDI de sustitución.\n                    </label>");
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n\n                ");

            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "class", "btn btn-danger mt-4");
            builder.AddAttribute(93, "type", "button");
            // An EventCallback created with this component as receiver re-renders the component
            // when the handler's task yields and again when it completes. That is how the spinner
            // and the result card appear.
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SolicitarCancelacion));
            builder.AddAttribute(95, "disabled", cancelando);
            if (cancelando)
                builder.AddMarkupContent(96, "<span class=\"fas fa-spinner fa-spin mr-1\"></span>");
            else
                builder.AddMarkupContent(97, "<span class=\"fas fa-ban mr-1\"></span>");
            builder.AddMarkupContent(98, "                    Enviar solicitud de cancelación\n                ");
            builder.CloseElement();
        }

        /// <summary>
        /// The badge colour and text come from the same Cancelada/SolicitudAceptada precedence as
        /// the card border.
        /// </summary>
        private void CabeceraResultado(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Texto>(105);
            builder.AddComponentParameter(106, "Typo", Typo.h6);
            builder.AddComponentParameter(107, "Class", "mb-0");
            builder.AddAttribute(108, "ChildContent", (RenderFragment)(texto => texto.AddContent(109, "Resultado de la solicitud")));
            builder.CloseComponent();
            builder.AddMarkupContent(110, "\n                    ");
            builder.OpenElement(111, "span");
            builder.AddAttribute(112, "class", "badge " + ClaseBadgeResultado);
            builder.AddContent(113, TextoEstadoResultado);
            builder.CloseElement();
        }

        /// <summary>
        /// Dereferences resultado without null checks and relies on being rendered only inside
        /// BuildRenderTree's resultado != null branch. Empty fields show a dash through
        /// ValorOGuion.
        /// </summary>
        private void ContenidoResultado(RenderTreeBuilder builder)
        {
            builder.OpenElement(118, "dl");
            builder.AddAttribute(119, "class", "row mb-0");
            builder.AddMarkupContent(120, "<dt class=\"col-sm-4\">UUID</dt>\n                        ");
            builder.OpenElement(121, "dd");
            builder.AddAttribute(122, "class", "col-sm-8 text-monospace");
            builder.AddContent(123, resultado.ComprobanteId);
            builder.CloseElement();
            builder.AddMarkupContent(124, "\n                        ");
            builder.AddMarkupContent(125, "<dt class=\"col-sm-4\">Código de cancelación</dt>\n                        ");
            builder.OpenElement(126, "dd");
            builder.AddAttribute(127, "class", "col-sm-8");
            builder.AddContent(128, ValorOGuion(resultado.CodigoSat));
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n                        ");
            builder.AddMarkupContent(130, "<dt class=\"col-sm-4\">Estado SAT</dt>\n                        ");
            builder.OpenElement(131, "dd");
            builder.AddAttribute(132, "class", "col-sm-8");
            builder.AddContent(133, ValorOGuion(resultado.EstadoSat));
            builder.CloseElement();
            builder.AddMarkupContent(134, "\n                        ");
            builder.AddMarkupContent(135, "<dt class=\"col-sm-4\">Estado de cancelación</dt>\n                        ");
            builder.OpenElement(136, "dd");
            builder.AddAttribute(137, "class", "col-sm-8");
            builder.AddContent(138, ValorOGuion(resultado.EstadoCancelacion));
            builder.CloseElement();
            builder.AddMarkupContent(139, "\n                        ");
            builder.AddMarkupContent(140, "<dt class=\"col-sm-4\">Mensaje</dt>\n                        ");
            builder.OpenElement(141, "dd");
            builder.AddAttribute(142, "class", "col-sm-8");
            builder.AddContent(143, ValorOGuion(resultado.Mensaje));
            builder.CloseElement();
            builder.CloseElement();
        }

        private void CabeceraDepuracion(RenderTreeBuilder builder)
        {
            builder.OpenElement(150, "div");
            builder.OpenComponent<Texto>(151);
            builder.AddComponentParameter(152, "Typo", Typo.h6);
            builder.AddComponentParameter(153, "Class", "mb-1");
            builder.AddAttribute(154, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(155, "Depuración MultiFacturas")));
            builder.CloseComponent();
            builder.AddMarkupContent(156, "\n                    ");
            builder.AddMarkupContent(157, "<div class=\"text-muted fs--1\">Muestra la solicitud construida por el servidor y la respuesta del PAC.</div>");
            builder.CloseElement();
            builder.AddMarkupContent(158, "\n                ");
            // The badge is static text and does not reflect anything in the response.
            builder.AddMarkupContent(159, "<span class=\"badge badge-soft-danger mt-2 mt-sm-0\"><span class=\"fas fa-exclamation-triangle mr-1\"></span>Datos sensibles enmascarados\n                </span>");
        }

        /// <summary>
        /// Shows the sent and received JSON side by side. Each pane shows placeholder text until
        /// resultado carries that JSON.
        /// </summary>
        private void ContenidoDepuracion(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(164, "<div class=\"alert alert-danger py-2 fs--1\">\n                    Depuración temporal. El JSON enviado enmascara la contraseña del PAC, la contraseña CSD\n                    y la llave privada. No comparta capturas de esta sección.\n                </div>\n                ");
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "row");

            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "col-lg-6 mb-3 mb-lg-0");
            builder.AddMarkupContent(169, "<label class=\"form-label font-weight-bold\">JSON enviado</label>\n                        ");
            builder.OpenElement(170, "pre");
            builder.AddAttribute(171, "class", "bg-light border rounded p-3 mb-0 text-dark");
            builder.AddAttribute(172, "style", EstiloJson);
            builder.AddContent(173, JsonEnviadoVisible);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(174, "\n                    ");

            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "col-lg-6");
            builder.AddMarkupContent(177, "<label class=\"form-label font-weight-bold\">JSON recibido</label>\n                        ");
            builder.OpenElement(178, "pre");
            builder.AddAttribute(179, "class", "bg-light border rounded p-3 mb-0 text-dark");
            builder.AddAttribute(180, "style", EstiloJson);
            builder.AddContent(181, JsonRecibidoVisible);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Runs on every parameter set. A present, non-empty route GUID overwrites the matching
        /// field in uppercase form, while an absent one leaves whatever the field already holds.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (Uuid.HasValue && Uuid.Value != Guid.Empty)
                uuidTexto = Uuid.Value.ToString().ToUpperInvariant();

            // A substitute UUID in the route implies reason 01, so motivo is forced to 1 to show
            // and use the substitute field.
            if (Sustitucion.HasValue && Sustitucion.Value != Guid.Empty)
            {
                motivo = 1;
                folioSustitucionTexto = Sustitucion.Value.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Checks run in this order: the UUID, the reason, the substitute for reason 1, then the
        /// confirmation. The first failing check shows one error and returns without a request.
        /// resultado is cleared first so a stale result card disappears as soon as a new attempt
        /// starts.
        /// </summary>
        private async Task SolicitarCancelacion()
        {
            resultado = null;

            // Trim removes surrounding spaces from pasted text before parsing. Guid.Empty is
            // rejected even though it parses, so the all-zero placeholder cannot be submitted.
            if (!Guid.TryParse(uuidTexto?.Trim(), out var comprobanteId) || comprobanteId == Guid.Empty)
            {
                await mostrarMensajes.MostrarMensajeError("El UUID del CFDI a cancelar no es válido.");
                return;
            }

            // Rejects the 0 placeholder and any value outside the four listed options.
            if (motivo is < 1 or > 4)
            {
                await mostrarMensajes.MostrarMensajeError("Seleccione un motivo de cancelación.");
                return;
            }

            Guid? folioSustitucion = null;
            // Only reason 1 needs a substitute. It must parse, must not be empty and must differ
            // from the UUID being cancelled; otherwise the request would relate a CFDI to itself.
            if (motivo == 1)
            {
                if (!Guid.TryParse(folioSustitucionTexto?.Trim(), out var sustitutoId) || sustitutoId == Guid.Empty)
                {
                    await mostrarMensajes.MostrarMensajeError("El UUID del CFDI de sustitución no es válido.");
                    return;
                }

                if (sustitutoId == comprobanteId)
                {
                    await mostrarMensajes.MostrarMensajeError("El UUID de sustitución debe ser diferente al CFDI que se cancela.");
                    return;
                }

                folioSustitucion = sustitutoId;
            }

            // The confirmation is checked last, so data errors are reported even while the box is
            // unchecked.
            if (!confirmada)
            {
                await mostrarMensajes.MostrarMensajeError("Confirme que revisó los datos antes de enviar la solicitud.");
                return;
            }

            // FolioSustitucion stays null for reasons 2 to 4.
            var solicitud = new CancelarCFDIDTO
            {
                ComprobanteId = comprobanteId,
                Motivo = motivo,
                FolioSustitucion = folioSustitucion
            };

            // The finally resets cancelando on success, on the early return in the error branch
            // and on an exception, so the form never stays disabled.
            try
            {
                // Set before the first await, so the render triggered when the handler yields
                // already shows the disabled form and the spinner.
                cancelando = true;
                var response = await repositorio.Put<CancelarCFDIDTO, CancelarCFDIResultadoDTO>("api/Factura/CancelarCFDI", solicitud);

                if (response.Error)
                {
                    // An error response may still carry a result object. Property names are
                    // matched case-insensitively, so their casing does not have to match.
                    var body = await response.GetBody();
                    try
                    {
                        resultado = JsonSerializer.Deserialize<CancelarCFDIResultadoDTO>(body, new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                    }
                    catch (JsonException)
                    {
                        // A body that is not valid JSON leaves resultado null. The raw body is
                        // then shown as the error message and no result card appears.
                        resultado = null;
                    }

                    await mostrarMensajes.MostrarMensajeError(resultado?.Mensaje ?? body);
                    return;
                }

                // On success the result card is filled and the confirmation is cleared. If the
                // response has no message, a generic success text is shown instead.
                resultado = response.Response;
                confirmada = false;
                await mostrarMensajes.MostrarMensajeExitoso(resultado?.Mensaje ?? "Solicitud de cancelación procesada.");
            }
            finally
            {
                cancelando = false;
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only values all render as a dash, so every row of the result
        /// list shows something.
        /// </summary>
        private static string ValorOGuion(string valor)
            => string.IsNullOrWhiteSpace(valor) ? "—" : valor;
    }
}
