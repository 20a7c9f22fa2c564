/*
 * Renders a dashboard card that lets the user pick an image, posts it to the intake endpoint and
 * lists the latest intake requests with their state. OnInitializedAsync loads the dashboard once,
 * then a timer calls Refresh every four seconds through InvokeAsync so the list follows background
 * processing. UploadImage also calls Refresh after a successful post, and it records the new
 * request's id so that card is tinted. Refresh and UploadImage each use a flag to stop overlapping
 * runs, and Dispose sets _disposed before stopping the timer so late ticks neither fetch nor
 * re-render. The render tree is built by hand, mixing fixed markup strings with per-request
 * elements chosen by status.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.DocumentIntake;

namespace Brimezo.Client.Shared.templatesistema;

public class SmartDocumentIntake : ComponentBase, IDisposable
{
    /// <summary>
    /// Static intro column emitted as raw markup with no per-render data; its badges are a fixed
    /// legend and are not produced by TypeText or TypeClass.
    /// </summary>
    private const string IntroMarkup =
        "<div class=\"col-lg\"><div class=\"d-flex align-items-start\"><span class=\"smart-intake-icon mr-3\"><i class=\"fas fa-brain\"></i></span>\n" +
        "                    <div><h5 class=\"mb-1\">Bandeja inteligente de documentos</h5>\n" +
        "                        <p class=\"text-500 fs--1 mb-2\">\n" +
        "                            Sube una imagen. Qwen la almacena, clasifica y recomienda el flujo correcto.\n" +
        "                        </p>\n" +
        "                        <div class=\"fs--2\"><span class=\"badge badge-soft-primary mr-1 mb-1\">Factura / CFDI</span>\n" +
        "                            <span class=\"badge badge-soft-warning mr-1 mb-1\">Gasolina por facturar</span>\n" +
        "                            <span class=\"badge badge-soft-success mr-1 mb-1\">CFDI de gasolina</span>\n" +
        "                            <span class=\"badge badge-soft-info mr-1 mb-1\">Gasto</span>\n" +
        "                            <span class=\"badge badge-soft-secondary mr-1 mb-1\">Pago</span>\n" +
        "                            <span class=\"badge badge-soft-primary mr-1 mb-1\">Envío / entrega</span></div></div></div></div>\n" +
        "            ";

    /// <summary>
    /// Indeterminate bar shown under the row while Uploading is true; its width is fixed at 100%
    /// because no byte progress is tracked.
    /// </summary>
    private const string UploadingMarkup =
        "<div class=\"mt-3\"><div class=\"progress\" style=\"height:6px;\"><div class=\"progress-bar progress-bar-striped progress-bar-animated\" style=\"width:100%\"></div></div>\n" +
        "                <div class=\"fs--2 text-500 mt-1\">\n" +
        "                    Guardando la imagen. La clasificación continuará aunque salgas de esta página.\n" +
        "                </div></div>";

    /// <summary>
    /// Styles for the smart-intake-card and smart-intake-icon classes used in the card; they are
    /// appended after the card on every render.
    /// </summary>
    private const string StyleMarkup =
        "<style>\n" +
        "    .smart-intake-card {\n" +
        "        border: 1px solid rgba(44, 123, 229, .22);\n" +
        "        background: linear-gradient(135deg, rgba(44, 123, 229, .06), rgba(0, 210, 122, .035));\n" +
        "    }\n" +
        "\n" +
        "    .smart-intake-icon {\n" +
        "        width: 52px;\n" +
        "        height: 52px;\n" +
        "        flex: 0 0 52px;\n" +
        "        border-radius: 14px;\n" +
        "        display: inline-flex;\n" +
        "        align-items: center;\n" +
        "        justify-content: center;\n" +
        "        color: #2c7be5;\n" +
        "        background: rgba(44, 123, 229, .12);\n" +
        "        font-size: 1.35rem;\n" +
        "    }\n" +
        "</style>";

    [Inject] private ILogger<SmartDocumentIntake> Logger { get; set; } = null!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;
    /// <summary>
    /// When false the recent-activity section is never drawn, though Refresh still polls the
    /// server.
    /// </summary>
    [Parameter] public bool ShowRecent { get; set; } = true;

    /// <summary>
    /// Last dashboard returned without error; null until the first successful fetch, and left
    /// unchanged when a later fetch fails, so stale data stays visible.
    /// </summary>
    private DocumentIntakeDashboardDTO? Dashboard { get; set; }
    private bool Uploading { get; set; }
    /// <summary>
    /// Set while a Refresh is awaiting the server, so a timer tick and an upload-triggered refresh
    /// can't run at once; the later caller just returns.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set by Dispose; Refresh checks it before fetching and again before calling StateHasChanged.
    /// </summary>
    private bool _disposed;
    private Timer? _timer;
    /// <summary>
    /// RequestId of the last successful upload through this instance; it is never cleared, so that
    /// card stays tinted until another upload replaces it or it leaves the list.
    /// </summary>
    private Guid? _justCreated;

    /// <summary>
    /// Requests still in Queued or Processing, recomputed from Dashboard on every access; empty
    /// when Dashboard or its list is null.
    /// </summary>
    private IEnumerable<DocumentIntakeItemDTO> ActiveRequests =>
        Dashboard?.Requests?.Where(IsActive) ?? Enumerable.Empty<DocumentIntakeItemDTO>();

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position so the renderer can diff
    /// frames; the loop body reuses the same numbers for every request.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3 smart-intake-card");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-body");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row align-items-center");
        builder.AddMarkupContent(6, IntroMarkup);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "col-lg-auto mt-3 mt-lg-0 text-lg-right");
        // The label wraps the hidden InputFile, so clicking the button opens the file picker; the
        // disabled class only changes its look, while the input's own disabled parameter blocks a
        // second pick.
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "btn btn-primary mb-0 " + (Uploading ? "disabled" : ""));
        if (Uploading)
        {
            builder.AddMarkupContent(11, "<span class=\"spinner-border spinner-border-sm mr-2\"></span>\n                        ");
            builder.AddMarkupContent(12, "<span>Guardando…</span>");
        }
        else
        {
            builder.AddMarkupContent(13, "<i class=\"fas fa-camera mr-2\"></i>\n                        ");
            builder.AddMarkupContent(14, "<span>Subir imagen</span>");
        }

        builder.OpenComponent<InputFile>(15);
        builder.AddComponentParameter(16, "OnChange",
            EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadImage));
        // The accept list only filters the browser's picker; nothing in this class checks the type
        // of the chosen file.
        builder.AddComponentParameter(17, "accept", ".jpg,.jpeg,.png,.webp,image/jpeg,image/png,image/webp");
        builder.AddComponentParameter(18, "disabled", Uploading);
        builder.AddComponentParameter(19, "style", "display:none");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n                ");
        // This limit text matches the maximum size passed to OpenReadStream in UploadImage.
        builder.AddMarkupContent(21, "<div class=\"text-500 fs--2 mt-2\">JPG, PNG o WEBP · máximo 10 MB</div>\n                ");
        builder.AddMarkupContent(22, "<a class=\"btn btn-link btn-sm px-0 mt-1\" href=\"/documentos-inteligentes\">\n                    Ver bandeja completa <i class=\"fas fa-arrow-right ml-1\"></i></a>");
        builder.CloseElement();
        builder.CloseElement();

        if (Uploading)
        {
            builder.AddMarkupContent(23, UploadingMarkup);
        }

        // Drawn only when ShowRecent is true and the last good fetch returned at least one
        // request; the null-conditional also covers a dashboard whose list is null.
        if (ShowRecent && Dashboard?.Requests?.Any() == true)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "border-top mt-3 pt-3");

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "d-flex justify-content-between align-items-center mb-2");
            builder.AddMarkupContent(28, "<h6 class=\"mb-0\">Actividad reciente</h6>");
            // The active count covers every request returned, up to the five asked for, not just
            // the three cards drawn below.
            if (ActiveRequests.Any())
            {
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "badge badge-soft-primary");
                builder.AddMarkupContent(31, "<i class=\"fas fa-circle-notch fa-spin mr-1\"></i>");
                builder.AddContent(32, ActiveRequests.Count());
                builder.AddMarkupContent(33, " activa(s)\n                        ");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(34, "\n                ");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "row");
            // Only the first three requests, in server order, become cards; Dashboard is non-null
            // here because the check above passed.
            foreach (var request in Dashboard.Requests.Take(3))
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "col-md-4 mb-2");
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "border rounded p-3 h-100 " + Highlight(request.RequestId));

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "d-flex justify-content-between align-items-start");
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "text-truncate pr-2 font-weight-semi-bold");
                builder.AddAttribute(45, "title", request.FileName);
                builder.AddContent(46, request.FileName);
                builder.CloseElement();
                builder.AddMarkupContent(47, "\n                                    ");
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "badge " + StatusClass(request.Status));
                builder.AddContent(50, StatusText(request.Status));
                builder.CloseElement();
                builder.CloseElement();

                // Each card shows one of three bodies: progress for Queued or Processing, type
                // and link for Completed, and otherwise the error message, which covers Failed
                // and any other status.
                if (IsActive(request))
                {
                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "progress mt-2");
                    builder.AddAttribute(53, "style", "height:5px;");
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "progress-bar progress-bar-striped progress-bar-animated");
                    // Progress is used directly as a percentage, so a value of 40 gives width:40%.
                    builder.AddAttribute(56, "style", "width:" + $"{request.Progress}%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(57, "\n                                    ");
                    builder.OpenElement(58, "div");
                    builder.AddAttribute(59, "class", "fs--2 text-500 mt-1");
                    builder.AddContent(60, request.Stage);
                    builder.AddMarkupContent(61, " · ");
                    builder.AddContent(62, request.Progress);
                    builder.AddContent(63, "%");
                    builder.CloseElement();
                }
                else if (request.Status == DocumentIntakeStatus.Completed)
                {
                    builder.OpenElement(64, "div");
                    builder.AddAttribute(65, "class", "mt-2");
                    builder.OpenElement(66, "span");
                    builder.AddAttribute(67, "class", "badge " + TypeClass(request.DocumentType));
                    builder.AddContent(68, TypeText(request.DocumentType));
                    builder.CloseElement();
                    builder.AddMarkupContent(69, "\n                                        ");
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "fs--2 text-500 mt-1 text-truncate");
                    // Falls back from Summary to RoutingReason to a fixed text when both are null.
                    builder.AddContent(72, request.Summary ?? request.RoutingReason ?? "Clasificación terminada");
                    builder.CloseElement();
                    builder.AddMarkupContent(73, "\n                                        ");
                    builder.OpenElement(74, "a");
                    builder.AddAttribute(75, "class", "fs--2 font-weight-semi-bold");
                    // Both the link target and its text come straight from the server's
                    // SuggestedRoute and SuggestedRouteLabel.
                    builder.AddAttribute(76, "href", request.SuggestedRoute);
                    builder.AddContent(77, request.SuggestedRouteLabel);
                    builder.AddMarkupContent(78, " <i class=\"fas fa-angle-right ml-1\"></i>");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(79, "div");
                    builder.AddAttribute(80, "class", "fs--2 text-danger mt-2");
                    builder.AddContent(81, request.ErrorMessage);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n\n");
        builder.AddMarkupContent(83, StyleMarkup);
    }

    protected override async Task OnInitializedAsync()
    {
        // Loads once before the timer exists; Refresh calls StateHasChanged itself, so the list
        // appears as soon as this fetch ends.
        await Refresh();
        // System.Threading.Timer fires on a thread-pool thread, first after four seconds and then
        // every four; InvokeAsync moves Refresh onto the component's dispatcher so field updates
        // and StateHasChanged happen in the render context.
        _timer = new Timer(async _ =>
        {
            try
            {
                await InvokeAsync(Refresh);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "No se pudo actualizar la bandeja de documentos");
            }
        }, null, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(4));
    }

    private async Task UploadImage(InputFileChangeEventArgs args)
    {
        // Ignores a second selection that arrives while an upload is still running.
        if (Uploading) return;
        // Blazor re-renders when an async handler first yields, so the spinner and disabled state
        // show during the copy and post below.
        Uploading = true;

        try
        {
            var file = args.File;
            // OpenReadStream throws once more than 10 * 1024 * 1024 = 10,485,760 bytes are read;
            // that IOException lands in the first catch below.
            using var stream = file.OpenReadStream(10 * 1024 * 1024);
            using var memory = new MemoryStream();
            // The whole file is buffered in memory and then sent as a byte array inside the DTO.
            await stream.CopyToAsync(memory);

            var response = await repositorio.Post<DocumentIntakeUploadDTO, DocumentIntakeCreatedDTO>(
                "api/document-intake",
                new DocumentIntakeUploadDTO
                {
                    FileName = file.Name,
                    ContentType = file.ContentType,
                    Content = memory.ToArray()
                });

            // On a server error the response body is shown as the message and nothing is
            // highlighted.
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }

            // The id is stored before refreshing so its card is already tinted when the fetched
            // list renders.
            _justCreated = response.Response.RequestId;
            // If a timer refresh is already running, this call returns at once and the new request
            // appears on the next tick.
            await Refresh();
            await mostrarMensajes.MostrarMensajeExitoso(
                "Imagen almacenada. La clasificación continuará en segundo plano.");
        }
        catch (IOException)
        {
            // Read failures and the size limit share one message.
            await mostrarMensajes.MostrarMensajeError(
                "La imagen excede el límite de 10 MB o no se pudo leer.");
        }
        catch (Exception ex)
        {
            await mostrarMensajes.MostrarMensajeError("No se pudo subir la imagen: " + ex.Message);
        }
        finally
        {
            // Reset in finally so every path, errors included, re-enables the button; Blazor
            // renders again when the handler completes.
            Uploading = false;
        }
    }

    private async Task Refresh()
    {
        // Skips fetching after disposal or while another refresh is in flight.
        if (_disposed || _refreshing) return;
        _refreshing = true;

        try
        {
            // Asks for the five most recent requests; three become cards, but all returned feed
            // the active count.
            var response = await repositorio.Get<DocumentIntakeDashboardDTO>("api/document-intake?top=5");
            if (!response.Error)
            {
                Dashboard = response.Response;
            }
        }
        finally
        {
            _refreshing = false;
            // Renders even after a failed fetch, but not after Dispose, when the component can no
            // longer render.
            if (!_disposed) StateHasChanged();
        }
    }

    private string Highlight(Guid requestId)
    {
        // Only the card whose id matches the last upload gets the tinted background; all others
        // are white.
        return _justCreated == requestId ? "bg-soft-primary" : "bg-white";
    }

    private static bool IsActive(DocumentIntakeItemDTO request)
    {
        // Queued and Processing count as active; this decides both the progress body and the
        // active badge count.
        return request.Status == DocumentIntakeStatus.Queued
            || request.Status == DocumentIntakeStatus.Processing;
    }

    /// <summary>
    /// Values without an arm fall back to the enum member's name.
    /// </summary>
    private static string StatusText(DocumentIntakeStatus status) => status switch
    {
        DocumentIntakeStatus.Queued => "En cola",
        DocumentIntakeStatus.Processing => "Analizando",
        DocumentIntakeStatus.Completed => "Lista",
        DocumentIntakeStatus.Failed => "Error",
        _ => status.ToString()
    };

    private static string StatusClass(DocumentIntakeStatus status) => status switch
    {
        DocumentIntakeStatus.Queued => "badge-soft-warning",
        DocumentIntakeStatus.Processing => "badge-soft-primary",
        DocumentIntakeStatus.Completed => "badge-soft-success",
        DocumentIntakeStatus.Failed => "badge-soft-danger",
        _ => "badge-soft-secondary"
    };

    /// <summary>
    /// Unknown has no arm here, so it and any unlisted value read Sin clasificar.
    /// </summary>
    private static string TypeText(DocumentIntakeType type) => type switch
    {
        DocumentIntakeType.InvoiceCfdi => "Factura / CFDI",
        DocumentIntakeType.FuelTicketPendingInvoice => "Gasolina por facturar",
        DocumentIntakeType.FuelCfdi => "CFDI de gasolina",
        DocumentIntakeType.PurchaseTicketPendingInvoice => "Ticket por facturar",
        DocumentIntakeType.ExpenseReceipt => "Comprobante de gasto",
        DocumentIntakeType.PaymentProof => "Comprobante de pago",
        DocumentIntakeType.ShippingLabel => "Etiqueta de envío",
        DocumentIntakeType.DeliveryOrPackingSlip => "Remisión / entrega",
        DocumentIntakeType.OtherDocument => "Otro documento",
        _ => "Sin clasificar"
    };

    /// <summary>
    /// OtherDocument, ShippingLabel and DeliveryOrPackingSlip have no arm and take the primary style.
    /// </summary>
    private static string TypeClass(DocumentIntakeType type) => type switch
    {
        DocumentIntakeType.FuelTicketPendingInvoice => "badge-soft-warning",
        DocumentIntakeType.PurchaseTicketPendingInvoice => "badge-soft-warning",
        DocumentIntakeType.FuelCfdi => "badge-soft-success",
        DocumentIntakeType.InvoiceCfdi => "badge-soft-success",
        DocumentIntakeType.ExpenseReceipt => "badge-soft-info",
        DocumentIntakeType.PaymentProof => "badge-soft-info",
        DocumentIntakeType.Unknown => "badge-soft-secondary",
        _ => "badge-soft-primary"
    };

    public void Dispose()
    {
        // The flag is set first so a tick already queued through InvokeAsync returns early in
        // Refresh instead of fetching.
        _disposed = true;
        _timer?.Dispose();
    }
}
