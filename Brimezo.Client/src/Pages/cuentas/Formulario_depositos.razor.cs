/*
 * Renders an admin-only form for recording a customer's deposit and posts it as a payment.
 * OnInitializedAsync fetches customers, bank accounts and payment methods concurrently, then
 * clears the loading flag so the spinner gives way to the form. The selects and inputs write
 * either into page fields or straight into the shared pago instance. Guardar checks the selections
 * and the amount, copies them into pago with a single detail line holding the amount, posts it,
 * and navigates to the new payment's detail page using the returned id. Guardando disables the
 * save button while the post is in flight.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using NEvaldas.Blazor.Select2;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Sat;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;

namespace Brimezo.Client.Pages.cuentas
{
    /// <summary>
    /// Access requires the admin role, and the route attribute makes the component a routable page
    /// with no parameters.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/formulario-depositos")]
    public class Formulario_depositos : ComponentBase
    {
        /// <summary>
        /// The framework sets injected services before any lifecycle method runs, so the null!
        /// initializers only silence the nullable warning; real instances are present by the time
        /// OnInitializedAsync or Guardar use them.
        /// </summary>
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Cargando starts true so the first render, which happens before the lookups finish, shows
        /// the spinner instead of a form with empty selects.
        /// </summary>
        private bool Cargando { get; set; } = true;
        /// <summary>
        /// Guardando drives both the save button's Disabled state and its caption; it is true only
        /// between passing the checks in Guardar and getting the post's result.
        /// </summary>
        private bool Guardando { get; set; } = false;

        /// <summary>
        /// The lookup lists start empty and are replaced only by a non-error, non-null response, so
        /// they are never null; an empty list hides its select and leaves only the label.
        /// </summary>
        private List<Cliente> ListaClientes { get; set; } = new();
        private List<CuentasBancarias> ListaCuentasBancarias { get; set; } = new();
        private List<FormadePago> ListaFormasPago { get; set; } = new();

        /// <summary>
        /// One Pago instance serves as the EditForm model for the page's lifetime. Effect and
        /// modality are fixed here as AFavor and Pago. Date, description and reference are bound
        /// into it directly, while customer, account, method and amount are copied in by Guardar.
        /// </summary>
        private Pago pago = new()
        {
            EfectoDelPago = EfectoDelPago.debe,
            ModalidaddePago = ModalidaddePago.Pago,
            DetalledePagos = new List<DetallePago>()
        };

        /// <summary>
        /// The amount is kept outside pago because pago carries amounts in DetalledePagos, and
        /// Guardar wraps this value in one detail line. Starting at zero means the amount check
        /// fails until a positive value is entered.
        /// </summary>
        private decimal Importe { get; set; } = 0;
        /// <summary>
        /// Each selection stays null until the user picks from the matching Select2. Customer and
        /// account must be set before Guardar saves; the payment method is optional.
        /// </summary>
        private Cliente? ClienteSeleccionado { get; set; }
        private CuentasBancarias? CuentaSeleccionada { get; set; }
        private FormadePago? FormaSeleccionada { get; set; }

        /// <summary>
        /// Markup is built by hand, so each sequence number is a fixed literal that is unique in
        /// this method, letting the renderer match frames between renders. Elements opened here are
        /// closed in reverse order further down.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card mb-3");
            // The header never changes, so it is emitted as one raw markup block.
            builder.AddMarkupContent(2, "<div class=\"card-header\"><div class=\"row\"><div class=\"col\"><h5 class=\"mb-0\">Depósito</h5></div></div></div>");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-body border-top");
            // The first render takes this branch. The re-render after OnInitializedAsync completes
            // takes the else branch.
            if (Cargando)
            {
                builder.OpenComponent<BarraProgresivaCircular>(5);
                builder.AddComponentParameter(6, "IsLoading", true);
                builder.CloseComponent();
            }
            else
            {
                // EditForm gets pago as its model and Guardar as OnValidSubmit, so a form submit
                // runs the data-annotation checks on pago first. The footer button calls Guardar
                // directly and does not pass through this validation.
                builder.OpenComponent<EditForm>(7);
                builder.AddComponentParameter(8, "Model", pago);
                builder.AddComponentParameter(9, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Guardar));
                // The child content is a RenderFragment<EditContext> with its own builder; its
                // sequence numbers continue from the outer ones, so no literal repeats in the
                // method.
                builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => builder2 =>
                {
                    // Registers pago's data-annotation rules with the EditContext, so
                    // OnValidSubmit fires only when they pass.
                    builder2.OpenComponent<DataAnnotationsValidator>(11);
                    builder2.CloseComponent();
                    builder2.OpenElement(12, "div");
                    builder2.AddAttribute(13, "class", "form-row");

                    builder2.OpenElement(14, "div");
                    builder2.AddAttribute(15, "class", "col-sm-3");
                    builder2.OpenElement(16, "div");
                    builder2.AddAttribute(17, "class", "form-group");
                    builder2.OpenComponent<InputLabel>(18);
                    builder2.AddAttribute(19, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(20, "Cliente")));
                    builder2.CloseComponent();
                    // The select appears only when customers loaded. With an empty list the label
                    // stands alone and ClienteSeleccionado can never be set, so Guardar always
                    // stops at its first check.
                    if (ListaClientes?.Count > 0)
                    {
                        builder2.OpenComponent<Select2<Cliente>>(21);
                        builder2.AddComponentParameter(22, "Placeholder", "Seleccionar");
                        builder2.AddComponentParameter(23, "Id", "select-cliente");
                        builder2.AddComponentParameter(24, "Data", ListaClientes);
                        // TextExpression sets the visible text of each option, here the customer's
                        // Nombre.
                        builder2.AddComponentParameter(25, "TextExpression", new Func<Cliente, string>(item => item.Nombre));
                        // ValueExpression, Value and ValueChanged form a manual two-way binding:
                        // the callback stores the pick in ClienteSeleccionado, and the next render
                        // feeds it back as Value.
                        builder2.AddComponentParameter(26, "ValueExpression", (System.Linq.Expressions.Expression<Func<Cliente?>>)(() => ClienteSeleccionado));
                        builder2.AddComponentParameter(27, "Value", ClienteSeleccionado);
                        builder2.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, (Cliente item) => { ClienteSeleccionado = item; }));
                        builder2.CloseComponent();
                    }
                    builder2.CloseElement();
                    builder2.CloseElement();

                    builder2.OpenElement(29, "div");
                    builder2.AddAttribute(30, "class", "col-sm-3");
                    builder2.OpenElement(31, "div");
                    builder2.AddAttribute(32, "class", "form-group");
                    builder2.OpenComponent<InputLabel>(33);
                    builder2.AddAttribute(34, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(35, "Cuenta Bancaria")));
                    builder2.CloseComponent();
                    // Bank accounts follow the same pattern; if none loaded, Guardar can never
                    // pass its account check.
                    if (ListaCuentasBancarias?.Count > 0)
                    {
                        builder2.OpenComponent<Select2<CuentasBancarias>>(36);
                        builder2.AddComponentParameter(37, "Placeholder", "Seleccionar");
                        builder2.AddComponentParameter(38, "Id", "select-cuenta");
                        builder2.AddComponentParameter(39, "Data", ListaCuentasBancarias);
                        builder2.AddComponentParameter(40, "TextExpression", new Func<CuentasBancarias, string>(item => item.Nombre));
                        builder2.AddComponentParameter(41, "ValueExpression", (System.Linq.Expressions.Expression<Func<CuentasBancarias?>>)(() => CuentaSeleccionada));
                        builder2.AddComponentParameter(42, "Value", CuentaSeleccionada);
                        builder2.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<CuentasBancarias>(this, (CuentasBancarias item) => { CuentaSeleccionada = item; }));
                        builder2.CloseComponent();
                    }
                    builder2.CloseElement();
                    builder2.CloseElement();

                    builder2.OpenElement(44, "div");
                    builder2.AddAttribute(45, "class", "col-sm-3");
                    builder2.OpenElement(46, "div");
                    builder2.AddAttribute(47, "class", "form-group");
                    builder2.OpenComponent<InputLabel>(48);
                    builder2.AddAttribute(49, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(50, "Forma de Cobro")));
                    builder2.CloseComponent();
                    // Payment methods follow the same pattern, but an empty list only means pago
                    // gets no method, since Guardar treats the method as optional.
                    if (ListaFormasPago?.Count > 0)
                    {
                        builder2.OpenComponent<Select2<FormadePago>>(51);
                        builder2.AddComponentParameter(52, "Placeholder", "Seleccionar");
                        builder2.AddComponentParameter(53, "Id", "select-forma");
                        builder2.AddComponentParameter(54, "Data", ListaFormasPago);
                        // Methods are labelled by Descripcion rather than Nombre.
                        builder2.AddComponentParameter(55, "TextExpression", new Func<FormadePago, string>(item => item.Descripcion));
                        builder2.AddComponentParameter(56, "ValueExpression", (System.Linq.Expressions.Expression<Func<FormadePago?>>)(() => FormaSeleccionada));
                        builder2.AddComponentParameter(57, "Value", FormaSeleccionada);
                        builder2.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<FormadePago>(this, (FormadePago item) => { FormaSeleccionada = item; }));
                        builder2.CloseComponent();
                    }
                    builder2.CloseElement();
                    builder2.CloseElement();

                    builder2.OpenElement(59, "div");
                    builder2.AddAttribute(60, "class", "col-sm-3");
                    builder2.OpenElement(61, "div");
                    builder2.AddAttribute(62, "class", "form-group");
                    builder2.OpenComponent<InputLabel>(63);
                    builder2.AddAttribute(64, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(65, "Fecha")));
                    builder2.CloseComponent();
                    // InputDate is typed DateTime? and writes straight into pago.FechaPago. An
                    // untouched or cleared date stays null, and Guardar does not check it.
                    builder2.OpenComponent<InputDate<DateTime?>>(66);
                    builder2.AddComponentParameter(67, "class", "form-control");
                    builder2.AddComponentParameter(68, "Value", pago.FechaPago);
                    builder2.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, (DateTime? value) => { pago.FechaPago = value; }));
                    builder2.AddComponentParameter(70, "ValueExpression", (System.Linq.Expressions.Expression<Func<DateTime?>>)(() => pago.FechaPago));
                    builder2.CloseComponent();
                    builder2.CloseElement();
                    builder2.CloseElement();

                    builder2.OpenElement(71, "div");
                    builder2.AddAttribute(72, "class", "col-sm-3");
                    builder2.OpenElement(73, "div");
                    builder2.AddAttribute(74, "class", "form-group");
                    builder2.OpenComponent<InputLabel>(75);
                    builder2.AddAttribute(76, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(77, "Importe del Depósito")));
                    builder2.CloseComponent();
                    // Binds to Importe rather than pago; the only range rule on this value is the
                    // above-zero check in Guardar.
                    builder2.OpenComponent<InputNumber<decimal>>(78);
                    builder2.AddComponentParameter(79, "class", "form-control");
                    builder2.AddComponentParameter(80, "placeholder", "Importe");
                    builder2.AddComponentParameter(81, "Value", Importe);
                    builder2.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal value) => { Importe = value; }));
                    builder2.AddComponentParameter(83, "ValueExpression", (System.Linq.Expressions.Expression<Func<decimal>>)(() => Importe));
                    builder2.CloseComponent();
                    builder2.CloseElement();
                    builder2.CloseElement();

                    builder2.OpenElement(84, "div");
                    builder2.AddAttribute(85, "class", "col-sm-4");
                    builder2.OpenElement(86, "div");
                    builder2.AddAttribute(87, "class", "form-group");
                    builder2.OpenComponent<InputLabel>(88);
                    builder2.AddAttribute(89, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(90, "Descripción")));
                    builder2.CloseComponent();
                    // The description goes into pago.Comentarios. With rows set to 1 the area
                    // starts one line high but still accepts several lines.
                    builder2.OpenComponent<InputTextArea>(91);
                    builder2.AddComponentParameter(92, "class", "form-control");
                    builder2.AddComponentParameter(93, "rows", "1");
                    builder2.AddComponentParameter(94, "Value", pago.Comentarios);
                    builder2.AddComponentParameter(95, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { pago.Comentarios = value; }));
                    builder2.AddComponentParameter(96, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => pago.Comentarios));
                    builder2.CloseComponent();
                    builder2.CloseElement();
                    builder2.CloseElement();

                    builder2.OpenElement(97, "div");
                    builder2.AddAttribute(98, "class", "col-sm-4");
                    builder2.OpenElement(99, "div");
                    builder2.AddAttribute(100, "class", "form-group");
                    builder2.OpenComponent<InputLabel>(101);
                    builder2.AddAttribute(102, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(103, "Referencia / Confirmación")));
                    builder2.CloseComponent();
                    // The reference or confirmation text is stored in pago.Confirmacion as typed;
                    // Guardar does not check it.
                    builder2.OpenComponent<InputText>(104);
                    builder2.AddComponentParameter(105, "class", "form-control");
                    builder2.AddComponentParameter(106, "placeholder", "Referencia o número de confirmación");
                    builder2.AddComponentParameter(107, "Value", pago.Confirmacion);
                    builder2.AddComponentParameter(108, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { pago.Confirmacion = value; }));
                    builder2.AddComponentParameter(109, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => pago.Confirmacion));
                    builder2.CloseComponent();
                    builder2.CloseElement();
                    builder2.CloseElement();

                    builder2.CloseElement();
                }));
                builder.CloseComponent();
            }
            // Closes the card body. The footer below sits outside the EditForm and is rendered
            // even while Cargando is true.
            builder.CloseElement();

            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "card-footer border-top text-right");
            builder.OpenComponent<Boton>(112);
            builder.AddComponentParameter(113, "Class", "btn btn-falcon-default btn-sm mr-2");
            // The click calls Guardar directly rather than submitting the form. Because the button
            // is already visible during loading, a click then only reaches the customer check in
            // Guardar.
            builder.AddComponentParameter(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
            // Guardar sets Guardando before awaiting the post, and the render at that await
            // applies this flag, so repeat clicks are blocked while the request is pending.
            builder.AddComponentParameter(115, "Disabled", Guardando);
            builder.AddAttribute(116, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<Icono>(117);
                builder2.AddComponentParameter(118, "Icon", "fas fa-check fs--2 mr-1");
                builder2.CloseComponent();
                builder2.AddContent(119, Guardando ? "Guardando..." : "Guardar");
            }));
            builder.CloseComponent();
            builder.OpenComponent<Enlace>(120);
            builder.AddComponentParameter(121, "Class", "btn btn-falcon-default btn-sm");
            // Cancel goes to indice-bancos, relative to the app's base address, and leaves the
            // form without saving.
            builder.AddComponentParameter(122, "Href", "indice-bancos");
            builder.AddAttribute(123, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(124, "Cancelar")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// All three requests start before any await, so they run concurrently. WhenAll waits for
        /// all of them, after which awaiting each task only reads its finished result.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var taskClientes = repositorio.Get<List<Cliente>>("api/Cliente");
            var taskCuentas = repositorio.Get<List<CuentasBancarias>>("api/CuentasBancarias/ListaCuentasBancarias");
            var taskFormas = repositorio.Get<List<FormadePago>>("api/Sat/Formadepago");

            await Task.WhenAll(new Task[] { taskClientes, taskCuentas, taskFormas });

            var responseClientes = await taskClientes;
            // A failed or empty response leaves the list at its empty default instead of failing
            // the page, so the matching select is simply not shown.
            if (!responseClientes.Error && responseClientes.Response is not null)
                ListaClientes = responseClientes.Response;

            var responseCuentas = await taskCuentas;
            if (!responseCuentas.Error && responseCuentas.Response is not null)
                ListaCuentasBancarias = responseCuentas.Response;

            var responseFormas = await taskFormas;
            if (!responseFormas.Error && responseFormas.Response is not null)
                ListaFormasPago = responseFormas.Response;

            // Clearing the flag at the end lets the render Blazor performs when this method
            // completes show the form.
            Cargando = false;
        }

        /// <summary>
        /// Checks run in a fixed order: customer, then account, then amount. The first failure
        /// shows an error and returns, leaving pago and Guardando untouched so the user can correct
        /// and retry.
        /// </summary>
        private async Task Guardar()
        {
            if (ClienteSeleccionado is null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona un cliente.");
                return;
            }

            if (CuentaSeleccionada is null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona una cuenta bancaria.");
                return;
            }

            // Zero and negative values are rejected: 0 or -50 stop here, while 0.01 passes.
            if (Importe <= 0)
            {
                await mostrarMensajes.MostrarMensajeError("El importe debe ser mayor a cero.");
                return;
            }

            // Set only after validation, so rejected attempts never disable the button.
            Guardando = true;

            // Both ids and navigation objects are copied. The bank comes from the selected
            // account's BancosId and Bancos, not from a separate choice.
            pago.ClienteId = ClienteSeleccionado.ClienteId;
            pago.Cliente = ClienteSeleccionado;
            pago.CuentasBancariasId = CuentaSeleccionada.CuentasBancariasId;
            pago.CuentasBancarias = CuentaSeleccionada;
            pago.BancosId = CuentaSeleccionada.BancosId;
            pago.Bancos = CuentaSeleccionada.Bancos;
            pago.MonedaId = CuentaSeleccionada.MonedaId;
            pago.Moneda = CuentaSeleccionada.Moneda;

            // When no method is chosen, pago's method fields are left as they were, so a method
            // set in an earlier failed attempt stays on the record.
            if (FormaSeleccionada != null)
            {
                pago.FormadePagoId = FormaSeleccionada.FormadePagoId;
                pago.FormadePago = FormaSeleccionada;
            }

            // The detail list is replaced, not appended to, so a retry after a failed post still
            // sends exactly one line. For example, an Importe of 1500.50 becomes one DetallePago
            // with ImportePagado 1500.50.
            pago.DetalledePagos = new List<DetallePago>
            {
                new DetallePago { ImportePagado = Importe }
            };

            // Posts the whole pago and expects the new payment's Guid back.
            var response = await repositorio.Post<Pago, Guid>("api/Pagos", pago);

            if (response.Error)
            {
                // On error the response body is shown as the message, and the user stays on the
                // form with the entered data intact.
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Depósito registrado correctamente.");
                // On success this navigates to detalles-pago/{id} using the returned Guid,
                // relative to the base address.
                navigationManager.NavigateTo($"detalles-pago/{response.Response}");
            }

            // Reset after either outcome to re-enable the button; after a successful navigation it
            // has no visible effect.
            Guardando = false;
        }
    }
}
