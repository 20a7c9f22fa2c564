/*
 * Renders an edit form for a CuentasContables record supplied by the parent, with a title, a name
 * field, a classification selector and a submit button. The form is built by hand with
 * RenderTreeBuilder. BuildRenderTree wraps an EditForm around RenderFormulario, which nests
 * RenderTarjeta and its three card sections. The inputs write directly into the model through
 * ValueChanged callbacks. When DataAnnotations validation passes on submit, EditForm raises the
 * parent's OnValidSubmit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Client.Pages.cuentas.cuentascontables
{
    public class FormularioCuentasContables:ComponentBase
    {
        /// <summary>
        /// Must be set by the parent, because EditForm needs a Model; the inputs mutate this
        /// instance in place.
        /// </summary>
        [Parameter] public CuentasContables CuentasContables { get; set; }
        [Parameter] public EventCallback OnValidSubmit { get; set; }
        [Parameter] public string Titulo { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The EditContext argument is ignored, and every render reuses RenderFormulario as the
            // child content.
            RenderFragment<EditContext> contenidoFormulario = context => RenderFormulario;

            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", CuentasContables);
            // Adapts the parent's parameterless callback to the EditContext-typed callback
            // EditForm expects, and the EditContext value is discarded.
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            builder.AddAttribute(3, "ChildContent", contenidoFormulario);
            builder.CloseComponent();
        }

        private void RenderFormulario(RenderTreeBuilder builder)
        {
            // The validator sits inside the form, so the model's annotations are checked before
            // OnValidSubmit can fire.
            builder.OpenComponent<DataAnnotationsValidator>(4);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n    ");
            builder.OpenComponent<Card>(6);
            builder.AddComponentParameter(7, "Class", "card mb-3");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderTarjeta);
            builder.CloseComponent();
        }

        /// <summary>
        /// Sequence numbers jump from 11 to 21 to 57 because the fragments nested here use the
        /// values in between, which keeps the numbering increasing in source order.
        /// </summary>
        private void RenderTarjeta(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(9);
            builder.AddComponentParameter(10, "Class", "card-header");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderCabecera);
            builder.CloseComponent();
            builder.AddMarkupContent(21, "\n        ");
            builder.OpenComponent<CardContenido>(22);
            builder.AddComponentParameter(23, "Class", "card-body border-top");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)RenderContenido);
            builder.CloseComponent();
            builder.AddMarkupContent(57, "\n        ");
            builder.OpenComponent<CardAcciones>(58);
            builder.AddComponentParameter(59, "Class", "card-footer border-top text-right");
            builder.AddAttribute(60, "ChildContent", (RenderFragment)RenderAcciones);
            builder.CloseComponent();
        }

        private void RenderCabecera(RenderTreeBuilder builder)
        {
            // AddContent writes Titulo as text, so any markup in the title is shown literally
            // rather than interpreted.
            RenderFragment titulo = b => b.AddContent(20, Titulo);

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "row");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "col");
            builder.OpenComponent<Texto>(16);
            builder.AddComponentParameter(17, "Typo", Typo.h5);
            builder.AddComponentParameter(18, "Class", "mb-0");
            builder.AddAttribute(19, "ChildContent", titulo);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderContenido(RenderTreeBuilder builder)
        {
            RenderFragment etiquetaNombre = b => b.AddContent(34, "Nombre");
            // This label is emitted as raw markup, while the name label is text, and both are
            // fixed strings.
            RenderFragment etiquetaClasificacion = b => b.AddMarkupContent(51, "Clasificación");

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "form-row");

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col-sm-6");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "form-group");
            builder.OpenComponent<InputLabel>(31);
            // This value matches the id "nombre" given to the text field just below.
            builder.AddComponentParameter(32, "for", "nombre");
            builder.AddAttribute(33, "ChildContent", etiquetaNombre);
            builder.CloseComponent();
            builder.AddMarkupContent(35, "                     \n                        ");
            builder.OpenComponent<CampoTexto<string>>(36);
            builder.AddComponentParameter(37, "id", "nombre");
            builder.AddComponentParameter(38, "Type", InputType.Text);
            builder.AddComponentParameter(39, "Placeholder", "Nombre");
            // The expression names the model property, and Value and ValueChanged carry the
            // current value and its write-back.
            builder.AddComponentParameter(40, "For", (System.Linq.Expressions.Expression<System.Func<string>>)(() => CuentasContables.Nombre));
            builder.AddComponentParameter(41, "Value", CuentasContables.Nombre);
            // Assigning here updates the shared model immediately, so the parent posts exactly
            // what was typed without copying anything back.
            builder.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => CuentasContables.Nombre = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(43, "\n                ");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "col-sm-6");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "form-group");
            builder.OpenComponent<InputLabel>(48);
            builder.AddComponentParameter(49, "for", "Clasificacion");
            builder.AddAttribute(50, "ChildContent", etiquetaClasificacion);
            builder.CloseComponent();
            builder.AddMarkupContent(52, "\n                        ");
            builder.OpenComponent<SelectorEnum<Clasificacion>>(53);
            // Value, ValueChanged and ValueExpression together form the same trio that @bind-Value
            // would generate for the enum selector.
            builder.AddComponentParameter(54, "Value", CuentasContables.Clasificacion);
            builder.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<Clasificacion>(this, valor => CuentasContables.Clasificacion = valor));
            builder.AddComponentParameter(56, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<Clasificacion>>)(() => CuentasContables.Clasificacion));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderAcciones(RenderTreeBuilder builder)
        {
            // The button content is an icon followed by the text Guardar.
            RenderFragment contenidoBoton = b =>
            {
                b.OpenComponent<Icono>(65);
                b.AddComponentParameter(66, "Icon", "fas fa-check fs--2 mr-1");
                b.CloseComponent();
                b.AddContent(67, "Guardar");
            };

            builder.OpenComponent<Boton>(61);
            builder.AddComponentParameter(62, "Class", "btn btn-falcon-default btn-sm mr-2");
            // The submit type is what ties this button to the surrounding EditForm's validation
            // and OnValidSubmit, as no click handler is attached.
            builder.AddComponentParameter(63, "ButtonType", ButtonType.Submit);
            builder.AddAttribute(64, "ChildContent", contenidoBoton);
            builder.CloseComponent();
        }
    }
}
