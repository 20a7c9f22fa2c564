/*
 * Provides an admin-only Blazor page that records a collection from a customer by filling one Pago
 * and posting it. OnInitializedAsync fetches customers, bank accounts and payment methods
 * concurrently, and Cargando switches the card body from a spinner to the form once all three
 * arrive. The three dropdowns write to component properties, while the date and description inputs
 * write straight into pago. Guardar runs from either the form's valid submit or the footer button;
 * it checks the selections and amount, copies them into pago, posts it, reports the outcome and,
 * on success, returns to the banks overview.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using Boton = Brimezo.Client.BrimezoBlazor.Componentes.Boton.Boton;
using Enlace = Brimezo.Client.BrimezoBlazor.Componentes.Enlace.Enlace;
using Icono = Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono;

namespace Brimezo.Client.Pages.cuentas
{
    /// <summary>
    /// Only users in the admin role can reach this route.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/formulario-cuentas-cobrar")]
    public class Formulario_cuentas_cobrar : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// The single model bound to the EditForm and posted by Guardar; it is created once, so a
        /// failed post keeps its fields and the next attempt overwrites them. EfectoDelPago is
        /// fixed to Cobro, so every record posted from here is a collection.
        /// </summary>
        Pago pago = new Pago
        {
            EfectoDelPago = EfectoDelPago.debe,
            DetalledePagos = new List<DetallePago>()
        };

        /// <summary>
        /// The lists start empty rather than null so the first render can read Count, and each is
        /// replaced only by a successful load.
        /// </summary>
        private List<Cliente> ListaClientes { get; set; } = new();
        private List<CuentasBancarias> ListaCuentasBancarias { get; set; } = new();
        private List<FormadePago> ListaFormasPago { get; set; } = new();

        /// <summary>
        /// The amount is held outside pago and only becomes its single DetallePago when saving; the
        /// default 0 fails Guardar's greater-than-zero check.
        /// </summary>
        private decimal Importe { get; set; } = 0;
        /// <summary>
        /// Stays true until OnInitializedAsync has all three lists, showing the progress spinner
        /// instead of the form meanwhile.
        /// </summary>
        private bool Cargando { get; set; } = true;
        /// <summary>
        /// True while the post is in flight; it disables the save button and switches its label to
        /// "Guardando...".
        /// </summary>
        private bool Guardando { get; set; } = false;
        /// <summary>
        /// The three selections live on the component, not on pago; Guardar requires the customer
        /// and account, while the payment method is optional.
        /// </summary>
        private Cliente ClienteSeleccionado { get; set; }
        private CuentasBancarias CuentaSeleccionada { get; set; }
        private FormadePago FormaSeleccionada { get; set; }

        /// <summary>
        /// Builds the card by hand with fixed sequence numbers, which must stay unique and
        /// unchanged between renders so Blazor can diff the tree. Each AgregarEtiqueta call uses
        /// three consecutive numbers, so a label at 19 takes 19, 20 and 21 and the next frame
        /// starts at 22.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card mb-3");
            builder.AddMarkupContent(2, "<div class=\"card-header\"><div class=\"row\"><div class=\"col\"><h5 class=\"mb-0\">Cuentas por Cobrar</h5></div></div></div>\n    ");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-body border-top");
            // While loading, only the spinner renders and the form is absent.
            if (Cargando)
            {
                builder.OpenComponent<BarraProgresivaCircular>(5);
                builder.AddComponentParameter(6, "IsLoading", true);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<EditForm>(7);
                builder.AddComponentParameter(8, "Model", pago);
                // The EditForm calls Guardar only after DataAnnotationsValidator finds pago valid.
                builder.AddComponentParameter(9, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Guardar));
                // The EditContext argument is not used; inputs bind through their own Value,
                // ValueChanged and ValueExpression trios.
                builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => formulario =>
                {
                    formulario.OpenComponent<DataAnnotationsValidator>(11);
                    formulario.CloseComponent();

                    formulario.OpenElement(13, "div");
                    formulario.AddAttribute(14, "class", "form-row");

                    // Cliente
                    formulario.OpenElement(15, "div");
                    formulario.AddAttribute(16, "class", "col-sm-3");
                    formulario.OpenElement(17, "div");
                    formulario.AddAttribute(18, "class", "form-group");
                    AgregarEtiqueta(formulario, 19, "Cliente");
                    // A dropdown renders only when its list has items. If a load failed, only the
                    // label shows, so ClienteSeleccionado stays null and Guardar rejects the save.
                    if (ListaClientes?.Count > 0)
                    {
                        formulario.OpenComponent<Select2<Cliente>>(22);
                        formulario.AddComponentParameter(23, "Placeholder", "Seleccionar");
                        formulario.AddComponentParameter(24, "Id", "select-cliente");
                        formulario.AddComponentParameter(25, "Data", ListaClientes);
                        formulario.AddComponentParameter(26, "TextExpression", new Func<Cliente, string>(item => item.Nombre));
                        // ValueExpression names the bound property so the input can identify its
                        // field. Value and ValueChanged then form a two-way binding to the
                        // component property.
                        formulario.AddComponentParameter(27, "ValueExpression", (Expression<Func<Cliente>>)(() => ClienteSeleccionado));
                        formulario.AddComponentParameter(28, "Value", ClienteSeleccionado);
                        formulario.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, item => { ClienteSeleccionado = item; }));
                        formulario.CloseComponent();
                    }
                    formulario.CloseElement();
                    formulario.CloseElement();

                    // Cuenta bancaria
                    formulario.OpenElement(31, "div");
                    formulario.AddAttribute(32, "class", "col-sm-3");
                    formulario.OpenElement(33, "div");
                    formulario.AddAttribute(34, "class", "form-group");
                    AgregarEtiqueta(formulario, 35, "Cuenta Bancaria");
                    // An empty account list likewise leaves CuentaSeleccionada null, which blocks
                    // saving.
                    if (ListaCuentasBancarias?.Count > 0)
                    {
                        formulario.OpenComponent<Select2<CuentasBancarias>>(38);
                        formulario.AddComponentParameter(39, "Placeholder", "Seleccionar");
                        formulario.AddComponentParameter(40, "Id", "select-cuenta");
                        formulario.AddComponentParameter(41, "Data", ListaCuentasBancarias);
                        formulario.AddComponentParameter(42, "TextExpression", new Func<CuentasBancarias, string>(item => item.Nombre));
                        formulario.AddComponentParameter(43, "ValueExpression", (Expression<Func<CuentasBancarias>>)(() => CuentaSeleccionada));
                        formulario.AddComponentParameter(44, "Value", CuentaSeleccionada);
                        formulario.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<CuentasBancarias>(this, item => { CuentaSeleccionada = item; }));
                        formulario.CloseComponent();
                    }
                    formulario.CloseElement();
                    formulario.CloseElement();

                    // Forma de cobro
                    formulario.OpenElement(47, "div");
                    formulario.AddAttribute(48, "class", "col-sm-3");
                    formulario.OpenElement(49, "div");
                    formulario.AddAttribute(50, "class", "form-group");
                    AgregarEtiqueta(formulario, 51, "Forma de Cobro");
                    // With no payment methods loaded, the form can still be saved without one.
                    if (ListaFormasPago?.Count > 0)
                    {
                        formulario.OpenComponent<Select2<FormadePago>>(54);
                        formulario.AddComponentParameter(55, "Placeholder", "Seleccionar");
                        formulario.AddComponentParameter(56, "Id", "select-forma");
                        formulario.AddComponentParameter(57, "Data", ListaFormasPago);
                        formulario.AddComponentParameter(58, "TextExpression", new Func<FormadePago, string>(item => item.Descripcion));
                        formulario.AddComponentParameter(59, "ValueExpression", (Expression<Func<FormadePago>>)(() => FormaSeleccionada));
                        formulario.AddComponentParameter(60, "Value", FormaSeleccionada);
                        formulario.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<FormadePago>(this, item => { FormaSeleccionada = item; }));
                        formulario.CloseComponent();
                    }
                    formulario.CloseElement();
                    formulario.CloseElement();

                    // Fecha
                    formulario.OpenElement(63, "div");
                    formulario.AddAttribute(64, "class", "col-sm-3");
                    formulario.OpenElement(65, "div");
                    formulario.AddAttribute(66, "class", "form-group");
                    AgregarEtiqueta(formulario, 67, "Fecha");
                    // Unlike the dropdowns, the date binds straight to pago.FechaPago. It is
                    // nullable, and Guardar does not check it.
                    formulario.OpenComponent<InputDate<DateTime?>>(71);
                    formulario.AddComponentParameter(72, "class", "form-control");
                    formulario.AddComponentParameter(73, "Value", pago.FechaPago);
                    formulario.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, valor => { pago.FechaPago = valor; }));
                    formulario.AddComponentParameter(75, "ValueExpression", (Expression<Func<DateTime?>>)(() => pago.FechaPago));
                    formulario.CloseComponent();
                    formulario.CloseElement();
                    formulario.CloseElement();

                    // Importe
                    formulario.OpenElement(77, "div");
                    formulario.AddAttribute(78, "class", "col-sm-3");
                    formulario.OpenElement(79, "div");
                    formulario.AddAttribute(80, "class", "form-group");
                    AgregarEtiqueta(formulario, 81, "Importe");
                    // The amount binds to Importe rather than to pago, since pago holds amounts
                    // only inside DetalledePagos.
                    formulario.OpenComponent<InputNumber<decimal>>(85);
                    formulario.AddComponentParameter(86, "class", "form-control");
                    formulario.AddComponentParameter(87, "DisplayName", "Importe");
                    formulario.AddComponentParameter(88, "Value", Importe);
                    formulario.AddComponentParameter(89, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => { Importe = valor; }));
                    formulario.AddComponentParameter(90, "ValueExpression", (Expression<Func<decimal>>)(() => Importe));
                    formulario.CloseComponent();
                    formulario.CloseElement();
                    formulario.CloseElement();

                    // Descripción
                    formulario.OpenElement(92, "div");
                    formulario.AddAttribute(93, "class", "col-sm-3");
                    formulario.OpenElement(94, "div");
                    formulario.AddAttribute(95, "class", "form-group");
                    // This label is built inline with markup content instead of through
                    // AgregarEtiqueta, so it uses its own numbers, 96 to 98.
                    formulario.OpenComponent<InputLabel>(96);
                    formulario.AddAttribute(97, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddMarkupContent(98, "Descripción")));
                    formulario.CloseComponent();
                    formulario.OpenComponent<InputTextArea>(100);
                    formulario.AddComponentParameter(101, "class", "form-control");
                    // A one-row text area keeps the description the same height as its
                    // neighbouring inputs.
                    formulario.AddComponentParameter(102, "rows", "1");
                    formulario.AddComponentParameter(103, "Value", pago.Comentarios);
                    formulario.AddComponentParameter(104, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => { pago.Comentarios = valor; }));
                    formulario.AddComponentParameter(105, "ValueExpression", (Expression<Func<string>>)(() => pago.Comentarios));
                    formulario.CloseComponent();
                    formulario.CloseElement();
                    formulario.CloseElement();

                    formulario.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            // The footer is rendered after the card body and EditForm close, so its button does
            // not submit the form.
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "card-footer border-top text-right");

            builder.OpenComponent<Boton>(109);
            builder.AddComponentParameter(110, "Class", "btn btn-falcon-default btn-sm mr-2");
            // The button calls Guardar directly, so on this path only Guardar's own checks apply,
            // not the data-annotation validation.
            builder.AddComponentParameter(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
            // Disabling the button while Guardando is true prevents a second post from a repeated
            // click during a save.
            builder.AddComponentParameter(112, "Disabled", Guardando);
            builder.AddAttribute(113, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(114);
                contenido.AddComponentParameter(115, "Icon", "fas fa-check fs--2 mr-1");
                contenido.CloseComponent();
                contenido.AddContent(116, Guardando ? "Guardando..." : "Guardar");
            }));
            builder.CloseComponent();

            // Cancel leads to the same banks overview that a successful save navigates to, and it
            // saves nothing.
            builder.OpenComponent<Enlace>(118);
            builder.AddComponentParameter(119, "Class", "btn btn-falcon-default btn-sm");
            builder.AddComponentParameter(120, "Href", "indice-bancos");
            builder.AddAttribute(121, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(122, "Cancelar")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders an InputLabel holding plain text and uses sequence numbers secuencia, secuencia
        /// + 1 and secuencia + 2; callers must leave those three numbers free.
        /// </summary>
        private static void AgregarEtiqueta(RenderTreeBuilder builder, int secuencia, string texto)
        {
            builder.OpenComponent<InputLabel>(secuencia);
            builder.AddAttribute(secuencia + 1, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(secuencia + 2, texto)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Starts all three requests before awaiting any, so they run concurrently. WhenAll waits
        /// for every one, and the later awaits then just read finished results. A response with
        /// Error set or a null body leaves that list empty instead of stopping the page.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Cargar en paralelo
            var taskClientes = repositorio.Get<List<Cliente>>("api/Cliente");
            var taskCuentas = repositorio.Get<List<CuentasBancarias>>("api/CuentasBancarias/ListaCuentasBancarias");
            var taskFormas = repositorio.Get<List<FormadePago>>("api/Sat/Formadepago");
            await Task.WhenAll(taskClientes, taskCuentas, taskFormas);

            var clientes = await taskClientes;
            if (!clientes.Error && clientes.Response != null)
                ListaClientes = clientes.Response;

            var cuentas = await taskCuentas;
            if (!cuentas.Error && cuentas.Response != null)
                ListaCuentasBancarias = cuentas.Response;

            var formas = await taskFormas;
            if (!formas.Error && formas.Response != null)
                ListaFormasPago = formas.Response;

            // Turning loading off lets the render that follows initialization show the form with
            // whatever lists loaded.
            Cargando = false;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure shows one error and returns before
        /// Guardando or pago change. For example, with no customer chosen and Importe 0, only the
        /// customer message appears.
        /// </summary>
        private async Task Guardar()
        {
            if (ClienteSeleccionado == null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona un cliente.");
                return;
            }
            if (CuentaSeleccionada == null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona una cuenta bancaria.");
                return;
            }
            // Rejects the default 0 and negative values such as -5, while 0.01 passes.
            if (Importe <= 0)
            {
                await mostrarMensajes.MostrarMensajeError("El importe debe ser mayor a cero.");
                return;
            }

            // Set before the first await, so the render Blazor does when the handler yields
            // already shows the disabled "Guardando..." button.
            Guardando = true;

            // Asignar cliente
            pago.ClienteId = ClienteSeleccionado.ClienteId;
            pago.Cliente = ClienteSeleccionado;

            // Asignar cuenta bancaria
            pago.CuentasBancariasId = CuentaSeleccionada.CuentasBancariasId;
            pago.CuentasBancarias = CuentaSeleccionada;
            // The bank is not chosen separately; it is taken from the selected account.
            pago.BancosId = CuentaSeleccionada.BancosId;
            pago.Bancos = CuentaSeleccionada.Bancos;
            pago.MonedaId = CuentaSeleccionada.MonedaId;
            pago.Moneda = CuentaSeleccionada.Moneda;

            // Asignar forma de pago si se seleccionó
            if (FormaSeleccionada != null)
            {
                pago.FormadePagoId = FormaSeleccionada.FormadePagoId;
                pago.FormadePago = FormaSeleccionada;
            }

            // Un detalle de pago único
            pago.DetalledePagos = new List<DetallePago>
            {
                new DetallePago { ImportePagado = Importe }
            };

            var respuesta = await repositorio.Post("api/Pagos", pago);

            if (respuesta.Error)
            {
                // On failure, the response body is shown to the user as the error text.
                var mensajeError = await respuesta.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Cobro registrado correctamente.");
                // Only a successful post leaves the page for the banks overview.
                navigationManager.NavigateTo("indice-bancos");
            }

            // Reset after both branches, so a failed save enables the button again for another
            // try.
            Guardando = false;
        }
    }
}
