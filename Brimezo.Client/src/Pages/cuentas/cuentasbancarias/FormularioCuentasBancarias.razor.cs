/*
 * Renders a bank-account edit form from code through a hand-built render tree. Every input is
 * bound straight to the properties of the CuentasBancarias object passed in by the parent. Each
 * input's ValueChanged callback writes into that same instance, so the parent sees every edit
 * without any copy being returned. After the first render, OnAfterRender fetches three lookup
 * lists through the injected repository, stores each in a field and re-renders, which hands each
 * new list to its Select2 dropdown. Pressing the submit button runs data-annotation validation,
 * and only a form that passes raises the parent's OnValidSubmit callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Sat;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Brimezo.Client.Pages.cuentas.cuentasbancarias
{
    /// <summary>
    /// A plain ComponentBase with no markup of its own; the whole interface comes from
    /// BuildRenderTree below.
    /// </summary>
    public class FormularioCuentasBancarias : ComponentBase
    {


        /// <summary>
        /// The model being edited. It is read on every render and changed in place by the inputs,
        /// and BuildRenderTree dereferences it for each field, so it must be set before the first
        /// render.
        /// </summary>
        [Parameter] public CuentasBancarias CuentasBancarias { get; set; }

        /// <summary>
        /// Raised with no arguments once EditForm has validated the model; the parent reads the
        /// edited values from the CuentasBancarias instance it supplied.
        /// </summary>
        [Parameter] public EventCallback OnValidSubmit { get; set; }

        /// <summary>
        /// Source of the three lookup lists; only its Get method is used, and only the Response of
        /// each result is kept.
        /// </summary>
        [Inject] IRepositorio repositorio { get; set; }

        /// <summary>
        /// Starts as an empty list so the first render can hand Select2 a non-null list; after
        /// loading, the whole list is replaced rather than filled.
        /// </summary>
        List<Bancos> ListaBancos { get; set; } = new List<Bancos>();

        List<CuentasContables> ListaCuentasContables { get; set; } = new List<CuentasContables>();

        List<Moneda> ListaMonedas { get; set; } = new List<Moneda>();

        /// <summary>
        /// The integer in each builder call is a sequence number that the diff algorithm uses to
        /// match frames between renders. Each must stay a fixed literal, unique within its builder,
        /// so frames line up from one render to the next. Changing or reusing them can make Blazor
        /// pair the wrong elements or carry component state to the wrong field.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddAttribute(1, "Model", CuentasBancarias);
            // Wraps the parent's parameterless callback so EditForm can invoke it with its
            // EditContext, which is then ignored.
            builder.AddAttribute(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            // The outer lambda receives the form's EditContext but never reads it; the inner
            // builder, formulario, writes the form's contents.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => formulario =>
            {
                // Must sit inside EditForm to receive its cascaded EditContext; it checks the
                // data-annotation rules on the model when the form is submitted, and OnValidSubmit
                // waits on that check.
                formulario.OpenComponent<DataAnnotationsValidator>(4);
                formulario.CloseComponent();

                formulario.OpenComponent<Card>(5);
                formulario.AddAttribute(6, "Class", "card mb-3");
                formulario.AddAttribute(7, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(8);
                    tarjeta.AddAttribute(9, "Class", "card-header");
                    tarjeta.AddAttribute(10, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenElement(11, "div");
                        cabecera.AddAttribute(12, "class", "row");
                        cabecera.OpenElement(13, "div");
                        cabecera.AddAttribute(14, "class", "col");
                        cabecera.OpenComponent<Texto>(15);
                        cabecera.AddAttribute(16, "Typo", Typo.h5);
                        cabecera.AddAttribute(17, "Class", "mb-0");
                        // The card title is a fixed string and does not change between creating
                        // and editing an account.
                        cabecera.AddAttribute(18, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(19, "Cuentas Bancarías")));
                        cabecera.CloseComponent();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardContenido>(20);
                    tarjeta.AddAttribute(21, "Class", "card-body border-top");
                    tarjeta.AddAttribute(22, "ChildContent", (RenderFragment)(contenido =>
                    {
                        // Opens the form-row that holds every field of the card; the last
                        // CloseElement in this fragment closes it.
                        contenido.OpenElement(23, "div");
                        contenido.AddAttribute(24, "class", "form-row");

                        // Nombre
                        contenido.OpenElement(25, "div");
                        contenido.AddAttribute(26, "class", "col-sm-3");
                        contenido.OpenElement(27, "div");
                        contenido.AddAttribute(28, "class", "form-group");
                        contenido.OpenComponent<InputLabel>(29);
                        contenido.AddAttribute(30, "for", "nombre");
                        contenido.AddAttribute(31, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(32, "Nombre")));
                        contenido.CloseComponent();
                        contenido.OpenComponent<CampoTexto<string>>(33);
                        contenido.AddAttribute(34, "Id", "nombre");
                        contenido.AddAttribute(35, "Placeholder", "Nombre");
                        contenido.AddAttribute(36, "Type", InputType.Text);
                        // Value and ValueChanged form a two-way binding. The field shows Nombre,
                        // and each change writes the new text into the model. The next render then
                        // feeds that text back as Value.
                        contenido.AddAttribute(37, "Value", CuentasBancarias.Nombre);
                        contenido.AddAttribute(38, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => CuentasBancarias.Nombre = valor));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        // Tipo de cuenta
                        contenido.OpenElement(39, "div");
                        contenido.AddAttribute(40, "class", "col-sm-3");
                        contenido.OpenElement(41, "div");
                        contenido.AddAttribute(42, "class", "form-group");
                        contenido.OpenComponent<InputLabel>(43);
                        contenido.AddAttribute(44, "for", "tipo");
                        contenido.AddAttribute(45, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(46, "Tipo de Cuenta")));
                        contenido.CloseComponent();
                        contenido.OpenComponent<SelectorEnum<TipodeCuentaBancaria>>(47);
                        // The enum selector is bound the same way as the text fields, with the
                        // enum value stored directly on the model.
                        contenido.AddAttribute(48, "Value", CuentasBancarias.TipodeCuentaBancaria);
                        contenido.AddAttribute(49, "ValueChanged", EventCallback.Factory.Create<TipodeCuentaBancaria>(this, valor => CuentasBancarias.TipodeCuentaBancaria = valor));
                        // Passes an expression naming the model property, which Blazor input
                        // components use to locate the field in the edit context for validation;
                        // the text fields in this form pass no such expression.
                        contenido.AddAttribute(50, "ValueExpression", (Expression<Func<TipodeCuentaBancaria>>)(() => CuentasBancarias.TipodeCuentaBancaria));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        // Número de cuenta
                        contenido.OpenElement(51, "div");
                        contenido.AddAttribute(52, "class", "col-sm-3");
                        contenido.OpenElement(53, "div");
                        contenido.AddAttribute(54, "class", "form-group");
                        contenido.OpenComponent<InputLabel>(55);
                        contenido.AddAttribute(56, "for", "numero");
                        contenido.AddAttribute(57, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(58, "Número")));
                        contenido.CloseComponent();
                        contenido.OpenComponent<CampoTexto<string>>(59);
                        contenido.AddAttribute(60, "Id", "numero");
                        contenido.AddAttribute(61, "Placeholder", "Número de Cuenta");
                        contenido.AddAttribute(62, "Type", InputType.Text);
                        // Same binding pattern as Nombre. A null or empty number is accepted here
                        // and is left to the model's validation rules.
                        contenido.AddAttribute(63, "Value", CuentasBancarias.Num_Cuenta);
                        contenido.AddAttribute(64, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => CuentasBancarias.Num_Cuenta = valor));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        // Clabe
                        contenido.OpenElement(65, "div");
                        contenido.AddAttribute(66, "class", "col-sm-3");
                        contenido.OpenElement(67, "div");
                        contenido.AddAttribute(68, "class", "form-group");
                        contenido.OpenComponent<InputLabel>(69);
                        contenido.AddAttribute(70, "for", "clabe");
                        contenido.AddAttribute(71, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(72, "Clabe")));
                        contenido.CloseComponent();
                        contenido.OpenComponent<CampoTexto<string>>(73);
                        contenido.AddAttribute(74, "Id", "clabe");
                        contenido.AddAttribute(75, "Placeholder", "Clabe");
                        contenido.AddAttribute(76, "Type", InputType.Text);
                        // Clabe is bound as a plain string, so the text is stored exactly as
                        // typed.
                        contenido.AddAttribute(77, "Value", CuentasBancarias.Clabe);
                        contenido.AddAttribute(78, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => CuentasBancarias.Clabe = valor));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        // Moneda
                        contenido.OpenElement(79, "div");
                        contenido.AddAttribute(80, "class", "col-sm-4");
                        contenido.OpenElement(81, "div");
                        contenido.AddAttribute(82, "class", "form-group");
                        contenido.OpenComponent<InputLabel>(83);
                        contenido.AddAttribute(84, "for", "tipo-moneda");
                        contenido.AddAttribute(85, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(86, "Moneda")));
                        contenido.CloseComponent();
                        contenido.OpenComponent<Select2<Moneda>>(87);
                        contenido.AddAttribute(88, "Id", "simple-moneda");
                        // Passes the field itself, so when OnAfterRender replaces ListaMonedas and
                        // re-renders, this attribute carries the new list to the dropdown; until
                        // then the dropdown has no options.
                        contenido.AddAttribute(89, "Data", ListaMonedas);
                        // Chooses the text shown for each option; the selected value stored on the
                        // model is the whole Moneda object, not this text.
                        contenido.AddAttribute(90, "TextExpression", new Func<Moneda, string>(item => item.NombreMoneda));
                        contenido.AddAttribute(91, "Value", CuentasBancarias.Moneda);
                        // Writes the whole selected object onto the model, replacing any Moneda it
                        // held before.
                        contenido.AddAttribute(92, "ValueChanged", EventCallback.Factory.Create<Moneda>(this, valor => CuentasBancarias.Moneda = valor));
                        contenido.AddAttribute(93, "ValueExpression", (Expression<Func<Moneda>>)(() => CuentasBancarias.Moneda));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        // Banco
                        contenido.OpenElement(94, "div");
                        contenido.AddAttribute(95, "class", "col-sm-4");
                        contenido.OpenComponent<InputLabel>(96);
                        contenido.AddAttribute(97, "for", "banco");
                        contenido.AddAttribute(98, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(99, "Banco")));
                        contenido.CloseComponent();
                        contenido.OpenComponent<Select2<Bancos>>(100);
                        contenido.AddAttribute(101, "Id", "simple-banco");
                        // Filled by the first request in OnAfterRender, so this is the first
                        // dropdown to get options.
                        contenido.AddAttribute(102, "Data", ListaBancos);
                        contenido.AddAttribute(103, "TextExpression", new Func<Bancos, string>(item => item.Nombre));
                        contenido.AddAttribute(104, "Value", CuentasBancarias.Bancos);
                        contenido.AddAttribute(105, "ValueChanged", EventCallback.Factory.Create<Bancos>(this, valor => CuentasBancarias.Bancos = valor));
                        contenido.AddAttribute(106, "ValueExpression", (Expression<Func<Bancos>>)(() => CuentasBancarias.Bancos));
                        contenido.CloseComponent();
                        contenido.CloseElement();

                        // Cuenta contable
                        contenido.OpenElement(107, "div");
                        contenido.AddAttribute(108, "class", "col-sm-4");
                        contenido.OpenComponent<InputLabel>(109);
                        contenido.AddAttribute(110, "for", "cuenta-contable");
                        contenido.AddAttribute(111, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(112, "Cuenta Contable")));
                        contenido.CloseComponent();
                        contenido.OpenComponent<Select2<CuentasContables>>(113);
                        contenido.AddAttribute(114, "Id", "simple-cuentacontable");
                        contenido.AddAttribute(115, "Data", ListaCuentasContables);
                        // Joins name and number with a hyphen; an account named Caja with Numero
                        // 1101 is shown as Caja-1101.
                        contenido.AddAttribute(116, "TextExpression", new Func<CuentasContables, string>(item => item.Nombre + "-" + item.Numero.ToString()));
                        contenido.AddAttribute(117, "Value", CuentasBancarias.CuentasContables);
                        // The chosen ledger account object is stored on the model as a whole, as
                        // with the bank and currency.
                        contenido.AddAttribute(118, "ValueChanged", EventCallback.Factory.Create<CuentasContables>(this, valor => CuentasBancarias.CuentasContables = valor));
                        contenido.AddAttribute(119, "ValueExpression", (Expression<Func<CuentasContables>>)(() => CuentasBancarias.CuentasContables));
                        contenido.CloseComponent();
                        contenido.CloseElement();

                        // Cheques y conciliación
                        contenido.OpenElement(120, "div");
                        contenido.AddAttribute(121, "class", "form-row col-sm-12");
                        contenido.AddAttribute(122, "style", "border-style: dashed; border-width: 1px; border-color: rgba(0, 0, 0, 0.1);");

                        contenido.OpenElement(123, "div");
                        contenido.AddAttribute(124, "class", "col-sm-3");
                        // Puts a blank line above this checkbox; the middle column has none
                        // because it stacks a checkbox over the number input.
                        contenido.AddMarkupContent(125, "<br>");
                        contenido.OpenComponent<CasillaVerificacion<bool>>(126);
                        contenido.AddAttribute(127, "Label", "Cheque Automático");
                        contenido.AddAttribute(128, "Value", CuentasBancarias.Cheque_Automatico);
                        // Each checkbox writes its bool straight into the model, so toggling one
                        // changes only that property.
                        contenido.AddAttribute(129, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => CuentasBancarias.Cheque_Automatico = valor));
                        contenido.CloseComponent();
                        contenido.CloseElement();

                        contenido.OpenElement(130, "div");
                        contenido.AddAttribute(131, "class", "col-sm-3");
                        contenido.OpenComponent<CasillaVerificacion<bool>>(132);
                        contenido.AddAttribute(133, "Label", "Siguiente Cheque Automático");
                        contenido.AddAttribute(134, "Value", CuentasBancarias.Siguiente_Cheque_Automatico);
                        contenido.AddAttribute(135, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => CuentasBancarias.Siguiente_Cheque_Automatico = valor));
                        contenido.CloseComponent();
                        // Integer input for Num_Cheque, bound on its own. Nothing here ties it to
                        // the checkbox above, so it stays editable whether that box is ticked or
                        // not.
                        contenido.OpenComponent<CampoNumero<int>>(136);
                        contenido.AddAttribute(137, "Id", "cantidad");
                        contenido.AddAttribute(138, "Value", CuentasBancarias.Num_Cheque);
                        // The model receives whatever integer the input reports, including zero or
                        // a negative number, and any limits are left to validation.
                        contenido.AddAttribute(139, "ValueChanged", EventCallback.Factory.Create<int>(this, valor => CuentasBancarias.Num_Cheque = valor));
                        contenido.CloseComponent();
                        contenido.CloseElement();

                        contenido.OpenElement(140, "div");
                        contenido.AddAttribute(141, "class", "col-sm-3");
                        contenido.AddMarkupContent(142, "<br>");
                        contenido.OpenComponent<CasillaVerificacion<bool>>(143);
                        contenido.AddAttribute(144, "Label", "Conciliar con el Banco");
                        contenido.AddAttribute(145, "Value", CuentasBancarias.Conciliar_con_Banco);
                        contenido.AddAttribute(146, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => CuentasBancarias.Conciliar_con_Banco = valor));
                        contenido.CloseComponent();
                        contenido.CloseElement();

                        // Closes the dashed cheque group; the next CloseElement closes the
                        // form-row opened at the top of this fragment.
                        contenido.CloseElement();
                        contenido.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardAcciones>(147);
                    tarjeta.AddAttribute(148, "Class", "card-footer border-top text-right");
                    tarjeta.AddAttribute(149, "ChildContent", (RenderFragment)(acciones =>
                    {
                        acciones.OpenComponent<Boton>(150);
                        acciones.AddAttribute(151, "Class", "btn btn-falcon-default btn-sm mr-2");
                        // A submit button inside EditForm: clicking it makes EditForm validate the
                        // model and invoke the wrapped OnValidSubmit callback only when validation
                        // passes.
                        acciones.AddAttribute(152, "ButtonType", ButtonType.Submit);
                        acciones.AddAttribute(153, "ChildContent", (RenderFragment)(boton =>
                        {
                            boton.OpenComponent<Icono>(154);
                            // Icon classes are passed through as a plain string to the Icono
                            // component.
                            boton.AddAttribute(155, "Icon", "fas fa-check fs--2 mr-1");
                            boton.CloseComponent();
                            boton.AddContent(156, "Guardar");
                        }));
                        acciones.CloseComponent();
                    }));
                    tarjeta.CloseComponent();
                }));
                formulario.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs after every render but loads data only on the first. Because the method is async
        /// void, the framework does not wait for it. The explicit StateHasChanged calls are
        /// therefore what make the loaded lists appear on screen.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            // Later renders, including those caused by the StateHasChanged calls below, arrive
            // with firstRender false, so the lists are fetched only once per component instance.
            if (firstRender)
            {
                // The three requests run one after another, each awaited before the next starts.
                // Re-rendering after each one lets that dropdown fill as soon as its own list
                // arrives, instead of waiting for all three.
                var TraerBancos = await repositorio.Get<List<Bancos>>("api/Bancos");
                // Only Response is kept; the rest of the result object is dropped.
                ListaBancos = TraerBancos.Response;
                StateHasChanged();

                // Runs only after the bank list has been stored and rendered.
                var TraerCuentasContables = await repositorio.Get<List<CuentasContables>>("api/CuentasContables/ListaCuentasContables");
                ListaCuentasContables = TraerCuentasContables.Response;
                StateHasChanged();

                var TraerMonedas = await repositorio.Get<List<Moneda>>("api/Sat/Moneda");
                // Last list loaded; after the following render all three selectors have their
                // options.
                ListaMonedas = TraerMonedas.Response;
                StateHasChanged();
            }
        }
    }
}
