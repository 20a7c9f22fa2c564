/*
 * Renders an admin-only form for recording an outgoing payment, loads its three option lists from
 * the web API, and posts the filled-in payment when the user saves. OnInitializedAsync fills the
 * supplier/client, bank-account and payment-method lists, then clears Cargando so BuildRenderTree
 * swaps the spinner for the form. The inputs write into the selection properties, Importe and the
 * shared pago instance. Guardar checks those values, copies them onto pago, sends it to the API,
 * and then either reports the error and re-enables saving or navigates to the banks overview.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using Componentes = Brimezo.Client.BrimezoBlazor.Componentes;

namespace Brimezo.Client.Pages.cuentas;

/// <summary>
/// Only users in the admin role may open this page, at the route given below.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/formulario-cuentas-pagos")]
public class Formulario_cuentas_pagos : ComponentBase
{
    [Inject] private NavigationManager navigationManager { get; set; } = null!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;

    /// <summary>
    /// Shared model bound to the EditForm and posted by Guardar; it is fixed as an outgoing
    /// (Egreso) payment, and its detail list is rebuilt on every save.
    /// </summary>
    private Pago pago = new()
    {
        EfectoDelPago = EfectoDelPago.haber,
        DetalledePagos = []
    };

    /// <summary>
    /// Held apart from pago because the amount is sent as the single detail line built in Guardar;
    /// it starts at 0, so an untouched field fails the greater-than-zero check.
    /// </summary>
    private decimal Importe { get; set; }
    /// <summary>
    /// Starts true so the first render shows only the spinner until the three lists have arrived.
    /// </summary>
    private bool Cargando { get; set; } = true;
    /// <summary>
    /// True only while the post is in flight; it disables the save button and changes its label.
    /// </summary>
    private bool Guardando { get; set; }

    private List<Cliente> ListaClientes { get; set; } = [];
    private List<CuentasBancarias> ListaCuentasBancarias { get; set; } = [];
    private List<FormadePago> ListaFormasPago { get; set; } = [];

    /// <summary>
    /// The three selections start empty and change only through the Select2 ValueChanged callbacks;
    /// Guardar requires the first two and treats the payment method as optional.
    /// </summary>
    private Cliente? ClienteSeleccionado { get; set; } = null;
    private CuentasBancarias? CuentaSeleccionada { get; set; } = null;
    private FormadePago? FormaSeleccionada { get; set; } = null;

    /// <summary>
    /// Builds the markup by hand; each sequence number must stay fixed for its position, because
    /// the renderer compares these numbers to diff one render against the next.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.AddMarkupContent(2, "<div class=\"card-header\"><div class=\"row\"><div class=\"col\"><h5 class=\"mb-0\">Cuentas por Pagar</h5></div></div></div>\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body border-top");
        // During loading the body shows only the spinner, but the footer below is still rendered;
        // a save click at that point stops at the first check in Guardar, since nothing is
        // selected yet.
        if (Cargando)
        {
            builder.OpenComponent<Componentes.BarraProgresiva.BarraProgresivaCircular>(5);
            builder.AddComponentParameter(6, "IsLoading", true);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<EditForm>(7);
            builder.AddComponentParameter(8, "Model", pago);
            // The form's valid-submit callback goes to the same Guardar that the footer button
            // calls.
            builder.AddComponentParameter(9, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Guardar));
            // The EditContext argument is not used; the inner builder renders the fields inside
            // the form.
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment<EditContext>)(context => formulario =>
            {
                // Checks pago's data annotations inside the form; the footer button calls Guardar
                // directly, so Guardar's own checks run either way.
                formulario.OpenComponent<DataAnnotationsValidator>(11);
                formulario.CloseComponent();
                formulario.AddMarkupContent(12, "\n                ");

                formulario.OpenElement(13, "div");
                formulario.AddAttribute(14, "class", "form-row");

                formulario.OpenElement(15, "div");
                formulario.AddAttribute(16, "class", "col-sm-3");
                formulario.OpenElement(17, "div");
                formulario.AddAttribute(18, "class", "form-group");
                formulario.OpenComponent<Componentes.Input.InputLabel>(19);
                formulario.AddComponentParameter(20, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(21, "Proveedor / Cliente")));
                formulario.CloseComponent();
                // With no clients loaded (an empty list, or a failed request), only the label is
                // shown and ClienteSeleccionado stays null; a null list also fails this test,
                // because a null count is not greater than zero.
                if (ListaClientes?.Count > 0)
                {
                    formulario.OpenComponent<Select2<Cliente>>(22);
                    formulario.AddComponentParameter(23, "Placeholder", "Seleccionar");
                    formulario.AddComponentParameter(24, "Id", "select-proveedor");
                    formulario.AddComponentParameter(25, "Data", ListaClientes);
                    formulario.AddComponentParameter(26, "TextExpression", new Func<Cliente, string>(item => item.Nombre));
                    // The expression points at the property the selection feeds, and Value with
                    // ValueChanged keep the dropdown and ClienteSeleccionado in step.
                    formulario.AddComponentParameter(27, "ValueExpression", (System.Linq.Expressions.Expression<Func<Cliente?>>)(() => ClienteSeleccionado));
                    formulario.AddComponentParameter(28, "Value", ClienteSeleccionado);
                    formulario.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, item => ClienteSeleccionado = item));
                    formulario.CloseComponent();
                }
                formulario.CloseElement();
                formulario.CloseElement();
                formulario.AddMarkupContent(30, "\n                    ");

                formulario.OpenElement(31, "div");
                formulario.AddAttribute(32, "class", "col-sm-3");
                formulario.OpenElement(33, "div");
                formulario.AddAttribute(34, "class", "form-group");
                formulario.OpenComponent<Componentes.Input.InputLabel>(35);
                formulario.AddComponentParameter(36, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(37, "Cuenta Bancaria")));
                formulario.CloseComponent();
                if (ListaCuentasBancarias?.Count > 0)
                {
                    formulario.OpenComponent<Select2<CuentasBancarias>>(38);
                    formulario.AddComponentParameter(39, "Placeholder", "Seleccionar");
                    formulario.AddComponentParameter(40, "Id", "select-cuenta");
                    formulario.AddComponentParameter(41, "Data", ListaCuentasBancarias);
                    formulario.AddComponentParameter(42, "TextExpression", new Func<CuentasBancarias, string>(item => item.Nombre));
                    // The chosen account also supplies the bank: Guardar copies BancosId and
                    // Bancos from it, so the bank is never picked separately.
                    formulario.AddComponentParameter(43, "ValueExpression", (System.Linq.Expressions.Expression<Func<CuentasBancarias?>>)(() => CuentaSeleccionada));
                    formulario.AddComponentParameter(44, "Value", CuentaSeleccionada);
                    formulario.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<CuentasBancarias>(this, item => CuentaSeleccionada = item));
                    formulario.CloseComponent();
                }
                formulario.CloseElement();
                formulario.CloseElement();
                formulario.AddMarkupContent(46, "\n                    ");

                formulario.OpenElement(47, "div");
                formulario.AddAttribute(48, "class", "col-sm-3");
                formulario.OpenElement(49, "div");
                formulario.AddAttribute(50, "class", "form-group");
                formulario.OpenComponent<Componentes.Input.InputLabel>(51);
                formulario.AddComponentParameter(52, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(53, "Forma de Pago")));
                formulario.CloseComponent();
                // The payment method is optional; if this list is empty or nothing is chosen, pago
                // keeps its own payment-method values when it is saved.
                if (ListaFormasPago?.Count > 0)
                {
                    formulario.OpenComponent<Select2<FormadePago>>(54);
                    formulario.AddComponentParameter(55, "Placeholder", "Seleccionar");
                    formulario.AddComponentParameter(56, "Id", "select-forma");
                    formulario.AddComponentParameter(57, "Data", ListaFormasPago);
                    formulario.AddComponentParameter(58, "TextExpression", new Func<FormadePago, string>(item => item.Descripcion));
                    formulario.AddComponentParameter(59, "ValueExpression", (System.Linq.Expressions.Expression<Func<FormadePago?>>)(() => FormaSeleccionada));
                    formulario.AddComponentParameter(60, "Value", FormaSeleccionada);
                    formulario.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<FormadePago>(this, item => FormaSeleccionada = item));
                    formulario.CloseComponent();
                }
                formulario.CloseElement();
                formulario.CloseElement();
                formulario.AddMarkupContent(62, "\n                    ");

                formulario.OpenElement(63, "div");
                formulario.AddAttribute(64, "class", "col-sm-3");
                formulario.OpenElement(65, "div");
                formulario.AddAttribute(66, "class", "form-group");
                formulario.OpenComponent<Componentes.Input.InputLabel>(67);
                formulario.AddComponentParameter(68, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(69, "Fecha")));
                formulario.CloseComponent();
                formulario.AddMarkupContent(70, "\n                            ");
                // Binds straight to pago.FechaPago as a nullable date; Guardar does not require
                // it.
                formulario.OpenComponent<InputDate<DateTime?>>(71);
                formulario.AddComponentParameter(72, "class", "form-control");
                formulario.AddComponentParameter(73, "Value", pago.FechaPago);
                // Blazor input components need ValueExpression, so each input here passes one
                // along with its Value and ValueChanged pair.
                formulario.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, valor => pago.FechaPago = valor));
                formulario.AddComponentParameter(75, "ValueExpression", (System.Linq.Expressions.Expression<Func<DateTime?>>)(() => pago.FechaPago));
                formulario.CloseComponent();
                formulario.CloseElement();
                formulario.CloseElement();
                formulario.AddMarkupContent(76, "\n                    ");

                formulario.OpenElement(77, "div");
                formulario.AddAttribute(78, "class", "col-sm-3");
                formulario.OpenElement(79, "div");
                formulario.AddAttribute(80, "class", "form-group");
                formulario.OpenComponent<Componentes.Input.InputLabel>(81);
                formulario.AddComponentParameter(82, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(83, "Importe")));
                formulario.CloseComponent();
                formulario.AddMarkupContent(84, "\n                            ");
                // Writes into Importe rather than pago; for example, 1500.50 entered here becomes
                // one detail line with ImportePagado 1500.50.
                formulario.OpenComponent<InputNumber<decimal>>(85);
                formulario.AddComponentParameter(86, "class", "form-control");
                formulario.AddComponentParameter(87, "placeholder", "Importe");
                formulario.AddComponentParameter(88, "Value", Importe);
                formulario.AddComponentParameter(89, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => Importe = valor));
                formulario.AddComponentParameter(90, "ValueExpression", (System.Linq.Expressions.Expression<Func<decimal>>)(() => Importe));
                formulario.CloseComponent();
                formulario.CloseElement();
                formulario.CloseElement();
                formulario.AddMarkupContent(91, "\n                    ");

                formulario.OpenElement(92, "div");
                formulario.AddAttribute(93, "class", "col-sm-6");
                formulario.OpenElement(94, "div");
                formulario.AddAttribute(95, "class", "form-group");
                formulario.OpenComponent<Componentes.Input.InputLabel>(96);
                formulario.AddComponentParameter(97, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddMarkupContent(98, "Descripción")));
                formulario.CloseComponent();
                formulario.AddMarkupContent(99, "\n                            ");
                formulario.OpenComponent<InputTextArea>(100);
                formulario.AddComponentParameter(101, "class", "form-control");
                formulario.AddComponentParameter(102, "rows", "1");
                formulario.AddComponentParameter(103, "Value", pago.Comentarios);
                // The description is stored in pago.Comentarios.
                formulario.AddComponentParameter(104, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => pago.Comentarios = valor));
                formulario.AddComponentParameter(105, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => pago.Comentarios));
                formulario.CloseComponent();
                formulario.CloseElement();
                formulario.CloseElement();

                formulario.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(106, "\n    ");

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "card-footer border-top text-right");
        // The save button sits outside the EditForm and calls Guardar through its click callback.
        builder.OpenComponent<Componentes.Boton.Boton>(109);
        builder.AddComponentParameter(110, "Class", "btn btn-falcon-default btn-sm mr-2");
        builder.AddComponentParameter(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
        // Disabling while Guardando is true stops the same payment from being posted again while a
        // request is still pending.
        builder.AddComponentParameter(112, "Disabled", Guardando);
        builder.AddComponentParameter(113, "ChildContent", (RenderFragment)(contenido =>
        {
            contenido.OpenComponent<Componentes.Icono.Icono>(114);
            contenido.AddComponentParameter(115, "Icon", "fas fa-check fs--2 mr-1");
            contenido.CloseComponent();
            contenido.AddContent(116, Guardando ? "Guardando..." : "Guardar");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(117, "\n        ");
        builder.OpenComponent<Componentes.Enlace.Enlace>(118);
        builder.AddComponentParameter(119, "Class", "btn btn-falcon-default btn-sm");
        // Cancel goes to the same relative route that Guardar opens after a successful save.
        builder.AddComponentParameter(120, "Href", "indice-bancos");
        builder.AddComponentParameter(121, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(122, "Cancelar")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs once when the component starts; Cargando is cleared only after all three requests have
    /// finished.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The three requests start together and run at the same time, rather than waiting on each
        // other one by one.
        var taskClientes = repositorio.Get<List<Cliente>>("api/Cliente");
        var taskCuentas = repositorio.Get<List<CuentasBancarias>>("api/CuentasBancarias/ListaCuentasBancarias");
        var taskFormas = repositorio.Get<List<FormadePago>>("api/Sat/Formadepago");

        // Once WhenAll completes, each await below returns a result that is already finished.
        await Task.WhenAll(taskClientes, taskCuentas, taskFormas);

        var resClientes = await taskClientes;
        // A failed or empty response leaves that list as its initial empty list, so its dropdown
        // is simply not rendered.
        if (!resClientes.Error && resClientes.Response is not null)
            ListaClientes = resClientes.Response;

        var resCuentas = await taskCuentas;
        if (!resCuentas.Error && resCuentas.Response is not null)
            ListaCuentasBancarias = resCuentas.Response;

        var resFormas = await taskFormas;
        if (!resFormas.Error && resFormas.Response is not null)
            ListaFormasPago = resFormas.Response;

        Cargando = false;
    }

    /// <summary>
    /// Checks that a client, an account and a positive amount are set, copies the choices onto
    /// pago, and posts it to api/Pagos; each failed check shows a message and returns before
    /// anything is sent.
    /// </summary>
    private async Task Guardar()
    {
        if (ClienteSeleccionado is null)
        {
            await mostrarMensajes.MostrarMensajeError("Selecciona un proveedor o cliente.");
            return;
        }

        if (CuentaSeleccionada is null)
        {
            await mostrarMensajes.MostrarMensajeError("Selecciona una cuenta bancaria.");
            return;
        }

        // Zero and negative amounts are refused; for example, -20 or the untouched default of 0
        // both stop here.
        if (Importe <= 0)
        {
            await mostrarMensajes.MostrarMensajeError("El importe debe ser mayor a cero.");
            return;
        }

        // Set only after the checks pass, so a refused entry never leaves the button disabled; the
        // framework re-renders at the next await, which shows the disabled button.
        Guardando = true;

        // Both the key and the object are copied for each choice, so pago carries the full related
        // entities as well as their ids.
        pago.ClienteId = ClienteSeleccionado.ClienteId;
        pago.Cliente = ClienteSeleccionado;
        pago.CuentasBancariasId = CuentaSeleccionada.CuentasBancariasId;
        pago.CuentasBancarias = CuentaSeleccionada;
        pago.BancosId = CuentaSeleccionada.BancosId;
        pago.Bancos = CuentaSeleccionada.Bancos;
        pago.MonedaId = CuentaSeleccionada.MonedaId;
        pago.Moneda = CuentaSeleccionada.Moneda;

        // With no payment method chosen, these fields are left as they are, including values set
        // by an earlier attempt on this form.
        if (FormaSeleccionada is not null)
        {
            pago.FormadePagoId = FormaSeleccionada.FormadePagoId;
            pago.FormadePago = FormaSeleccionada;
        }

        // The list is replaced, not added to, so a retry after an error still sends exactly one
        // detail line holding the current Importe.
        pago.DetalledePagos = [new DetallePago { ImportePagado = Importe }];

        var response = await repositorio.Post<Pago>("api/Pagos", pago);

        // On error the server's response body is shown as the message, and Guardando is reset so
        // the user can correct the entries and save again; pago keeps its assigned values, and the
        // next attempt overwrites them.
        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
            Guardando = false;
            return;
        }

        // On success the confirmation is shown before navigating back to the banks overview;
        // Guardando is cleared after NavigateTo.
        await mostrarMensajes.MostrarMensajeExitoso("Pago registrado correctamente.");
        navigationManager.NavigateTo("indice-bancos");
        Guardando = false;
    }
}
