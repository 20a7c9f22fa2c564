/*
 * Renders and edits a single journal-entry line, binding every input directly to the
 * MovimientoPoliza object supplied by the parent. BuildRenderTree draws a validated EditForm
 * inside a card, with an account picker, reference and description fields, and a checkbox. The
 * checkbox decides whether the line gets an order picker or the Cargo and Abono amount inputs. The
 * order and account lists start empty and are filled by two HTTP requests after the first render,
 * with a re-render after each one. Saving is left to the parent: the footer submit button goes
 * through EditForm, which calls the parent's OnValidSubmit only when validation passes.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;
using Microsoft.AspNetCore.Components.Forms;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Client.Pages.polizas.movimientos
{
    /// <summary>
    /// Form component with no state of its own beyond the two picker lists; everything the user
    /// types or selects is written onto the MovimientoPoliza parameter.
    /// </summary>
    public class FormularioMovimientoPoliza : ComponentBase
    {

        /// <summary>
        /// Builds the form by hand with RenderTreeBuilder. Each sequence number is a fixed literal
        /// tied to its position in this method, so the renderer can match frames between renders;
        /// changing or reusing one breaks that matching.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Model is the parent's MovimientoPoliza, so it must be set before the first render;
            // every binding below reads its properties directly and would throw on null.
            __builder.OpenComponent<EditForm>(0);
            __builder.AddComponentParameter(1, "Model", MovimientoPoliza);
            // Wraps the parameterless parent callback so it fits EditForm's
            // EventCallback<EditContext> signature; the EditContext argument is dropped.
            __builder.AddComponentParameter(2, "OnValidSubmit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            // The child content receives the form's EditContext as context, but nothing inside
            // uses it; validation runs through the DataAnnotationsValidator below.
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => (__builder2) =>
            {
                // Checks the model's data-annotation rules against the EditContext; without it, no
                // such rules would be enforced before OnValidSubmit.
                __builder2.OpenComponent<DataAnnotationsValidator>(4);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(5, "\n    ");
                // Card layout: a header with the title, a body with the inputs, and a footer
                // holding the save button.
                __builder2.OpenComponent<Card>(6);
                __builder2.AddComponentParameter(7, "Class", "card mb-3");
                __builder2.AddAttribute(8, "ChildContent", (RenderFragment)(__builder3 =>
                {
                        __builder3.OpenComponent<CardCabecera>(9);
                        __builder3.AddComponentParameter(10, "Class", "card-header");
                        __builder3.AddAttribute(11, "ChildContent", (RenderFragment)(__builder4 =>
                        {
                            __builder4.OpenElement(12, "div");
                            __builder4.AddAttribute(13, "class", "row");
                            __builder4.OpenElement(14, "div");
                            __builder4.AddAttribute(15, "class", "col");
                            __builder4.OpenComponent<Texto>(16);
                            __builder4.AddComponentParameter(17, "Typo", Typo.h5);
                            __builder4.AddComponentParameter(18, "Class", "mb-0");
                            __builder4.AddAttribute(19, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                __builder5.AddMarkupContent(20, "Movimiento para Póliza");
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(21, "<br>");
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                        }));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(22, "\n        ");
                        __builder3.OpenComponent<CardContenido>(23);
                        __builder3.AddComponentParameter(24, "Class", "card-body bg-light border-top");
                        __builder3.AddAttribute(25, "ChildContent", (RenderFragment)(__builder4 =>
                        {
                            // This form-row div stays open across both branches of the checkbox
                            // test and closes only after them, so the conditional inputs sit in
                            // the same row as the fixed fields.
                            __builder4.OpenElement(26, "div");
                            __builder4.AddAttribute(27, "class", "form-row");
                            __builder4.OpenElement(28, "div");
                            __builder4.AddAttribute(29, "class", "col-sm-3");
                            __builder4.OpenComponent<InputLabel>(30);
                            __builder4.AddComponentParameter(31, "for", "cuenta-contable");
                            __builder4.AddAttribute(32, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                __builder5.AddContent(33, "Cuenta Contable");
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(34, "\n                    ");
                            // Account picker. Its data source is ListaCuentasContables, which is
                            // empty on the first render and filled later by OnAfterRender.
                            __builder4.OpenComponent<NEvaldas.Blazor.Select2.Select2<Brimezo.Shared.Models.CuentasparaBancos.CuentasContables>>(35);
                            __builder4.AddComponentParameter(36, "Placeholder", "Seleccionar");
                            __builder4.AddComponentParameter(37, "Id", "simple-cuentacontable");
                            __builder4.AddComponentParameter(38, "Data", ListaCuentasContables);
                            // Display text joins name and number with a dash: an account with
                            // Nombre "Bancos" and Numero 1102 appears as "Bancos-1102".
                            __builder4.AddComponentParameter(39, "TextExpression", new Func<Brimezo.Shared.Models.CuentasparaBancos.CuentasContables, string>((item) => item.Nombre + "-" + item.Numero));
                            __builder4.AddComponentParameter(40, "Value", MovimientoPoliza.CuentasContables);
                            // The selected account object is written straight onto
                            // MovimientoPoliza.CuentasContables, so the parent sees the choice
                            // without any extra step.
                            __builder4.AddComponentParameter(41, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Brimezo.Shared.Models.CuentasparaBancos.CuentasContables>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MovimientoPoliza.CuentasContables = __value, MovimientoPoliza.CuentasContables)));
                            // Tells the picker which model property it edits, so its value can be
                            // matched to that field of the EditContext.
                            __builder4.AddComponentParameter(42, "ValueExpression", (System.Linq.Expressions.Expression<Func<Brimezo.Shared.Models.CuentasparaBancos.CuentasContables>>)(() => MovimientoPoliza.CuentasContables));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(43, "\n\n                ");
                            __builder4.OpenElement(44, "div");
                            __builder4.AddAttribute(45, "class", "col-sm-3");
                            __builder4.OpenElement(46, "div");
                            __builder4.AddAttribute(47, "class", "form-group");
                            __builder4.OpenComponent<InputLabel>(48);
                            __builder4.AddComponentParameter(49, "for", "referencia");
                            __builder4.AddAttribute(50, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                __builder5.AddContent(51, "Referencia");
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(52, "\n                        ");
                            // Reference text box, bound two-way to MovimientoPoliza.Referencia;
                            // the placeholder marks it as optional.
                            __builder4.OpenComponent<CampoTexto<System.String>>(53);
                            __builder4.AddComponentParameter(54, "Id", "referencia");
                            __builder4.AddComponentParameter(55, "PlaceHolder", "Opcional*");
                            __builder4.AddComponentParameter(56, "InputType", InputType.Text);
                            __builder4.AddComponentParameter(57, "Value", MovimientoPoliza.Referencia);
                            __builder4.AddComponentParameter(58, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MovimientoPoliza.Referencia = __value, MovimientoPoliza.Referencia)));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(59, "\n                ");
                            __builder4.OpenElement(60, "div");
                            __builder4.AddAttribute(61, "class", "col-sm-3");
                            __builder4.OpenElement(62, "div");
                            __builder4.AddAttribute(63, "class", "form-group");
                            __builder4.OpenComponent<InputLabel>(64);
                            __builder4.AddComponentParameter(65, "for", "concepto");
                            __builder4.AddAttribute(66, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                __builder5.AddContent(67, "Concepto");
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(68, "\n                        ");
                            // Description text box, bound two-way to MovimientoPoliza.Concepto.
                            __builder4.OpenComponent<CampoTexto<System.String>>(69);
                            __builder4.AddComponentParameter(70, "Id", "concepto");
                            __builder4.AddComponentParameter(71, "PlaceHolder", "Concepto");
                            __builder4.AddComponentParameter(72, "InputType", InputType.Text);
                            __builder4.AddComponentParameter(73, "Value", MovimientoPoliza.Concepto);
                            __builder4.AddComponentParameter(74, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MovimientoPoliza.Concepto = __value, MovimientoPoliza.Concepto)));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(75, "\n                ");
                            __builder4.OpenElement(76, "div");
                            __builder4.AddAttribute(77, "class", "col-sm-3");
                            __builder4.OpenElement(78, "div");
                            __builder4.AddAttribute(79, "class", "form-group");
                            __builder4.AddMarkupContent(80, "<br>\n                        ");
                            // Checkbox bound to MovimientoPoliza.ImportesManulaes. Toggling it
                            // updates the model and triggers a re-render, and the branch just
                            // below then switches which inputs appear.
                            __builder4.OpenComponent<CasillaVerificacion<System.Boolean>>(81);
                            __builder4.AddComponentParameter(82, "Texto", "Movimiento desde Orden");
                            __builder4.AddComponentParameter(83, "Value", MovimientoPoliza.ImportesManulaes);
                            __builder4.AddComponentParameter(84, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MovimientoPoliza.ImportesManulaes = __value, MovimientoPoliza.ImportesManulaes)));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                            // When ImportesManulaes is true, the line is linked to an order and
                            // only the order picker is shown; when false, the Cargo and Abono
                            // amount inputs are shown. The two branches use separate sequence
                            // ranges, so a toggle removes one group of components and inserts the
                            // other rather than reusing them. Values already entered in the hidden
                            // group stay on the model.
                            if (MovimientoPoliza.ImportesManulaes)
                            {
                            __builder4.OpenElement(85, "div");
                            __builder4.AddAttribute(86, "class", "col-sm-3");
                            __builder4.OpenComponent<InputLabel>(87);
                            __builder4.AddComponentParameter(88, "for", "ordenes");
                            __builder4.AddAttribute(89, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(90, "Ordenes");
                            }
                            ));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(91, "\n                        ");
                            // Order picker fed from ListaOrdenes, which like the account list
                            // stays empty until the first request in OnAfterRender completes.
                            __builder4.OpenComponent<NEvaldas.Blazor.Select2.Select2<Brimezo.Shared.Models.Ordenes.Orden>>(92);
                            __builder4.AddComponentParameter(93, "Placeholder", "Seleccionar");
                            __builder4.AddComponentParameter(94, "Id", "simple-ordenes");
                            __builder4.AddComponentParameter(95, "Data", ListaOrdenes);
                            // Orders are shown by folio alone: an order with FolioOrden 1532
                            // appears as "1532".
                            __builder4.AddComponentParameter(96, "TextExpression", new Func<Brimezo.Shared.Models.Ordenes.Orden, string>((item) => item.FolioOrden.ToString()));
                            __builder4.AddComponentParameter(97, "Value", MovimientoPoliza.Orden);
                            // The chosen Orden object is stored directly on
                            // MovimientoPoliza.Orden.
                            __builder4.AddComponentParameter(98, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Brimezo.Shared.Models.Ordenes.Orden>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MovimientoPoliza.Orden = __value, MovimientoPoliza.Orden)));
                            __builder4.AddComponentParameter(99, "ValueExpression", (System.Linq.Expressions.Expression<Func<Brimezo.Shared.Models.Ordenes.Orden>>)(() => MovimientoPoliza.Orden));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                            }
                            else
                            {
                            __builder4.OpenElement(100, "div");
                            __builder4.AddAttribute(101, "class", "col-sm-3");
                            __builder4.OpenElement(102, "div");
                            __builder4.AddAttribute(103, "class", "form-group");
                            __builder4.OpenComponent<InputLabel>(104);
                            __builder4.AddComponentParameter(105, "for", "cargo");
                            __builder4.AddAttribute(106, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(107, "Cargo");
                            }
                            ));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(108, "\n                            ");
                            // Debit amount input bound to MovimientoPoliza.Cargo as a decimal.
                            // InputNumber parses the typed text; if the text is not a number, it
                            // records a validation message in the EditContext and leaves the model
                            // value unchanged.
                            __builder4.OpenComponent<InputNumber<System.Decimal>>(109);
                            __builder4.AddAttribute(110, "Class", "form-control form-control-sm");
                            __builder4.AddAttribute(111, "id", "concepto");
                            __builder4.AddAttribute(112, "placeholder", "Concepto");
                            __builder4.AddAttribute(113, "Value", MovimientoPoliza.Cargo);
                            __builder4.AddAttribute(114, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Decimal>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MovimientoPoliza.Cargo = __value, MovimientoPoliza.Cargo)));
                            // InputNumber derives from InputBase, which needs ValueExpression to
                            // identify its field in the EditContext and fails without it.
                            __builder4.AddAttribute(115, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.Decimal>>)(() => MovimientoPoliza.Cargo));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(116, "\n                    ");
                            __builder4.OpenElement(117, "div");
                            __builder4.AddAttribute(118, "class", "col-sm-3");
                            __builder4.OpenElement(119, "div");
                            __builder4.AddAttribute(120, "class", "form-group");
                            __builder4.OpenComponent<InputLabel>(121);
                            __builder4.AddComponentParameter(122, "for", "abono");
                            __builder4.AddAttribute(123, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(124, "Abono");
                            }
                            ));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(125, "\n                            ");
                            // Credit amount input bound to MovimientoPoliza.Abono, with the same
                            // parsing and validation behaviour as the Cargo field.
                            __builder4.OpenComponent<InputNumber<System.Decimal>>(126);
                            __builder4.AddAttribute(127, "Class", "form-control form-control-sm");
                            __builder4.AddAttribute(128, "id", "abono");
                            __builder4.AddAttribute(129, "placeholder", "Abono");
                            __builder4.AddAttribute(130, "Value", MovimientoPoliza.Abono);
                            __builder4.AddAttribute(131, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Decimal>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => MovimientoPoliza.Abono = __value, MovimientoPoliza.Abono)));
                            __builder4.AddAttribute(132, "ValueExpression", (System.Linq.Expressions.Expression<Func<System.Decimal>>)(() => MovimientoPoliza.Abono));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                            }
                            // Closes the form-row div opened before the fixed fields, after
                            // whichever branch was rendered.
                            __builder4.CloseElement();
                        }));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(133, "\n        ");
                        // Footer holding the only action. Saving happens through form submission
                        // rather than a click handler in this class.
                        __builder3.OpenComponent<CardAcciones>(134);
                        __builder3.AddComponentParameter(135, "Class", "card-footer border-top text-right");
                        __builder3.AddAttribute(136, "ChildContent", (RenderFragment)(__builder4 =>
                        {
                            __builder4.OpenComponent<Boton>(137);
                            __builder4.AddComponentParameter(138, "Class", "btn btn-falcon-default btn-sm mr-2");
                            // Submit type, so clicking runs EditForm validation first and reaches
                            // the parent's OnValidSubmit only when that validation passes.
                            __builder4.AddComponentParameter(139, "ButtonType", ButtonType.Submit);
                            __builder4.AddAttribute(140, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                __builder5.OpenComponent<Icono>(141);
                                __builder5.AddComponentParameter(142, "Icon", "fas fa-check fs--2 mr-1");
                                __builder5.CloseComponent();
                                __builder5.AddContent(143, "Guardar");
                            }));
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        /// <summary>
        /// HTTP repository used only in OnAfterRender to load the two picker lists.
        /// </summary>
        [Inject]
        private IRepositorio repositorio { get; set; }

        /// <summary>
        /// The line being edited. It is owned by the parent and changed in place by every binding
        /// in this form, and must not be null when the component renders.
        /// </summary>
        [Parameter]
        public MovimientoPoliza MovimientoPoliza { get; set; }
       
        /// <summary>
        /// Invoked through EditForm only after successful validation; persisting the line is the
        /// parent's job.
        /// </summary>
        [Parameter]
        public EventCallback OnValidSubmit { get; set; }

        /// <summary>
        /// Starts as an empty list so the pickers have something to bind to before the data
        /// arrives; it is replaced, not appended to, when loading finishes.
        /// </summary>
        private List<Orden> ListaOrdenes { get; set; } = new List<Orden>();
        private List<CuentasContables> ListaCuentasContables { get; set; } = new List<CuentasContables>();



        /// <summary>
        /// Loads picker data once, after the first render. The requests run one after the other:
        /// the accounts request starts only after the orders response has come back. OnAfterRender
        /// does not re-render by itself, so StateHasChanged is called after each list is assigned.
        /// The renders those calls cause arrive with firstRender false, so the loading never
        /// repeats.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            if (firstRender)
            {
                try
                {
                // Fetches all orders; the list is read from the response's Response property.
                var response = await repositorio.Get<List<Orden>>("api/Orden");

                ListaOrdenes = response.Response;

                // Re-renders right away so the order picker can show its data while the account
                // request is still in flight.
                StateHasChanged();

                // Fetches the ledger accounts for the account picker.
                var response1 = await repositorio.Get<List<CuentasContables>>("api/CuentasContables/ListaCuentasContables");
                ListaCuentasContables = response1.Response;

                // Second re-render, this time to show the loaded accounts.
                StateHasChanged();
                }
                catch (Exception)
                {
                    // A failed request leaves the pickers with whatever lists were already loaded.
                }
            }

        }
    }
}
