/*
 * Admin page for the marketplace link and its sales list. OnInitializedAsync loads the connection
 * status and then the first page of orders. The header offers connect, reconnect or disconnect,
 * and two tabs choose between live marketplace orders and orders already imported. Every action
 * runs through Run, which sets the shared busy flag that disables the buttons and clears the
 * error. Paging uses offset and Limit, and importing one order swaps the server's refreshed copy
 * into the current page.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.MercadoLibre;

[Authorize(Roles = "admin")]
[Route("/mercadolibre")]
public class MercadoLibrePage : ComponentBase
{
    /// <summary>
    /// Sent as the limit query value and also used as the offset step, so each page holds at most
    /// 20 orders.
    /// </summary>
    private const int Limit = 20;
    private MercadoLibreStatusDTO status;
    private MercadoLibreOrdersDTO page;
    /// <summary>
    /// Starts true so the buttons stay disabled and "Cargando…" shows until the first status and
    /// order load finishes.
    /// </summary>
    private bool busy = true;
    /// <summary>
    /// true selects the imports endpoint and the imported tab, and false selects the live
    /// marketplace orders.
    /// </summary>
    private bool imported;
    /// <summary>
    /// Zero-based index of the first order on the page. ChangeTab and Disconnect reset it.
    /// </summary>
    private int offset;
    private string error;
    /// <summary>
    /// Run clears error on every action, but notice survives until ChangeTab clears it or Import or
    /// Disconnect replaces it.
    /// </summary>
    private string notice;

    [Inject] private IJSRuntime JS { get; set; }
    [Inject] private NavigationManager Navigation { get; set; }
    [Inject] private IRepositorio Repository { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Mercado Libre")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card mb-3");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex justify-content-between flex-wrap gap-2");
        builder.AddMarkupContent(10, "<div><h1 class=\"h4 mb-1\">Mercado Libre</h1><p class=\"text-muted\">Conecta tu cuenta y revisa las ventas de esta empresa.</p></div>");
        // status stays null until the status call succeeds, so nothing status-based renders before
        // then or after that call fails.
        if (status?.Connected == true)
        {
            builder.OpenElement(11, "div");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "badge badge-soft-success me-2");
            builder.AddContent(14, "Conectado: ");
            builder.AddContent(15, status.Nickname);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n                    ");
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "btn btn-outline-primary btn-sm me-2");
            builder.AddAttribute(19, "disabled", busy);
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Connect));
            builder.AddContent(21, "Reconectar");
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n                    ");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "btn btn-outline-danger btn-sm");
            builder.AddAttribute(25, "disabled", busy);
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Disconnect));
            builder.AddContent(27, "Desconectar");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The not-configured notice takes precedence over the connect button.
        if (status != null && !status.Configured)
        {
            builder.AddMarkupContent(28, "<div class=\"alert alert-info\">La integración aún no está configurada. Solicita al administrador que configure la aplicación de Mercado Libre para este entorno.</div>");
        }
        else if (status != null && !status.Connected)
        {
            builder.AddMarkupContent(29, "<p>Autoriza a Brimezo en Mercado Libre para consultar e importar tus ventas.</p>\n            ");
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "class", "btn btn-primary");
            builder.AddAttribute(32, "disabled", busy);
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Connect));
            builder.AddContent(34, "Conectar cuenta de vendedor");
            builder.CloseElement();
        }
        builder.AddMarkupContent(35, "<p class=\"small text-muted mb-0\">Las ventas importadas se guardan en esta bandeja para revisión. No generan órdenes internas, facturas, cobros ni movimientos de inventario.</p>");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(error))
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "alert alert-danger");
            builder.AddAttribute(38, "role", "alert");
            builder.AddContent(39, error);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(notice))
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "alert alert-success");
            builder.AddAttribute(42, "role", "status");
            builder.AddContent(43, notice);
            builder.CloseElement();
        }

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "card");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "card-header d-flex justify-content-between flex-wrap gap-2");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "btn-group");
        builder.AddAttribute(50, "role", "group");
        builder.AddAttribute(51, "aria-label", "Origen de ventas");
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "class", "btn " + (imported ? "btn-outline-primary" : "btn-primary"));
        // While status is null, status?.Connected != true is already true, so the ||
        // short-circuits before !status.Configured can dereference null.
        builder.AddAttribute(54, "disabled", busy || status?.Connected != true || !status.Configured);
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeTab(false)));
        builder.AddContent(56, "Ventas en Mercado Libre");
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n            ");
        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "class", "btn " + (imported ? "btn-primary" : "btn-outline-primary"));
        // The imported tab has no status condition, so past imports stay reachable when
        // disconnected.
        builder.AddAttribute(60, "disabled", busy);
        builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeTab(true)));
        builder.AddContent(62, "Importadas en Brimezo");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n        ");
        builder.OpenElement(64, "button");
        builder.AddAttribute(65, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(66, "disabled", busy);
        // Reloads the current tab at the current offset.
        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadOrders));
        builder.AddContent(68, "Actualizar lista");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(69, "\n    ");

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "card-body");
        if (busy)
        {
            builder.AddMarkupContent(72, "<p role=\"status\">Cargando…</p>");
        }
        else if (page != null && page.Orders.Count == 0)
        {
            builder.OpenElement(73, "p");
            builder.AddAttribute(74, "class", "text-muted");
            builder.AddContent(75, imported ? "Aún no hay ventas importadas en esta empresa." : "No hay ventas en esta página.");
            builder.CloseElement();
        }

        if (page != null && page.Orders.Count > 0)
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "table-responsive");
            builder.OpenElement(78, "table");
            builder.AddAttribute(79, "class", "table table-hover align-middle");
            builder.AddMarkupContent(80, "<thead><tr><th>Venta / fecha</th><th>Artículos</th><th>Estado</th><th class=\"text-end\">Total / pagado</th><th>Importación</th></tr></thead>\n                    ");
            builder.OpenElement(81, "tbody");
            foreach (var order in page.Orders)
            {
                builder.OpenElement(82, "tr");
                // Keying rows by order id keeps each row matched to its order when Import replaces
                // one entry in the list.
                builder.SetKey(order.Id);

                builder.OpenElement(83, "td");
                builder.OpenElement(84, "strong");
                builder.AddContent(85, order.Id);
                builder.CloseElement();
                builder.AddMarkupContent(86, "<br>");
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "small text-muted");
                // Converted to the browser's local time before formatting.
                builder.AddContent(89, order.DateCreated.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
                builder.CloseElement();
                if (order.PackId != null)
                {
                    builder.OpenElement(90, "div");
                    builder.AddAttribute(91, "class", "small");
                    builder.AddContent(92, "Paquete: ");
                    builder.AddContent(93, order.PackId);
                    builder.CloseElement();
                }
                if (order.ShippingId != null)
                {
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "class", "small");
                    builder.AddMarkupContent(96, "Envío: ");
                    builder.AddContent(97, order.ShippingId);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(98, "\n                            ");

                builder.OpenElement(99, "td");
                foreach (var item in order.Items)
                {
                    builder.OpenElement(100, "div");
                    builder.AddAttribute(101, "class", "mb-1");
                    builder.OpenElement(102, "span");
                    // "0.##" drops trailing zeros: 2 shows as "2" and 1.5 as "1.5".
                    builder.AddContent(103, item.Quantity.ToString("0.##"));
                    builder.AddMarkupContent(104, " × ");
                    builder.AddContent(105, item.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(106, "\n                                    ");
                    builder.OpenElement(107, "div");
                    builder.AddAttribute(108, "class", "small text-muted");
                    builder.AddContent(109, item.ItemId);
                    builder.AddContent(110, " ");
                    // The SKU part appears only for a non-blank SellerSku.
                    builder.AddContent(111, string.IsNullOrWhiteSpace(item.SellerSku) ? "" : "· SKU: " + item.SellerSku);
                    builder.AddMarkupContent(112, " · ");
                    builder.AddContent(113, Money(item.UnitPrice, order.Currency));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(114, "\n                            ");

                builder.OpenElement(115, "td");
                builder.OpenElement(116, "span");
                builder.AddAttribute(117, "class", "badge badge-soft-secondary");
                builder.AddContent(118, StatusLabel(order.Status));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(119, "\n                            ");

                builder.OpenElement(120, "td");
                builder.AddAttribute(121, "class", "text-end text-nowrap");
                builder.OpenElement(122, "strong");
                builder.AddContent(123, Money(order.Total, order.Currency));
                builder.CloseElement();
                builder.AddMarkupContent(124, "<br>");
                builder.OpenElement(125, "small");
                builder.AddContent(126, "Pagado: ");
                builder.AddContent(127, Money(order.PaidAmount, order.Currency));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(128, "\n                            ");

                builder.OpenElement(129, "td");
                // Import state shows on both tabs. The import button only appears on the
                // marketplace tab, labelled as an update when the order was already imported.
                if (order.ImportedAtUtc.HasValue)
                {
                    builder.AddMarkupContent(130, "<div class=\"small text-success\">Importada</div>");
                    builder.OpenElement(131, "div");
                    builder.AddAttribute(132, "class", "small text-muted");
                    builder.AddContent(133, "Actualizada: ");
                    // A null UpdatedAtUtc leaves the text after the label empty.
                    builder.AddContent(134, order.UpdatedAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
                    builder.CloseElement();
                }
                if (!imported)
                {
                    builder.OpenElement(135, "button");
                    builder.AddAttribute(136, "class", "btn btn-sm btn-outline-primary mt-1");
                    builder.AddAttribute(137, "disabled", busy);
                    builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Import(order)));
                    builder.AddContent(139, order.ImportedAtUtc.HasValue ? "Actualizar venta" : "Importar venta");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n            ");

            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "d-flex justify-content-between align-items-center");
            builder.OpenElement(143, "span");
            builder.AddAttribute(144, "class", "small");
            // For example, with offset 20, 20 orders and a Total of 57, this reads "21–40 de 57
            // ventas".
            builder.AddContent(145, offset + 1);
            builder.AddMarkupContent(146, "–");
            builder.AddContent(147, offset + page.Orders.Count);
            builder.AddContent(148, " de ");
            builder.AddContent(149, page.Total);
            builder.AddContent(150, " ventas");
            builder.CloseElement();
            builder.AddMarkupContent(151, "\n                ");
            builder.OpenElement(152, "div");
            builder.OpenElement(153, "button");
            builder.AddAttribute(154, "class", "btn btn-outline-secondary btn-sm me-2");
            // Disabled on the first page, so Move(-1) never drives offset below zero.
            builder.AddAttribute(155, "disabled", busy || offset == 0);
            builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(-1)));
            builder.AddContent(157, "Anterior");
            builder.CloseElement();
            builder.AddMarkupContent(158, "\n                    ");
            builder.OpenElement(159, "button");
            builder.AddAttribute(160, "class", "btn btn-outline-secondary btn-sm");
            // Next is disabled once offset + Limit reaches Total or passes 10000. With Total 57,
            // offset 40 gives 60 ≥ 57, so it is disabled. Offset 9980 still allows a move to
            // 10000, where 10020 > 10000 then disables it.
            builder.AddAttribute(161, "disabled", busy || offset + Limit >= page.Total || offset + Limit > 10000);
            builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(1)));
            builder.AddContent(163, "Siguiente");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Status and the first order fetch share one Run, so busy covers both calls. When the account
    /// isn't connected or configured, the page starts on the imported tab because the live tab is
    /// disabled.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Run(async () =>
        {
            var result = await Repository.Get<MercadoLibreStatusDTO>("api/mercadolibre/status");
            if (result.Error)
            {
                // On a status error it returns without fetching orders, so status and page stay
                // null.
                error = await result.GetBody();
                return;
            }

            status = result.Response;
            imported = !status.Connected || !status.Configured;
            await FetchOrders();
        });
    }

    /// <summary>
    /// Wraps every action: it sets busy, clears error, replaces any exception with a generic
    /// message, and always resets busy in finally. Nesting Run calls would reset busy before the
    /// outer action ends, so inner steps call FetchOrders directly.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        busy = true;
        error = null;
        try { await action(); }
        catch (Exception) { error = "No se pudo completar la operación. Intenta de nuevo."; }
        finally { busy = false; }
    }

    /// <summary>
    /// The server answers with an authorization URL. forceLoad leaves the Blazor app for that
    /// external page, and the callback route finishes the link.
    /// </summary>
    private Task Connect()
    {
        return Run(async () =>
        {
            var result = await Repository.Post<object, MercadoLibreAuthorizationDTO>("api/mercadolibre/authorize", new { });
            if (result.Error) error = await result.GetBody();
            else Navigation.NavigateTo(result.Response.Url, forceLoad: true);
        });
    }

    private async Task Disconnect()
    {
        // The confirmation runs before Run, so busy isn't set while the dialog is open, and a
        // cancel changes nothing.
        if (!await JS.Confirm("Desconectar Mercado Libre", "Se eliminará la autorización guardada. Las ventas importadas se conservarán.", IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question))
            return;

        await Run(async () =>
        {
            var result = await Repository.Delete("api/mercadolibre/connection");
            if (result.Error)
            {
                error = await result.GetBody();
                return;
            }

            // The local status is edited in place rather than reloaded. The view then switches to
            // the imported tab at offset 0, because the live tab is now disabled.
            status.Connected = false;
            status.Nickname = null;
            status.SellerId = null;
            imported = true;
            offset = 0;
            notice = "Cuenta desconectada de Brimezo.";
            await FetchOrders();
        });
    }

    /// <summary>
    /// Changing tab restarts paging at zero and clears any notice before loading.
    /// </summary>
    private Task ChangeTab(bool value)
    {
        imported = value;
        offset = 0;
        notice = null;
        return LoadOrders();
    }

    /// <summary>
    /// direction is -1 or +1, so the offset moves by one page of Limit orders.
    /// </summary>
    private Task Move(int direction)
    {
        offset += direction * Limit;
        return LoadOrders();
    }

    private Task LoadOrders()
    {
        return Run(FetchOrders);
    }

    /// <summary>
    /// Clearing page first hides stale rows during the request and after an error. The imported
    /// flag picks the endpoint.
    /// </summary>
    private async Task FetchOrders()
    {
        page = null;
        var result = await Repository.Get<MercadoLibreOrdersDTO>($"api/mercadolibre/{(imported ? "imports" : "orders")}?offset={offset}&limit={Limit}");
        if (result.Error) error = await result.GetBody();
        else page = result.Response;
    }

    private Task Import(MercadoLibreOrderDTO order)
    {
        return Run(async () =>
        {
            // The server answers with the refreshed order, which carries the import and update
            // times.
            var result = await Repository.Post<object, MercadoLibreOrderDTO>($"api/mercadolibre/orders/{order.Id}/import", new { });
            if (result.Error)
            {
                error = await result.GetBody();
                return;
            }

            notice = $"Venta {order.Id} guardada en la bandeja de Mercado Libre.";
            // order is the same instance rendered from page.Orders, so IndexOf finds its position
            // and only that row is replaced, keeping the current page and offset.
            var index = page.Orders.IndexOf(order);
            page.Orders[index] = result.Response;
        });
    }

    /// <summary>
    /// Formats with two decimals and group separators in the current culture, so 1234.5 shows as
    /// "1,234.50" followed by the currency code under en-US.
    /// </summary>
    private static string Money(decimal amount, string currency) => $"{amount:N2} {currency}";

    /// <summary>
    /// Known status codes map to display labels, and any other value, null included, passes through
    /// unchanged.
    /// </summary>
    private static string StatusLabel(string value) => value switch
    {
        "confirmed" => "Confirmada",
        "payment_required" => "Pago requerido",
        "payment_in_process" => "Pago en proceso",
        "partially_paid" => "Pago parcial",
        "paid" => "Pagada",
        "partially_refunded" => "Reembolso parcial",
        "pending_cancel" => "Cancelación pendiente",
        "cancelled" => "Cancelada",
        "invalid" => "Inválida",
        _ => value
    };
}
