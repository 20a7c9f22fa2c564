/*
 * Wraps an EditForm around the Departamento that the parent passes in. A labelled text field edits
 * its Nombre, and a submit button starts the form. A valid submission is forwarded to the parent's
 * OnValidSubmit callback. The parent owns both the object and the save action; this component only
 * edits that instance in place.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Divisor;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Client.Pages.departamento
{
    public class FormularioDepartamento : ComponentBase
    {
        /// <summary>
        /// Must be non-null, because it is the EditForm model and Nombre is read from it on every
        /// render.
        /// </summary>
        [Parameter] public Departamento Departamento { get; set; }
        [Parameter] public EventCallback OnValidSubmit { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", Departamento);
            // Adapts the parent's parameterless callback to EditForm's EditContext-typed one,
            // dropping the context argument. EditForm calls it only after the model passes
            // validation.
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder =>
            {
                formBuilder.OpenElement(4, "div");
                formBuilder.AddAttribute(5, "class", "form-group");
                formBuilder.OpenComponent<InputLabel>(6);
                formBuilder.AddComponentParameter(7, "for", "nombre");
                formBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(labelBuilder =>
                {
                    labelBuilder.AddContent(9, "Nombre");
                }));
                formBuilder.CloseComponent();
                formBuilder.OpenComponent<CampoTexto<string>>(10);
                formBuilder.AddComponentParameter(11, "Type", InputType.Text);
                formBuilder.AddComponentParameter(12, "Id", "nombre");
                formBuilder.AddComponentParameter(13, "Placeholder", "Nombre");
                formBuilder.AddComponentParameter(14, "Value", Departamento.Nombre);
                // Writes each new value straight into the parent's Departamento instance, so the
                // parent sees the edit without a separate copy step.
                formBuilder.AddComponentParameter(15, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, valor => Departamento.Nombre = valor));
                formBuilder.CloseComponent();
                formBuilder.CloseElement();

                formBuilder.OpenComponent<Divisor>(16);
                formBuilder.CloseComponent();

                formBuilder.OpenComponent<Boton>(17);
                formBuilder.AddComponentParameter(18, "Class", "btn btn-primary btn-block");
                // A submit-type button makes the browser submit the enclosing form, which is what
                // starts EditForm's validation.
                formBuilder.AddComponentParameter(19, "ButtonType", ButtonType.Submit);
                formBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(botonBuilder =>
                {
                    botonBuilder.AddContent(21, "Guardar");
                }));
                formBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
