/*
 * Renders the three-way reconciliation screen for one purchase order and sends every user action
 * to the compras/conciliacion API. Cargar fetches the order's reconciliation detail and the
 * inventory containers together, then PrepararCapturas rebuilds the invoice, return and payment
 * forms from that detail. Each action checks its required text, posts through EjecutarYRecargar
 * and, on success, reloads everything, so the screen always shows the state the server
 * recalculated. Procesando disables every button while a request is running. The markup is built
 * by hand in BuildRenderTree with small helpers that each open their own region, so sequence
 * numbers only need to be unique inside one helper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Alerta;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using System.Globalization;
using System.Linq.Expressions;

namespace Brimezo.Client.Pages.ordenes2;

/// <summary>
/// Only users in the admin role reach the page, and the guid route constraint means OrdenId is
/// always a parsed Guid by the time the component sees it.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/compras2/conciliacion/{OrdenId:guid}")]
public class ConciliacionCompra : ComponentBase
{
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
    /// <summary>
    /// Every server call goes through repositorio; each returns a wrapper whose Error flag decides
    /// between showing GetBody as an error and continuing.
    /// </summary>
    [Inject] private IRepositorio repositorio { get; set; }
    [Parameter] public Guid OrdenId { get; set; }

    /// <summary>
    /// Starts true so the first render, which runs before OnParametersSetAsync finishes, shows the
    /// spinner instead of reading a null Detalle.
    /// </summary>
    private bool Cargando = true;
    /// <summary>
    /// Stays null until a detail request succeeds; a failed reload keeps the previous value. Every
    /// section rendered after the null check in BuildRenderTree reads it without further null
    /// checks.
    /// </summary>
    private ConciliacionCompraDetalleDTO Detalle;
    /// <summary>
    /// Factura, Pago and Devolucion are replaced wholesale by PrepararCapturas after every load, so
    /// anything typed into them and not submitted is lost on the next reload.
    /// </summary>
    private RegistrarFacturaProveedorDTO Factura = new();
    private RegistrarPagoProveedorDTO Pago = new();
    private RegistrarDevolucionProveedorDTO Devolucion = new();
    /// <summary>
    /// Unlike the three capture objects above, NuevaIncidencia, ComentarioAprobacion and
    /// ComentariosDiferencias are never rebuilt by PrepararCapturas, so their typed values survive
    /// reloads.
    /// </summary>
    private RegistrarIncidenciaConciliacionCompraDTO NuevaIncidencia = new() { Tipo = TipoDiferenciaCompra.Manual };
    /// <summary>
    /// Editable copy of the tolerances; the values shown in the indicator row come from Detalle and
    /// only change after GuardarConfiguracion succeeds and the page reloads.
    /// </summary>
    private ConfiguracionConciliacionCompraDTO Configuracion = new();
    private List<Contenedor> Contenedores = new();
    /// <summary>
    /// Draft decision comments keyed by DiferenciaConciliacionCompraId, filled on every keystroke
    /// by the comment input in ContenidoDiferencias and read by Decidir.
    /// </summary>
    private Dictionary<Guid, string> ComentariosDiferencias = new();
    /// <summary>
    /// True while a request is in flight; AgregarBoton renders it as the disabled attribute of
    /// every button, which blocks double submission from this page.
    /// </summary>
    private bool Procesando;
    private string ComentarioAprobacion;
    /// <summary>
    /// Account that RegistrarPago posts to; while it is null the payment action does nothing.
    /// </summary>
    private Guid? CuentaPagoId;

    /// <summary>
    /// Runs after the first parameter set and again whenever the router supplies parameters, so
    /// navigating to another OrdenId loads that order from scratch.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await Cargar();
    }

    private async Task Cargar()
    {
        // BuildRenderTree shows only the header and the spinner while this flag is true.
        Cargando = true;
        // Both requests are started before either is awaited, so they run concurrently; WhenAll
        // waits for both, and the later awaits return results that are already complete.
        var detalleTask = repositorio.Get<ConciliacionCompraDetalleDTO>($"api/compras/conciliacion/orden/{OrdenId}");
        var contenedoresTask = repositorio.Get<List<Contenedor>>("api/Inventario/contenedores");
        await Task.WhenAll(detalleTask, contenedoresTask);

        var result = await detalleTask;
        // On failure the server's response body becomes the error message and Detalle keeps
        // whatever it held before, which is null on the first load.
        if (result.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await result.GetBody());
        }
        else
        {
            Detalle = result.Response;
        }

        var contenedores = await contenedoresTask;
        // A failed or null container response becomes an empty list, so the return form's
        // container select then offers only the placeholder.
        Contenedores = contenedores.Error ? new() : contenedores.Response ?? new();
        // Must run after Detalle is assigned, because it builds every capture from it; it returns
        // early when Detalle is still null.
        PrepararCapturas();
        Cargando = false;
    }

    /// <summary>
    /// Resets the capture forms from the current Detalle; a fresh IdempotencyKey per load means a
    /// resubmitted form after a reload counts as a new request.
    /// </summary>
    private void PrepararCapturas()
    {
        if (Detalle == null) return;
        // Invoice lines exist only for order lines that have a ProductoId. Quantity prefers what
        // was received: 8 received of 10 ordered gives 8, nothing received yet gives 10. Price and
        // tax are copied from the ordered values, and the due date is today plus 30 days.
        Factura = new RegistrarFacturaProveedorDTO
        {
            IdempotencyKey = Guid.NewGuid(),
            ProveedorClienteId = Detalle.ProveedorClienteId,
            OrdenIds = new() { OrdenId },
            RecepcionIds = Detalle.Recepciones.Select(x => x.TransaccionArticulosId).ToList(),
            FechaEmision = DateTime.Today,
            FechaVencimiento = DateTime.Today.AddDays(30),
            Lineas = Detalle.Lineas.Where(x => x.ProductoId != Guid.Empty).Select(x => new RegistrarFacturaProveedorLineaDTO
            {
                OrdenId = OrdenId,
                ProductoId = x.ProductoId,
                Descripcion = x.Producto,
                Cantidad = x.CantidadRecibida > 0 ? x.CantidadRecibida : x.CantidadOrdenada,
                PrecioUnitario = x.PrecioOrdenado,
                ImporteImpuestos = x.ImpuestoOrdenado
            }).ToList()
        };
        // Return lines are offered only for products with a received quantity above zero, costed
        // at the received unit price; the quantity is left for the user, and RegistrarDevolucion
        // drops lines whose quantity is not above zero.
        Devolucion = new RegistrarDevolucionProveedorDTO
        {
            IdempotencyKey = Guid.NewGuid(),
            Lineas = Detalle.Lineas.Where(x => x.ProductoId != Guid.Empty && x.CantidadRecibida > 0).Select(x => new RegistrarDevolucionProveedorLineaDTO
            {
                ProductoId = x.ProductoId,
                CostoUnitario = x.PrecioRecibido
            }).ToList()
        };
        // Amount and account both come from the first account with a positive balance: with
        // balances 0, 500 and 200 the payment defaults to 500 on the second account. With none,
        // the amount falls back to SaldoPendiente.
        Pago = new RegistrarPagoProveedorDTO
        {
            IdempotencyKey = Guid.NewGuid(),
            Fecha = DateTime.Today,
            Importe = Detalle.CuentasPorPagar.FirstOrDefault(x => x.Saldo > 0)?.Saldo ?? Detalle.SaldoPendiente
        };
        // Same first-positive-balance rule as the amount above, falling back to the detail's
        // single CuentaPorPagarId, which may also be null.
        CuentaPagoId = Detalle.CuentasPorPagar.FirstOrDefault(x => x.Saldo > 0)?.CuentasPorPagarId
            ?? Detalle.CuentaPorPagarId;
        // Overwrites any unsaved tolerance edits with the values the server last returned.
        Configuracion.ToleranciaCantidad = Detalle.ToleranciaCantidad;
        Configuracion.ToleranciaMonto = Detalle.ToleranciaMonto;
        Configuracion.DiasAlertaVencimiento = Detalle.DiasAlertaVencimiento;
    }

    /// <summary>
    /// Posts with no body; the detail returned by the server is discarded and Cargar fetches it
    /// again. No success message is passed, so only failures are announced.
    /// </summary>
    private async Task Recalcular()
    {
        await EjecutarYRecargar(() => repositorio.Post<object, ConciliacionCompraDetalleDTO>(
            $"api/compras/conciliacion/orden/{OrdenId}/recalcular", null));
    }

    /// <summary>
    /// Handles Procesando itself instead of using EjecutarYRecargar because it needs a second step:
    /// after saving, it calls Recalcular so the differences are evaluated against the new
    /// tolerances.
    /// </summary>
    private async Task GuardarConfiguracion()
    {
        Procesando = true;
        var result = await repositorio.Put("api/compras/conciliacion/configuracion", Configuracion);
        if (result.Error)
            await mostrarMensajes.MostrarMensajeError(await result.GetBody());
        else
        {
            await mostrarMensajes.MostrarMensajeExitoso("Tolerancias actualizadas.");
            // Recalcular sets Procesando true and then false on its own, so the flag is already
            // false when this call returns.
            await Recalcular();
        }
        Procesando = false;
    }

    /// <summary>
    /// The folio is the only field checked here; UUID, series and dates go to the server as
    /// entered.
    /// </summary>
    private async Task RegistrarFactura()
    {
        if (string.IsNullOrWhiteSpace(Factura.Folio))
        {
            await mostrarMensajes.MostrarMensajeError("Capture el folio de la factura.");
            return;
        }
        // Reassigned from the current Detalle in case the form was built before a reload changed
        // the supplier.
        Factura.ProveedorClienteId = Detalle.ProveedorClienteId;
        // Totals are computed here from the edited lines and are never shown live. Example: one
        // line with quantity 2, price 100 and tax 32 gives subtotal 200, taxes 32, total 232, and
        // the line's own total is 2 × 100 + 32 = 232.
        Factura.Subtotal = Factura.Lineas.Sum(x => x.Cantidad * x.PrecioUnitario);
        Factura.Impuestos = Factura.Lineas.Sum(x => x.ImporteImpuestos);
        Factura.Total = Factura.Subtotal + Factura.Impuestos;
        foreach (var linea in Factura.Lineas)
            linea.Total = linea.Cantidad * linea.PrecioUnitario + linea.ImporteImpuestos;

        await EjecutarYRecargar(() => repositorio.Post<RegistrarFacturaProveedorDTO, Guid>(
            "api/compras/conciliacion/facturas", Factura), "Factura registrada.");
    }

    /// <summary>
    /// Sends an acceptance or rejection for one difference, with the comment typed for that
    /// difference; the text stays in ComentariosDiferencias after success because that dictionary
    /// is never cleared.
    /// </summary>
    private async Task Decidir(DiferenciaConciliacionCompraDTO diferencia, EstadoDecisionDiferencia estado)
    {
        var comentario = ComentarioDiferencia(diferencia.DiferenciaConciliacionCompraId);
        // A difference whose comment was never typed yields an empty string from
        // ComentarioDiferencia, so this check stops it before any request.
        if (string.IsNullOrWhiteSpace(comentario))
        {
            await mostrarMensajes.MostrarMensajeError("Capture el comentario de la decisión.");
            return;
        }
        await EjecutarYRecargar(() => repositorio.Post(
            $"api/compras/conciliacion/diferencias/{diferencia.DiferenciaConciliacionCompraId}/decision",
            new DecisionDiferenciaCompraDTO { Estado = estado, Comentario = comentario }),
            "Decisión registrada.");
    }

    /// <summary>
    /// Approval always asks the server to generate the account payable, and a new IdempotencyKey is
    /// made on every call, so two separate clicks count as two distinct requests. The returned list
    /// of ids is not used.
    /// </summary>
    private async Task Aprobar()
    {
        if (string.IsNullOrWhiteSpace(ComentarioAprobacion))
        {
            await mostrarMensajes.MostrarMensajeError("Capture el comentario de aprobación.");
            return;
        }
        await EjecutarYRecargar(() => repositorio.Post<AprobarConciliacionCompraDTO, List<Guid>>(
            $"api/compras/conciliacion/orden/{OrdenId}/aprobar",
            new AprobarConciliacionCompraDTO
            {
                Comentario = ComentarioAprobacion,
                GenerarCuentaPorPagar = true,
                IdempotencyKey = Guid.NewGuid()
            }), "Conciliación aprobada y cuenta por pagar generada.");
    }

    /// <summary>
    /// Rejection shares ComentarioAprobacion with approval, so the same text box feeds both
    /// buttons.
    /// </summary>
    private async Task RechazarConciliacion()
    {
        if (string.IsNullOrWhiteSpace(ComentarioAprobacion))
        {
            await mostrarMensajes.MostrarMensajeError("Capture el comentario de rechazo.");
            return;
        }
        await EjecutarYRecargar(() => repositorio.Post(
            $"api/compras/conciliacion/orden/{OrdenId}/rechazar",
            new ComentarioCompraDTO { Comentario = ComentarioAprobacion }), "Conciliación rechazada.");
    }

    /// <summary>
    /// Posts the manual incident as edited; Tipo starts as Manual, and a null ProductoId means the
    /// incident applies to the whole order.
    /// </summary>
    private async Task RegistrarIncidencia()
    {
        if (string.IsNullOrWhiteSpace(NuevaIncidencia.Comentario))
        {
            await mostrarMensajes.MostrarMensajeError("Describa la incidencia.");
            return;
        }
        await EjecutarYRecargar(() => repositorio.Post<RegistrarIncidenciaConciliacionCompraDTO, Guid>(
            $"api/compras/conciliacion/orden/{OrdenId}/incidencias", NuevaIncidencia), "Incidencia registrada.");
    }

    private async Task RegistrarPago()
    {
        // Without a selected account the method returns silently, with no message and no request.
        if (!CuentaPagoId.HasValue) return;
        // Pago.Importe is sent as the user left it; this method does not compare it with the
        // account balance.
        await EjecutarYRecargar(() => repositorio.Post<RegistrarPagoProveedorDTO, Guid>(
            $"api/compras/conciliacion/cuentas/{CuentaPagoId}/pagos", Pago), "Pago registrado.");
    }

    /// <summary>
    /// Called when the user picks another account, so the amount resets to that account's full
    /// balance; if the id matches no account the amount is left unchanged.
    /// </summary>
    private void ActualizarSaldoPago()
    {
        var cuenta = Detalle.CuentasPorPagar.FirstOrDefault(x => x.CuentasPorPagarId == CuentaPagoId);
        if (cuenta != null)
            Pago.Importe = cuenta.Saldo;
    }

    /// <summary>
    /// Balance shown in the payment label: the selected account's balance, else the order's
    /// SaldoPendiente when the id matches no account, and 0 only when Detalle itself is null.
    /// </summary>
    private decimal SaldoCuentaSeleccionada =>
        Detalle?.CuentasPorPagar.FirstOrDefault(x => x.CuentasPorPagarId == CuentaPagoId)?.Saldo
        ?? Detalle?.SaldoPendiente
        ?? 0;

    private async Task RegistrarDevolucion()
    {
        // Only lines with a quantity above zero are sent; the full list is put back afterwards,
        // so lines left at zero keep rendering in the form.
        var lineas = Devolucion.Lineas;
        var seleccionadas = lineas.Where(x => x.Cantidad > 0).ToList();
        // Guid.Empty is the value of the "Seleccione..." placeholder option, so this test means no
        // container was chosen.
        if (Devolucion.ContenedorId == Guid.Empty || seleccionadas.Count == 0)
        {
            await mostrarMensajes.MostrarMensajeError("Seleccione contenedor y capture al menos una cantidad.");
            return;
        }
        var devolucion = Devolucion;
        devolucion.Lineas = seleccionadas;
        await EjecutarYRecargar(() => repositorio.Post<RegistrarDevolucionProveedorDTO, Guid>(
            $"api/compras/conciliacion/orden/{OrdenId}/devoluciones", devolucion), "Devolución registrada.");
        devolucion.Lineas = lineas;
    }

    /// <summary>
    /// Shared path for every action: block the buttons, run the request, show the server body on
    /// failure, or on success show the optional message and reload all data with Cargar. On failure
    /// nothing is reloaded, so the forms keep what the user typed.
    /// </summary>
    private async Task EjecutarYRecargar<T>(Func<Task<HttpResponseWrapper<T>>> accion, string mensaje = null)
    {
        Procesando = true;
        var result = await accion();
        if (result.Error)
            await mostrarMensajes.MostrarMensajeError(await result.GetBody());
        else
        {
            if (!string.IsNullOrWhiteSpace(mensaje))
                await mostrarMensajes.MostrarMensajeExitoso(mensaje);
            await Cargar();
        }
        Procesando = false;
    }

    /// <summary>
    /// Lets calls whose response type is object, such as the untyped Post used by Decidir and
    /// RechazarConciliacion, reuse the generic path.
    /// </summary>
    private async Task EjecutarYRecargar(Func<Task<HttpResponseWrapper<object>>> accion, string mensaje = null)
    {
        await EjecutarYRecargar<object>(accion, mensaje);
    }

    private void Volver() => navigationManager.NavigateTo("/compras2");

    /// <summary>
    /// Returns an empty string for a difference with no typed comment, which both the input's value
    /// and the check in Decidir rely on.
    /// </summary>
    private string ComentarioDiferencia(Guid id)
    {
        return ComentariosDiferencias.TryGetValue(id, out var comentario) ? comentario : string.Empty;
    }

    /// <summary>
    /// Label for a return line: the first order line with that product, or the generic text
    /// "Producto" when the product is not in Detalle.Lineas.
    /// </summary>
    private string NombreProducto(Guid id)
    {
        return Detalle.Lineas.FirstOrDefault(x => x.ProductoId == id)?.Producto ?? "Producto";
    }

    /// <summary>
    /// Drops trailing zeros and keeps up to four decimals: 3 shows as "3", 2.50 as "2.5", 1.23456
    /// as "1.2346".
    /// </summary>
    private static string Numero(decimal valor) => valor.ToString("0.####");

    /// <summary>
    /// Fixed to the es-MX culture regardless of the browser's culture, so 1234.5 shows as
    /// "$1,234.50".
    /// </summary>
    private static string Moneda(decimal valor)
    {
        return valor.ToString("C", new CultureInfo("es-MX"));
    }

    /// <summary>
    /// Display text for the financial state; any value not listed falls back to the enum name.
    /// </summary>
    private static string TextoEstado(EstadoFinancieroCompra estado) => estado switch
    {
        EstadoFinancieroCompra.PendienteRecepcion => "Pendiente de recepción",
        EstadoFinancieroCompra.PendienteFactura => "Pendiente de factura",
        EstadoFinancieroCompra.ConDiferencias => "Con diferencias",
        EstadoFinancieroCompra.ListaParaPagar => "Lista para pagar",
        EstadoFinancieroCompra.ParcialmentePagada => "Parcialmente pagada",
        EstadoFinancieroCompra.Pagada => "Pagada",
        _ => estado.ToString()
    };

    /// <summary>
    /// Badge class for the same states; AbiertaSinRecepcion, RecibidaSinFactura and any other
    /// unlisted state share the warning style.
    /// </summary>
    private static string ClaseEstado(EstadoFinancieroCompra estado) => estado switch
    {
        EstadoFinancieroCompra.Pagada => "badge badge-pill badge-soft-success",
        EstadoFinancieroCompra.ListaParaPagar => "badge badge-pill badge-soft-primary",
        EstadoFinancieroCompra.ParcialmentePagada => "badge badge-pill badge-soft-info",
        EstadoFinancieroCompra.ConDiferencias => "badge badge-pill badge-soft-danger",
        _ => "badge badge-pill badge-soft-warning"
    };

    /// <summary>
    /// Any decision state other than Aceptada or Rechazada, including pending, gets the warning
    /// style.
    /// </summary>
    private static string ClaseDecision(EstadoDecisionDiferencia estado) => estado switch
    {
        EstadoDecisionDiferencia.Aceptada => "badge badge-pill badge-soft-success",
        EstadoDecisionDiferencia.Rechazada => "badge badge-pill badge-soft-danger",
        _ => "badge badge-pill badge-soft-warning"
    };

    /// <summary>
    /// The top-level sequence numbers are fixed per call site, and each helper opens a region under
    /// its number, so sections can appear or disappear without disturbing the diff of the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The header card is emitted before the loading and null checks, so the title and the back
        // button stay visible while loading and when the load fails; EncabezadoPagina therefore
        // reads Detalle with null checks.
        AgregarTarjeta(builder, 0, "card mb-3 order-mobile-page",
            "card-header d-flex justify-content-between align-items-center", EncabezadoPagina, null, null);

        if (Cargando)
        {
            builder.OpenComponent<BarraProgresivaCircular>(1);
            builder.AddComponentParameter(2, "IsLoading", true);
            builder.CloseComponent();
            return;
        }

        // Reached after a load completes without a detail, which happens when the detail request
        // failed on the first load.
        if (Detalle == null)
        {
            builder.OpenComponent<Alerta>(3);
            builder.AddComponentParameter(4, "Severity", Severity.Error);
            builder.AddComponentParameter(5, "ChildContent",
                (RenderFragment)(b => b.AddContent(0, "No fue posible cargar la conciliación.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "row mb-3");
        // Six summary tiles in one Bootstrap row, each wrapped by AgregarIndicador in its own card
        // and column.
        AgregarIndicador(builder, 8, "Estado financiero",
            b => AgregarChip(b, 0, ClaseEstado(Detalle.EstadoFinanciero), TextoEstado(Detalle.EstadoFinanciero)));
        AgregarIndicador(builder, 9, "Ordenado", b => AgregarTexto(b, 0, Typo.strong, "mb-0", Moneda(Detalle.TotalOrdenado)));
        AgregarIndicador(builder, 10, "Recibido neto", b => AgregarTexto(b, 0, Typo.strong, "mb-0", Moneda(Detalle.TotalRecibido)));
        AgregarIndicador(builder, 11, "Facturado", b => AgregarTexto(b, 0, Typo.strong, "mb-0", Moneda(Detalle.TotalFacturado)));
        AgregarIndicador(builder, 12, "Saldo pendiente", b => AgregarTexto(b, 0, Typo.strong, "mb-0", Moneda(Detalle.SaldoPendiente)));
        // Shows the tolerances saved on the server from Detalle, not the values being edited in
        // Configuracion.
        AgregarIndicador(builder, 13, "Tolerancias", b => AgregarTexto(b, 0, Typo.body2, "fs--1 mb-0", t =>
        {
            t.AddContent(0, "Cant. ");
            t.AddContent(1, Numero(Detalle.ToleranciaCantidad));
            t.AddContent(2, " · ");
            t.AddContent(3, Moneda(Detalle.ToleranciaMonto));
        }));
        builder.CloseElement();

        AgregarTarjeta(builder, 14, "card mb-3", null, null, "card-body py-2", ContenidoTolerancias);
        AgregarTarjeta(builder, 15, "card mb-3", "card-header d-flex justify-content-between align-items-center",
            EncabezadoComparacion, "card-body p-0", TablaComparacion);

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "row");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "col-xl-7");
        AgregarTarjeta(builder, 20, "card mb-3", "card-header", Titulo("Diferencias e incidencias"), "card-body", ContenidoDiferencias);
        builder.CloseElement();
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "col-xl-5");
        AgregarTarjeta(builder, 23, "card mb-3", "card-header", Titulo("Registrar factura del proveedor"), "card-body", ContenidoFactura);
        // The payment card appears only when the order has an account payable and a positive
        // pending balance, so a fully paid order shows no payment form.
        if (Detalle.CuentaPorPagarId.HasValue && Detalle.SaldoPendiente > 0)
            AgregarTarjeta(builder, 24, "card mb-3", "card-header", Titulo("Pago al proveedor"), "card-body", ContenidoPago);
        AgregarTarjeta(builder, 25, "card mb-3", "card-header", Titulo("Devolución al proveedor"), "card-body", ContenidoDevolucion);
        builder.CloseElement();
        builder.CloseElement();

        // The accounts table is skipped entirely when there are no accounts, instead of rendering
        // an empty table.
        if (Detalle.CuentasPorPagar.Count > 0)
            AgregarTarjeta(builder, 26, "card mb-3", "card-header", Titulo("Cuentas por pagar y pagos registrados"), "card-body p-0", TablaCuentas);
        AgregarTarjeta(builder, 27, "card mb-3", "card-header", Titulo("Trazabilidad y auditoría"), "card-body p-0", ContenidoAuditoria);
    }

    /// <summary>
    /// Rendered inside the page's card header: the title block on the left and the back button on
    /// the right, spread out by the header's flex classes.
    /// </summary>
    private void EncabezadoPagina(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        AgregarTexto(builder, 1, Typo.h5, "mb-0", b =>
        {
            b.AddContent(0, "Conciliación de compra #");
            b.AddContent(1, Detalle?.FolioOrden);
        });
        AgregarTexto(builder, 2, Typo.body2, "fs--1 text-500 mb-0", b =>
        {
            b.AddContent(0, "Orden vs. recepción neta vs. factura de ");
            b.AddContent(1, Detalle?.Proveedor);
        });
        // The quotation-to-order trail is only rendered once Detalle exists, because it reads
        // several of its fields directly.
        if (Detalle != null)
        {
            AgregarTexto(builder, 3, Typo.body2, "fs--2 text-500 mb-0", b =>
            {
                b.AddContent(0, "Cotización #");
                b.AddContent(1, Detalle.FolioCotizacion);
                if (Detalle.FechaCotizacion.HasValue)
                {
                    b.OpenElement(2, "span");
                    b.AddContent(3, "· ");
                    // The abbreviated month name follows the current culture, unlike Moneda, which
                    // fixes es-MX.
                    b.AddContent(4, Detalle.FechaCotizacion.Value.ToString("dd-MMM-yyyy"));
                    b.CloseElement();
                }
                b.AddContent(5, " → Orden #");
                b.AddContent(6, Detalle.FolioOrden);
                if (Detalle.FechaOrden.HasValue)
                {
                    b.OpenElement(7, "span");
                    b.AddContent(8, "· ");
                    b.AddContent(9, Detalle.FechaOrden.Value.ToString("dd-MMM-yyyy"));
                    b.CloseElement();
                }
            });
        }
        builder.CloseElement();
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "btn btn-falcon-default btn-sm");
        // Volver navigates back to the purchases list without saving anything.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Volver));
        builder.AddMarkupContent(7, "<i class=\"fas fa-arrow-left mr-1\"></i> Compras");
        builder.CloseElement();
    }

    /// <summary>
    /// Inline form for the tolerances; inputs write straight into Configuracion, and nothing
    /// reaches the server until the save button runs GuardarConfiguracion.
    /// </summary>
    private void ContenidoTolerancias(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-row align-items-end");
        AgregarColumna(builder, 2, "col-md-3", "<label class=\"fs--2\">Tolerancia de cantidad</label>",
            b => AgregarEntrada<InputNumber<decimal>, decimal>(b, 0, "form-control form-control-sm",
                Configuracion.ToleranciaCantidad, valor => Configuracion.ToleranciaCantidad = valor, () => Configuracion.ToleranciaCantidad));
        AgregarColumna(builder, 3, "col-md-3", "<label class=\"fs--2\">Tolerancia de monto</label>",
            b => AgregarEntrada<InputNumber<decimal>, decimal>(b, 0, "form-control form-control-sm",
                Configuracion.ToleranciaMonto, valor => Configuracion.ToleranciaMonto = valor, () => Configuracion.ToleranciaMonto));
        AgregarColumna(builder, 4, "col-md-3", "<label class=\"fs--2\">Alerta antes de vencer (días)</label>",
            b => AgregarEntrada<InputNumber<int>, int>(b, 0, "form-control form-control-sm",
                Configuracion.DiasAlertaVencimiento, valor => Configuracion.DiasAlertaVencimiento = valor, () => Configuracion.DiasAlertaVencimiento));
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "col-md-3");
        AgregarBoton(builder, 7, "btn btn-falcon-default btn-sm btn-block", GuardarConfiguracion, "Guardar tolerancias");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void EncabezadoComparacion(RenderTreeBuilder builder)
    {
        AgregarTexto(builder, 0, Typo.h6, "mb-0", "Comparación de tres vías");
        // The button content is passed as markup so the icon element renders, and the button is
        // disabled while Procesando is true like every other action button.
        AgregarBoton(builder, 1, "btn btn-falcon-primary btn-sm", Recalcular, "<i class=\"fas fa-sync-alt mr-1\"></i> Recalcular");
    }

    /// <summary>
    /// Each row compares one order line across ordered, received and invoiced values; the two
    /// header rows must stay in step with the twelve cells per row: 1 + 3 + 3 + 2 + 3 = 12 columns.
    /// </summary>
    private void TablaComparacion(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-responsive");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "table table-sm table-striped mb-0");
        builder.AddMarkupContent(4, "<thead class=\"bg-200 text-900\"><tr><th rowspan=\"2\" class=\"align-middle pl-3\">Producto</th>"
            + "<th colspan=\"3\" class=\"text-center\">Cantidades</th>"
            + "<th colspan=\"3\" class=\"text-center\">Precio unitario</th>"
            + "<th colspan=\"2\" class=\"text-center\">Impuestos</th>"
            + "<th colspan=\"3\" class=\"text-center pr-3\">Totales</th></tr>"
            + "<tr><th class=\"text-right\">Ordenada</th><th class=\"text-right\">Recibida</th><th class=\"text-right\">Facturada</th>"
            + "<th class=\"text-right\">Ordenado</th><th class=\"text-right\">Recibido</th><th class=\"text-right\">Facturado</th>"
            + "<th class=\"text-right\">Orden</th><th class=\"text-right\">Factura</th>"
            + "<th class=\"text-right\">Orden</th><th class=\"text-right\">Recepción</th><th class=\"text-right pr-3\">Factura</th></tr></thead>");
        builder.OpenElement(5, "tbody");
        // Rows reuse the same sequence numbers on every pass, which is how loops are expected to
        // emit frames; rows are matched by position, not by key.
        foreach (var linea in Detalle.Lineas)
        {
            builder.OpenElement(6, "tr");
            AgregarCelda(builder, 7, "pl-3", linea.Producto);
            AgregarCelda(builder, 8, "text-right", Numero(linea.CantidadOrdenada));
            AgregarCelda(builder, 9, "text-right", Numero(linea.CantidadRecibida));
            AgregarCelda(builder, 10, "text-right", Numero(linea.CantidadFacturada));
            AgregarCelda(builder, 11, "text-right", Moneda(linea.PrecioOrdenado));
            AgregarCelda(builder, 12, "text-right", Moneda(linea.PrecioRecibido));
            AgregarCelda(builder, 13, "text-right", Moneda(linea.PrecioFacturado));
            AgregarCelda(builder, 14, "text-right", Moneda(linea.ImpuestoOrdenado));
            AgregarCelda(builder, 15, "text-right", Moneda(linea.ImpuestoFacturado));
            AgregarCelda(builder, 16, "text-right", Moneda(linea.TotalOrdenado));
            AgregarCelda(builder, 17, "text-right", Moneda(linea.TotalRecibido));
            AgregarCelda(builder, 18, "text-right pr-3", Moneda(linea.TotalFacturado));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lists each out-of-tolerance difference with its decision controls, then the manual incident
    /// form, then the approval section; the success alert appears only when the list is empty.
    /// </summary>
    private void ContenidoDiferencias(RenderTreeBuilder builder)
    {
        if (Detalle.Diferencias.Count == 0)
        {
            builder.OpenComponent<Alerta>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Success);
            builder.AddComponentParameter(2, "ChildContent",
                (RenderFragment)(b => b.AddContent(0, "No hay diferencias fuera de tolerancia.")));
            builder.CloseComponent();
        }
        // Each pass gets its own diferencia variable, so the lambdas for the comment input and
        // both buttons always target the difference of their own block.
        foreach (var diferencia in Detalle.Diferencias)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "border rounded p-3 mb-2");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "d-flex justify-content-between");
            builder.OpenElement(7, "div");
            AgregarTexto(builder, 8, Typo.strong, "mb-0", b =>
            {
                b.AddContent(0, diferencia.Tipo);
                b.AddContent(1, " · ");
                b.AddContent(2, diferencia.Producto);
            });
            AgregarTexto(builder, 9, Typo.body2, "fs--1 text-500 mb-1", diferencia.Descripcion);
            builder.CloseElement();
            AgregarChip(builder, 10, ClaseDecision(diferencia.Estado), diferencia.Estado.ToString());
            builder.CloseElement();
            AgregarTexto(builder, 11, Typo.body2, "fs--1 mb-2", b =>
            {
                b.AddContent(0, "Esperado: ");
                b.AddContent(1, Numero(diferencia.CantidadEsperada));
                b.AddContent(2, " / ");
                b.AddContent(3, Moneda(diferencia.MontoEsperado));
                b.AddContent(4, " · Real: ");
                b.AddContent(5, Numero(diferencia.CantidadReal));
                b.AddContent(6, " / ");
                b.AddContent(7, Moneda(diferencia.MontoReal));
            });
            // The comment input uses oninput, so the dictionary is updated on every keystroke and
            // Decidir sees the text even if the field never loses focus.
            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "class", "form-control form-control-sm mb-2");
            builder.AddAttribute(14, "placeholder", "Comentario obligatorio de la decisión");
            builder.AddAttribute(15, "value", ComentarioDiferencia(diferencia.DiferenciaConciliacionCompraId));
            builder.AddAttribute(16, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => ComentariosDiferencias[diferencia.DiferenciaConciliacionCompraId] = e.Value?.ToString()));
            builder.CloseElement();
            AgregarBoton(builder, 17, "btn btn-success btn-sm mr-2",
                () => Decidir(diferencia, EstadoDecisionDiferencia.Aceptada), "Aceptar diferencia");
            builder.AddContent(18, " ");
            AgregarBoton(builder, 19, "btn btn-outline-danger btn-sm",
                () => Decidir(diferencia, EstadoDecisionDiferencia.Rechazada), "Rechazar");
            builder.CloseElement();
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "border rounded p-3 mt-3");
        AgregarTexto(builder, 22, Typo.strong, "mb-2", "Nueva incidencia manual");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "form-row mb-2");
        // The type select lists every value of TipoDiferenciaCompra in enum order, with the enum
        // name as both value and text.
        AgregarColumna(builder, 25, "col-md-4", "<label class=\"fs--2\">Tipo</label>",
            b => AgregarEntrada<InputSelect<TipoDiferenciaCompra>, TipoDiferenciaCompra>(b, 0, "form-control form-control-sm",
                NuevaIncidencia.Tipo, valor => NuevaIncidencia.Tipo = valor, () => NuevaIncidencia.Tipo, opciones =>
                {
                    foreach (var tipo in Enum.GetValues<TipoDiferenciaCompra>())
                    {
                        opciones.OpenElement(0, "option");
                        opciones.AddAttribute(1, "value", tipo);
                        opciones.AddContent(2, tipo);
                        opciones.CloseElement();
                    }
                }));
        // The product select offers a general option plus one option per order line that has a
        // ProductoId, writing into the nullable NuevaIncidencia.ProductoId.
        AgregarColumna(builder, 26, "col-md-8", "<label class=\"fs--2\">Producto (opcional)</label>",
            b => AgregarEntrada<InputSelect<Guid?>, Guid?>(b, 0, "form-control form-control-sm",
                NuevaIncidencia.ProductoId, valor => NuevaIncidencia.ProductoId = valor, () => NuevaIncidencia.ProductoId, opciones =>
                {
                    // The option with an empty value stands for a general incident with no
                    // product.
                    opciones.AddMarkupContent(0, "<option value>Incidencia general</option>");
                    foreach (var linea in Detalle.Lineas.Where(x => x.ProductoId != Guid.Empty))
                    {
                        opciones.OpenElement(1, "option");
                        opciones.AddAttribute(2, "value", linea.ProductoId);
                        opciones.AddContent(3, linea.Producto);
                        opciones.CloseElement();
                    }
                }));
        builder.CloseElement();
        AgregarCampoTexto(builder, 27, "textarea", "form-control form-control-sm mb-2", NuevaIncidencia.Comentario,
            valor => NuevaIncidencia.Comentario = valor, "Daño, faltante, sobrante o diferencia de precio");
        AgregarBoton(builder, 28, "btn btn-falcon-warning btn-sm", RegistrarIncidencia, "Registrar incidencia");
        builder.CloseElement();

        // One comment box serves both approval and rejection; both actions refuse an empty
        // comment.
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "border-top pt-3 mt-3");
        builder.AddMarkupContent(31, "<label>Comentario de aprobación</label>");
        AgregarCampoTexto(builder, 32, "textarea", "form-control mb-2", ComentarioAprobacion, valor => ComentarioAprobacion = valor);
        AgregarBoton(builder, 33, "btn btn-primary", Aprobar,
            "<i class=\"fas fa-check mr-1\"></i> Aprobar y generar cuenta por pagar");
        builder.AddContent(34, " ");
        AgregarBoton(builder, 35, "btn btn-outline-danger ml-2", RechazarConciliacion, "Rechazar conciliación");
        builder.CloseElement();
    }

    /// <summary>
    /// Invoice form built from Factura as PrepararCapturas left it; below the button it lists the
    /// invoices already registered for the order.
    /// </summary>
    private void ContenidoFactura(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-row");
        AgregarColumna(builder, 2, "form-group col-5", "<label>UUID CFDI</label>",
            b => AgregarCampoTexto(b, 0, "input", "form-control form-control-sm", Factura.UuidCfdi, valor => Factura.UuidCfdi = valor));
        AgregarColumna(builder, 3, "form-group col-3", "<label>Serie</label>",
            b => AgregarCampoTexto(b, 0, "input", "form-control form-control-sm", Factura.Serie, valor => Factura.Serie = valor));
        AgregarColumna(builder, 4, "form-group col-4", "<label>Folio</label>",
            b => AgregarCampoTexto(b, 0, "input", "form-control form-control-sm", Factura.Folio, valor => Factura.Folio = valor));
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "form-row");
        AgregarColumna(builder, 7, "form-group col-6", "<label>Emisión</label>",
            b => AgregarEntrada<InputDate<DateTime>, DateTime>(b, 0, "form-control form-control-sm",
                Factura.FechaEmision, valor => Factura.FechaEmision = valor, () => Factura.FechaEmision));
        AgregarColumna(builder, 8, "form-group col-6", "<label>Vencimiento</label>",
            b => AgregarEntrada<InputDate<DateTime>, DateTime>(b, 0, "form-control form-control-sm",
                Factura.FechaVencimiento, valor => Factura.FechaVencimiento = valor, () => Factura.FechaVencimiento));
        builder.CloseElement();

        // Each line's inputs bind straight to the line object in Factura.Lineas, so edits change
        // what RegistrarFactura sums; the form has no control to add or remove lines.
        foreach (var linea in Factura.Lineas)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "border rounded p-2 mb-2");
            AgregarTexto(builder, 11, Typo.body2, "fs--1 mb-1", linea.Descripcion);
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "form-row");
            AgregarColumna(builder, 14, "col", "<label class=\"fs--2\">Cantidad</label>",
                b => AgregarEntrada<InputNumber<decimal>, decimal>(b, 0, "form-control form-control-sm",
                    linea.Cantidad, valor => linea.Cantidad = valor, () => linea.Cantidad));
            AgregarColumna(builder, 15, "col", "<label class=\"fs--2\">Precio</label>",
                b => AgregarEntrada<InputNumber<decimal>, decimal>(b, 0, "form-control form-control-sm",
                    linea.PrecioUnitario, valor => linea.PrecioUnitario = valor, () => linea.PrecioUnitario));
            AgregarColumna(builder, 16, "col", "<label class=\"fs--2\">Impuesto</label>",
                b => AgregarEntrada<InputNumber<decimal>, decimal>(b, 0, "form-control form-control-sm",
                    linea.ImporteImpuestos, valor => linea.ImporteImpuestos = valor, () => linea.ImporteImpuestos));
            builder.CloseElement();
            builder.CloseElement();
        }

        AgregarBoton(builder, 17, "btn btn-falcon-primary btn-sm btn-block", RegistrarFactura, "Registrar factura y conciliar");

        // Read-only list of invoices already on the server, each with folio, state and total.
        if (Detalle.Facturas.Count > 0)
        {
            builder.AddMarkupContent(18, "<hr>");
            foreach (var factura in Detalle.Facturas)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "d-flex justify-content-between fs--1 mb-1");
                builder.OpenElement(21, "span");
                builder.AddContent(22, factura.Folio);
                builder.AddContent(23, " · ");
                builder.AddContent(24, factura.Estado);
                builder.CloseElement();
                builder.OpenElement(25, "strong");
                builder.AddContent(26, Moneda(factura.Total));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }

    /// <summary>
    /// Payment form; the amount, reference and comment bind to Pago, and the target account is
    /// CuentaPagoId.
    /// </summary>
    private void ContenidoPago(RenderTreeBuilder builder)
    {
        // The account selector appears only with more than one account; with exactly one, the
        // account chosen by PrepararCapturas is used without showing a choice.
        if (Detalle.CuentasPorPagar.Count > 1)
        {
            builder.AddMarkupContent(0, "<label>Cuenta / factura</label>");
            builder.OpenElement(1, "select");
            builder.AddAttribute(2, "class", "form-control mb-2");
            builder.AddAttribute(3, "value", BindConverter.FormatValue<Guid?>(CuentaPagoId));
            // CreateBinder parses the chosen option's value into a Guid?, and the amount is then
            // reset to that account's balance.
            builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, valor =>
            {
                CuentaPagoId = valor;
                ActualizarSaldoPago();
            }, CuentaPagoId));
            builder.SetUpdatesAttributeName("value");
            // Only accounts with a positive balance are offered as payment targets.
            foreach (var cuenta in Detalle.CuentasPorPagar.Where(x => x.Saldo > 0))
            {
                builder.OpenElement(5, "option");
                builder.AddAttribute(6, "value", cuenta.CuentasPorPagarId);
                builder.AddContent(7, cuenta.FacturaFolio);
                builder.AddContent(8, " · saldo ");
                builder.AddContent(9, Moneda(cuenta.Saldo));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(10, "label");
        builder.AddContent(11, "Importe (saldo ");
        builder.AddContent(12, Moneda(SaldoCuentaSeleccionada));
        builder.AddContent(13, ")");
        builder.CloseElement();
        AgregarEntrada<InputNumber<decimal>, decimal>(builder, 14, "form-control mb-2",
            Pago.Importe, valor => Pago.Importe = valor, () => Pago.Importe);
        builder.AddMarkupContent(15, "<label>Referencia</label>");
        AgregarCampoTexto(builder, 16, "input", "form-control mb-2", Pago.Referencia, valor => Pago.Referencia = valor);
        builder.AddMarkupContent(17, "<label>Comentario</label>");
        AgregarCampoTexto(builder, 18, "textarea", "form-control mb-2", Pago.Comentario, valor => Pago.Comentario = valor);
        AgregarBoton(builder, 19, "btn btn-success btn-block", RegistrarPago, "Registrar pago");
    }

    /// <summary>
    /// Return form: pick the outgoing container, give a reason, then a quantity, cost and optional
    /// lot or serial per received product.
    /// </summary>
    private void ContenidoDevolucion(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<label>Contenedor de salida</label>");
        builder.OpenElement(1, "select");
        builder.AddAttribute(2, "class", "form-control mb-2");
        builder.AddAttribute(3, "value", BindConverter.FormatValue<Guid>(Devolucion.ContenedorId));
        // The container choice is stored in Devolucion.ContenedorId, which also narrows the lot
        // lists rendered below on the next render.
        builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder<Guid>(this,
            valor => Devolucion.ContenedorId = valor, Devolucion.ContenedorId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(5, "option");
        builder.AddAttribute(6, "value", Guid.Empty);
        builder.AddContent(7, "Seleccione...");
        builder.CloseElement();
        foreach (var contenedor in Contenedores)
        {
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", contenedor.ContenedorId);
            builder.AddContent(10, contenedor.Almacen?.Nombre);
            builder.AddContent(11, " · ");
            builder.AddContent(12, contenedor.Nombre);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(13, "<label>Motivo</label>");
        AgregarCampoTexto(builder, 14, "textarea", "form-control mb-2", Devolucion.Motivo, valor => Devolucion.Motivo = valor);

        // One block per line prepared by PrepararCapturas; the quantity input starts at whatever
        // value the DTO holds when it is created.
        foreach (var linea in Devolucion.Lineas)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "form-row align-items-end mb-2");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col");
            builder.OpenElement(19, "label");
            builder.AddAttribute(20, "class", "fs--2");
            builder.AddContent(21, NombreProducto(linea.ProductoId));
            builder.CloseElement();
            AgregarEntrada<InputNumber<decimal>, decimal>(builder, 22, "form-control form-control-sm",
                linea.Cantidad, valor => linea.Cantidad = valor, () => linea.Cantidad);
            builder.CloseElement();
            AgregarColumna(builder, 23, "col-4", "<label class=\"fs--2\">Costo</label>",
                b => AgregarEntrada<InputNumber<decimal>, decimal>(b, 0, "form-control form-control-sm",
                    linea.CostoUnitario, valor => linea.CostoUnitario = valor, () => linea.CostoUnitario));
            builder.CloseElement();

            // Lots are limited to this line's product and, once a container is chosen, to that
            // container; before a choice every lot of the product is listed.
            var lotes = Detalle.LotesDisponibles
                .Where(x => x.ProductoId == linea.ProductoId
                    && (Devolucion.ContenedorId == Guid.Empty || x.ContenedorId == Devolucion.ContenedorId))
                .ToList();
            // When no lot matches, no selector is rendered and the line keeps whatever
            // LoteSerialId it already had.
            if (lotes.Count > 0)
            {
                builder.OpenElement(24, "select");
                builder.AddAttribute(25, "class", "form-control form-control-sm mb-2");
                builder.AddAttribute(26, "value", BindConverter.FormatValue<Guid?>(linea.LoteSerialId));
                builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this,
                    valor => linea.LoteSerialId = valor, linea.LoteSerialId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(28, "option");
                // The placeholder option carries an empty value attribute, so choosing it clears
                // the line's LoteSerialId through the nullable binder.
                builder.AddAttribute(29, "value");
                builder.AddContent(30, "Seleccione lote/serie...");
                builder.CloseElement();
                foreach (var lote in lotes)
                {
                    builder.OpenElement(31, "option");
                    builder.AddAttribute(32, "value", lote.LoteSerialId);
                    builder.AddContent(33, lote.Codigo);
                    builder.AddContent(34, " · ");
                    builder.AddContent(35, Numero(lote.Disponible));
                    builder.AddContent(36, " disponible(s)");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        AgregarBoton(builder, 37, "btn btn-outline-warning btn-block", RegistrarDevolucion, "Registrar devolución");
    }

    /// <summary>
    /// One row per account payable, with its payments nested in the last cell; rendered only when
    /// BuildRenderTree found at least one account.
    /// </summary>
    private void TablaCuentas(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-responsive");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "table table-sm mb-0");
        builder.AddMarkupContent(4, "<thead><tr><th class=\"pl-3\">Factura</th><th>Vencimiento</th>"
            + "<th class=\"text-right\">Importe</th><th class=\"text-right\">Saldo</th>"
            + "<th>Estado</th><th class=\"pr-3\">Pagos</th></tr></thead>");
        builder.OpenElement(5, "tbody");
        foreach (var cuenta in Detalle.CuentasPorPagar)
        {
            builder.OpenElement(6, "tr");
            AgregarCelda(builder, 7, "pl-3", cuenta.FacturaFolio);
            // An account without a due date gets an empty cell.
            AgregarCelda(builder, 8, null, cuenta.FechaVencimiento?.ToString("dd-MMM-yyyy"));
            AgregarCelda(builder, 9, "text-right", Moneda(cuenta.Importe));
            AgregarCelda(builder, 10, "text-right", Moneda(cuenta.Saldo));
            builder.OpenElement(11, "td");
            AgregarChip(builder, 12, ClaseEstado(cuenta.Estado), TextoEstado(cuenta.Estado));
            builder.CloseElement();
            builder.OpenElement(13, "td");
            builder.AddAttribute(14, "class", "pr-3");
            // Accounts with no payments show a muted placeholder instead of an empty cell.
            if (cuenta.Pagos.Count == 0)
            {
                builder.AddMarkupContent(15, "<span class=\"text-500\">Sin pagos</span>");
            }
            else
            {
                foreach (var pago in cuenta.Pagos)
                {
                    builder.OpenElement(16, "div");
                    builder.AddAttribute(17, "class", "mb-1");
                    builder.OpenElement(18, "strong");
                    builder.AddContent(19, pago.Fecha.ToString("dd-MMM-yyyy"));
                    builder.AddContent(20, " · ");
                    builder.AddContent(21, Moneda(pago.Importe));
                    builder.CloseElement();
                    // The reference segment is skipped when it is blank, so no dangling separator
                    // is shown.
                    if (!string.IsNullOrWhiteSpace(pago.Referencia))
                    {
                        builder.OpenElement(22, "span");
                        builder.AddAttribute(23, "class", "text-500");
                        builder.AddContent(24, " · ");
                        builder.AddContent(25, pago.Referencia);
                        builder.CloseElement();
                    }
                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "fs--2 text-500");
                    builder.AddContent(28, pago.Comentario);
                    builder.AddContent(29, " · ");
                    builder.AddContent(30, pago.UsuarioId);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Two views of history: the operational events as a vertical timeline with state changes, then
    /// the audit records as a table with user and comment.
    /// </summary>
    private void ContenidoAuditoria(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "px-3 pt-3");
        AgregarTexto(builder, 2, Typo.strong, "mb-2", "Flujo operativo");
        foreach (var evento in Detalle.EventosOperativos)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "border-left border-2 pl-3 pb-2 fs--1");
            builder.OpenElement(5, "strong");
            builder.AddContent(6, evento.Fecha.ToString("dd-MMM-yyyy HH:mm"));
            builder.AddContent(7, " · ");
            builder.AddContent(8, evento.Tipo);
            builder.CloseElement();
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "text-500");
            builder.AddContent(11, evento.EstadoAnterior);
            builder.AddContent(12, " → ");
            builder.AddContent(13, evento.EstadoNuevo);
            builder.CloseElement();
            builder.OpenElement(14, "div");
            builder.AddContent(15, evento.Comentario);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(16, "<hr class=\"mb-0\">");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "table-responsive");
        builder.OpenElement(19, "table");
        builder.AddAttribute(20, "class", "table table-sm mb-0");
        builder.AddMarkupContent(21, "<thead><tr><th class=\"pl-3\">Fecha</th><th>Acción</th><th>Cambio</th>"
            + "<th>Usuario</th><th class=\"pr-3\">Comentario</th></tr></thead>");
        builder.OpenElement(22, "tbody");
        foreach (var registro in Detalle.Auditoria)
        {
            builder.OpenElement(23, "tr");
            AgregarCelda(builder, 24, "pl-3", registro.Fecha.ToString("dd-MMM-yyyy HH:mm"));
            builder.OpenElement(25, "td");
            builder.AddContent(26, registro.Accion);
            builder.CloseElement();
            builder.OpenElement(27, "td");
            builder.AddContent(28, registro.EstadoAnterior);
            builder.AddContent(29, " → ");
            builder.AddContent(30, registro.EstadoNuevo);
            builder.CloseElement();
            AgregarCelda(builder, 31, null, registro.UsuarioId);
            AgregarCelda(builder, 32, "pr-3", registro.Comentario);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the standard small heading used as the header of most cards.
    /// </summary>
    private static RenderFragment Titulo(string texto) => b => AgregarTexto(b, 0, Typo.h6, "mb-0", texto);

    /// <summary>
    /// Wraps content in the Card component inside its own region. Header and body are each optional
    /// and are emitted only when their fragment is not null.
    /// </summary>
    private static void AgregarTarjeta(RenderTreeBuilder builder, int secuencia, string clase,
        string claseCabecera, RenderFragment cabecera, string claseContenido, RenderFragment contenido)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", clase);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b =>
        {
            if (cabecera != null)
            {
                b.OpenComponent<CardCabecera>(0);
                b.AddComponentParameter(1, "Class", claseCabecera);
                b.AddComponentParameter(2, "ChildContent", cabecera);
                b.CloseComponent();
            }
            if (contenido != null)
            {
                // The body keeps sequence 3 even when the header block is skipped, so its frames
                // line up across renders.
                b.OpenComponent<CardContenido>(3);
                b.AddComponentParameter(4, "Class", claseContenido);
                b.AddComponentParameter(5, "ChildContent", contenido);
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Places a card in a responsive grid column, six per row on large screens and two on small
    /// ones, with a muted caption above the value fragment.
    /// </summary>
    private static void AgregarIndicador(RenderTreeBuilder builder, int secuencia, string titulo, RenderFragment valor)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-6 col-lg-2 mb-2");
        AgregarTarjeta(builder, 2, "card h-100", null, null, "card-body py-3", b =>
        {
            AgregarTexto(b, 0, Typo.body2, "fs--2 text-500 mb-1", titulo);
            b.AddContent(1, valor);
        });
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps content in the Texto component with the given typography and classes, inside its own
    /// region.
    /// </summary>
    private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, RenderFragment contenido)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Texto>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "Class", clase);
        builder.AddComponentParameter(3, "ChildContent", contenido);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Convenience overload that turns plain text into a fragment for the overload above.
    /// </summary>
    private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, string texto)
    {
        AgregarTexto(builder, secuencia, typo, clase, b => b.AddContent(0, texto));
    }

    /// <summary>
    /// Renders a Chips badge; callers pass the classes from ClaseEstado or ClaseDecision along with
    /// the text.
    /// </summary>
    private static void AgregarChip(RenderTreeBuilder builder, int secuencia, string clase, string texto)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Chips>(0);
        builder.AddComponentParameter(1, "Class", clase);
        builder.AddComponentParameter(2, "Text", texto);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits one table cell; the class attribute is left out entirely when clase is null rather
    /// than rendered empty.
    /// </summary>
    private static void AgregarCelda(RenderTreeBuilder builder, int secuencia, string clase, string texto)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "td");
        if (clase != null)
            builder.AddAttribute(1, "class", clase);
        builder.AddContent(2, texto);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The label is inserted as raw markup; every caller here passes a constant label string.
    /// </summary>
    private static void AgregarColumna(RenderTreeBuilder builder, int secuencia, string clase, string etiqueta, RenderFragment campo)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", clase);
        builder.AddMarkupContent(2, etiqueta);
        builder.AddContent(3, campo);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Instance method because every button must read Procesando for its disabled state and bind
    /// the click to this component. The content is inserted as markup so icon elements can be
    /// included.
    /// </summary>
    private void AgregarBoton(RenderTreeBuilder builder, int secuencia, string clase, Func<Task> accion, string contenido)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", clase);
        builder.AddAttribute(2, "disabled", Procesando);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, accion));
        builder.AddMarkupContent(4, contenido);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Plain input or textarea bound through onchange, so the value is written back when the field
    /// changes and loses focus, not on each keystroke; textareas get two rows.
    /// </summary>
    private void AgregarCampoTexto(RenderTreeBuilder builder, int secuencia, string elemento, string clase,
        string valor, Action<string> asignar, string placeholder = null)
    {
        builder.OpenRegion(secuencia);
        builder.OpenElement(0, elemento);
        builder.AddAttribute(1, "class", clase);
        if (elemento == "textarea")
            builder.AddAttribute(2, "rows", "2");
        if (placeholder != null)
            builder.AddAttribute(3, "placeholder", placeholder);
        builder.AddAttribute(4, "value", valor);
        builder.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Binds an input component by hand through its Value, ValueChanged and ValueExpression
    /// parameters; asignar writes the new value back to the model, and options becomes ChildContent
    /// for selects.
    /// </summary>
    private void AgregarEntrada<TComponente, TValor>(RenderTreeBuilder builder, int secuencia, string clase,
        TValor valor, Action<TValor> asignar, Expression<Func<TValor>> expresion, RenderFragment opciones = null)
        where TComponente : IComponent
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<TComponente>(0);
        builder.AddAttribute(1, "class", clase);
        builder.AddComponentParameter(2, "Value", valor);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create(this, asignar));
        builder.AddComponentParameter(4, "ValueExpression", expresion);
        if (opciones != null)
            builder.AddComponentParameter(5, "ChildContent", opciones);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
