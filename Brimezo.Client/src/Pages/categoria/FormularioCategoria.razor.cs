/*
 * Renders a card-shaped form for editing a Categoria's name. The card has a header showing Titulo
 * and a body holding an EditForm. The form's only field writes each change straight into
 * Categoria.Nombre. Its submit button lets EditForm validate Categoria and then raise the parent's
 * OnValidSubmit. The parent must set Categoria before the first render because the field reads
 * Nombre from it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Shared.Models.ConfigProducto;
using ButtonType = Brimezo.Client.BrimezoBlazor.Enum.ButtonType;
using InputType = Brimezo.Client.BrimezoBlazor.Enum.InputType;
using Typo = Brimezo.Client.BrimezoBlazor.Enum.Typo;

namespace Brimezo.Client.Pages.categoria
{
    public partial class FormularioCategoria : ComponentBase
    {
        /// <summary>
        /// Serves both as the EditForm model and as the target of the text field's updates; a null
        /// value makes the field's Nombre read throw while rendering.
        /// </summary>
        [Parameter] public Categoria Categoria { get; set; }
        /// <summary>
        /// Raised only after EditForm finds the model valid; the parent receives no arguments.
        /// </summary>
        [Parameter] public EventCallback OnValidSubmit { get; set; }
        [Parameter] public string Titulo { get; set; }
        [Parameter] public string PlaceHolder { get; set; }

        /// <summary>
        /// Builds the markup by hand; each sequence number is a fixed constant per call site so the
        /// renderer can diff successive renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card h-100");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddAttribute(4, "Class", "card-header");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenComponent<Texto>(6);
                    cabecera.AddAttribute(7, "Typo", Typo.h5);
                    cabecera.AddAttribute(8, "ChildContent", (RenderFragment)(texto => texto.AddContent(9, Titulo)));
                    cabecera.CloseComponent();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(11);
                tarjeta.AddAttribute(12, "Class", "bg-light card-body");
                tarjeta.AddAttribute(13, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenComponent<EditForm>(14);
                    contenido.AddAttribute(15, "Model", Categoria);
                    // Adapts the parameterless callback to the EventCallback<EditContext> that
                    // EditForm expects; the EditContext it passes is dropped.
                    contenido.AddAttribute(16, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
                    contenido.AddAttribute(17, "ChildContent", (RenderFragment<EditContext>)(context => formulario =>
                    {
                        formulario.OpenElement(18, "div");
                        formulario.AddAttribute(19, "class", "form-group");
                        formulario.OpenComponent<CampoTexto<string>>(20);
                        formulario.AddAttribute(21, "Id", "categoria");
                        formulario.AddAttribute(22, "PlaceHolder", PlaceHolder);
                        formulario.AddAttribute(23, "InputType", InputType.Text);
                        // Together with ValueChanged this forms a manual two-way binding: Value
                        // pushes the current name down, ValueChanged writes typed text back.
                        formulario.AddAttribute(24, "Value", Categoria.Nombre);
                        // Assigns onto the Categoria parameter itself, so EditForm validates the
                        // updated name on submit.
                        formulario.AddAttribute(25, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Categoria.Nombre = valor));
                        formulario.CloseComponent();
                        formulario.CloseElement();

                        formulario.OpenComponent<Boton>(27);
                        formulario.AddAttribute(28, "Class", "btn btn-primary btn-block");
                        // A submit button makes EditForm run validation, so an invalid model never
                        // reaches OnValidSubmit.
                        formulario.AddAttribute(29, "ButtonType", ButtonType.Submit);
                        formulario.AddAttribute(30, "ChildContent", (RenderFragment)(boton => boton.AddContent(31, "Guardar")));
                        formulario.CloseComponent();
                    }));
                    contenido.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
