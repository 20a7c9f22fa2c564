/*
 * Renders an edit form for a Concepto by building the render tree by hand. BuildRenderTree opens
 * an EditForm around the model. Each nested RenderFragment method then fills one part in turn: the
 * card header, the input body and the submit footer. Every input writes its value straight back
 * into the Concepto instance the parent supplied, so the parent sees the edits in its own object.
 * The submit button makes the EditForm validate. Only when validation passes is the parent's
 * OnValidSubmit invoked, with no arguments, and the parent reads the result from its Concepto.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Client.Pages.concepto
{
    public class FormularioConcepto : ComponentBase
    {
        /// <summary>
        /// Defaults to a new instance so the EditForm always receives a non-null Model when the
        /// parent binds none. Concepto must be a class, since the lambdas below assign its
        /// properties through this getter. A passed instance is therefore edited in place, not
        /// copied.
        /// </summary>
        [Parameter]
        public Concepto Concepto { get; set; } = new();

        /// <summary>
        /// Carries no data; once notified, the parent reads the filled values from the Concepto it
        /// passed in.
        /// </summary>
        [Parameter]
        public EventCallback OnValidSubmit { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", Concepto);
            // Wraps the parameterless callback as EventCallback<EditContext>, the type EditForm
            // expects, and drops the EditContext argument. EditForm calls it only after validation
            // succeeds.
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            // The EditContext handed to the child content is ignored; the lambda just returns
            // RenderFormulario as the fragment to render.
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment<EditContext>)(context => RenderFormulario));
            builder.CloseComponent();
        }

        private void RenderFormulario(RenderTreeBuilder builder)
        {
            // Rendered inside the EditForm so it picks up the cascading EditContext and checks the
            // model's data annotation attributes on submit and on field changes.
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            builder.OpenComponent<Card>(1);
            builder.AddComponentParameter(2, "Class", "card mb-3");
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderTarjeta);
            builder.CloseComponent();
        }

        private void RenderTarjeta(RenderTreeBuilder builder)
        {
            // Sequence numbers only need to be literal constants that rise within one method,
            // which is why each fragment method restarts at 0. Keep them fixed so the renderer can
            // match frames between renders.
            builder.OpenComponent<CardCabecera>(0);
            builder.AddComponentParameter(1, "Class", "card-header");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderCabecera);
            builder.CloseComponent();

            builder.OpenComponent<CardContenido>(3);
            builder.AddComponentParameter(4, "Class", "card-body bg-light border-top");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderContenido);
            builder.CloseComponent();

            builder.OpenComponent<CardAcciones>(6);
            builder.AddComponentParameter(7, "Class", "card-footer border-top text-right");
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderAcciones);
            builder.CloseComponent();
        }

        private void RenderCabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row align-items-center");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            builder.OpenComponent<Texto>(4);
            builder.AddComponentParameter(5, "Typo", Typo.h5);
            builder.AddComponentParameter(6, "Class", "mb-0");
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Crear Ajustes(Concepto)")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderContenido(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-6");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group");
            builder.OpenComponent<InputLabel>(6);
            builder.AddComponentParameter(7, "for", "concepto");
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Seleccione un Ajuste")));
            builder.CloseComponent();
            // Value, ValueChanged and ValueExpression together form the triple that @bind-Value
            // would generate. ValueExpression names Concepto.Tipo as the bound field within the
            // edit context.
            builder.OpenComponent<SelectorEnum<TipoDeConcepto>>(9);
            builder.AddComponentParameter(10, "Value", Concepto.Tipo);
            // Creating the callback with this as receiver makes the component re-render after each
            // change, so Value shows the newly chosen Tipo.
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<TipoDeConcepto>(this, (Action<TipoDeConcepto>)(valor => Concepto.Tipo = valor)));
            builder.AddComponentParameter(12, "ValueExpression", (Expression<Func<TipoDeConcepto>>)(() => Concepto.Tipo));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "col-sm-6");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "form-group");
            builder.OpenComponent<InputLabel>(17);
            builder.AddComponentParameter(18, "for", "jerarquia");
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Seleccione un Nivel")));
            builder.CloseComponent();
            // Same binding pattern as the Tipo selector, applied to Concepto.Jerarquia.
            builder.OpenComponent<SelectorEnum<Jerarquia>>(20);
            builder.AddComponentParameter(21, "Value", Concepto.Jerarquia);
            builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<Jerarquia>(this, (Action<Jerarquia>)(valor => Concepto.Jerarquia = valor)));
            builder.AddComponentParameter(23, "ValueExpression", (Expression<Func<Jerarquia>>)(() => Concepto.Jerarquia));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Closes the form-row here, so the three col-sm-4 columns that follow are direct
            // children of the card body, not of that row.
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "col-sm-4");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "form-group");
            builder.OpenComponent<InputLabel>(28);
            builder.AddComponentParameter(29, "for", "valor");
            builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Valor")));
            builder.CloseComponent();
            // Bound with Value and ValueChanged only; no field expression is passed for Valor, so
            // the value is passed as a plain string.
            builder.OpenComponent<CampoTexto<string>>(31);
            builder.AddComponentParameter(32, "Id", "valor");
            builder.AddComponentParameter(33, "Placeholder", "Valor");
            builder.AddComponentParameter(34, "Type", InputType.Text);
            builder.AddComponentParameter(35, "Value", Concepto.Valor);
            builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, (Action<string>)(valor => Concepto.Valor = valor)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "col-sm-4");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "form-group");
            builder.OpenComponent<InputLabel>(41);
            builder.AddComponentParameter(42, "for", "descripcion");
            builder.AddComponentParameter(43, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Descripción")));
            builder.CloseComponent();
            builder.OpenComponent<CampoTexto<string>>(44);
            builder.AddComponentParameter(45, "Id", "comentarios");
            builder.AddComponentParameter(46, "Rows", 2);
            // For passes the expression naming Concepto.Descripcion, tying this field to the model
            // property and not just to its current value.
            builder.AddComponentParameter(47, "For", (Expression<Func<string>>)(() => Concepto.Descripcion));
            builder.AddComponentParameter(48, "Value", Concepto.Descripcion);
            builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, (Action<string>)(valor => Concepto.Descripcion = valor)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "col-sm-4");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "form-group");
            builder.OpenElement(54, "label");
            builder.CloseElement();
            // Each toggle writes the bool straight into Concepto.Activo. As with the other inputs,
            // nothing reaches the parent until the form is submitted.
            builder.OpenComponent<CasillaVerificacion<bool>>(55);
            builder.AddComponentParameter(56, "Label", "Activo");
            builder.AddComponentParameter(57, "Value", Concepto.Activo);
            builder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<bool>(this, (Action<bool>)(valor => Concepto.Activo = valor)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderAcciones(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Boton>(0);
            builder.AddComponentParameter(1, "Class", "btn btn-falcon-default btn-sm mr-2");
            // Submit type makes a click submit the enclosing EditForm, which runs validation and
            // then OnValidSubmit. The button has no click handler of its own.
            builder.AddComponentParameter(2, "ButtonType", ButtonType.Submit);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
            {
                // The icon and the text share one ChildContent fragment, so their sequence numbers
                // restart at 0 inside it.
                b.OpenComponent<Icono>(0);
                b.AddComponentParameter(1, "Icon", "fas fa-check");
                b.AddComponentParameter(2, "Class", "fs--2 mr-1");
                b.CloseComponent();
                b.AddContent(3, " Guardar");
            }));
            builder.CloseComponent();
        }
    }
}
