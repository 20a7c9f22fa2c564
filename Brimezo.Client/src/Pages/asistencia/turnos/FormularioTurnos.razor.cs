/*
 * Renders a card whose header shows a caller-supplied title and whose body holds a form for a
 * Turnos object: a text field for Nombre and three time inputs for HoradeEntrada, HoradeSalida and
 * Tolerancia. Every field writes straight back into the Turnos instance the parent passes in, so
 * the parent sees each edit on its own object without any copy being returned. Pressing the
 * Guardar button submits the EditForm, and only a submit that passes validation invokes the
 * parent's OnValidSubmit callback. The parent must set Turnos before the first render, because the
 * markup reads its properties directly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Client.Pages.asistencia.turnos
{
    /// <summary>
    /// Holds no state of its own: everything shown comes from the four parameters, and every edit
    /// lands on the Turnos parameter object.
    /// </summary>
    public class FormularioTurnos : ComponentBase
    {
        /// <summary>
        /// The integer passed with each Open/Add call is a fixed sequence number the Blazor
        /// renderer uses to match nodes between renders, so each must stay constant for its call
        /// site and unique within this method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<CardContenido>(0);
            __builder.AddAttribute(1, "Class", "card h-100");
            // Each nested lambda is the ChildContent fragment of the component opened just before
            // it, which gives the tree card, header, body, form, fields.
            __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<CardCabecera>(3);
                __builder2.AddAttribute(4, "Class", "card-header");
                __builder2.AddAttribute(5, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<Texto>(6);
                    __builder3.AddAttribute(7, "Typo", Typo.h5);
                    __builder3.AddAttribute(8, "ChildContent", (RenderFragment)((__builder4) => {
                        // A null Titulo adds empty text, so the header still renders with no
                        // heading text.
                        __builder4.AddContent(9, Titulo);
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(10, "\n    ");
                __builder2.OpenComponent<CardContenido>(11);
                __builder2.AddAttribute(12, "Class", "bg-light card-body");
                __builder2.AddAttribute(13, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<EditForm>(14);
                    // The form tracks this same instance, so a null Turnos fails here and again at
                    // the reads of Turnos.Nombre and the time properties below.
                    __builder3.AddAttribute(15, "Model", (object)Turnos);
                    // OnValidSubmit takes no argument, so the EditContext the form supplies is
                    // dropped, and the parent reads the result from its own Turnos object.
                    __builder3.AddAttribute(16, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
                    // The context parameter is not used; the fields bind to Turnos directly rather
                    // than through the EditContext.
                    __builder3.AddAttribute(17, "ChildContent", (RenderFragment<EditContext>)((context) => (__builder4) => {
                        // This div wraps only the labels and inputs, and it closes after the
                        // Tolerancia input, so the submit button sits outside it but still inside
                        // the form.
                        __builder4.OpenElement(18, "div");
                        __builder4.AddAttribute(19, "class", "form-group");
                        __builder4.OpenComponent<InputLabel>(20);
                        __builder4.AddAttribute(21, "for", "nombre");
                        __builder4.AddAttribute(22, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(23, "Nombre");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(24, "\n                ");
                        __builder4.OpenComponent<InputTexto>(25);
                        __builder4.AddAttribute(26, "Type", InputType.Text);
                        __builder4.AddAttribute(27, "Id", "nombre");
                        // PlaceHolder applies only to this name field; the time inputs get none.
                        __builder4.AddAttribute(28, "PlaceHolder", PlaceHolder);
                        __builder4.AddAttribute(29, "Value", Turnos.Nombre);
                        // Two-way binding: Value shows the current Nombre, and ValueChanged
                        // assigns what the user typed back onto Turnos.Nombre.
                        __builder4.AddAttribute(30, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Turnos.Nombre = __value, Turnos.Nombre)));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(31, "\n                ");
                        __builder4.OpenComponent<InputLabel>(32);
                        __builder4.AddAttribute(33, "for", "HoradeEntrada");
                        __builder4.AddAttribute(34, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(35, "Hora de Entrada");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(36, "\n                ");
                        __builder4.OpenElement(37, "input");
                        __builder4.AddAttribute(38, "class", "form-control form-control-sm");
                        __builder4.AddAttribute(39, "id", "HoradeEntrada");
                        __builder4.AddAttribute(40, "type", "time");
                        // The value is rendered as text in the HH:mm:ss pattern with invariant
                        // culture, so a shift starting at 8:30 appears in the input as 08:30:00
                        // whatever the user's locale.
                        __builder4.AddAttribute(41, "value", BindConverter.FormatValue(Turnos.HoradeEntrada, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                        // On the browser's change event, the text is parsed back with the same
                        // format and culture and then assigned to HoradeEntrada, so the format
                        // used here and the format used above must stay the same.
                        __builder4.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, __value => Turnos.HoradeEntrada = __value, Turnos.HoradeEntrada, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                        // Tells the renderer that this onchange handler updates the value
                        // attribute, so the next render compares against what the user entered
                        // rather than overwriting it.
                        __builder4.SetUpdatesAttributeName("value");
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(43, "\n                ");
                        __builder4.OpenComponent<InputLabel>(44);
                        __builder4.AddAttribute(45, "for", "HoradeSalida");
                        __builder4.AddAttribute(46, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(47, "Hora de Salida");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(48, "\n                ");
                        // Same format, parse and sync rules as the entry time input, applied to
                        // HoradeSalida.
                        __builder4.OpenElement(49, "input");
                        __builder4.AddAttribute(50, "class", "form-control form-control-sm");
                        __builder4.AddAttribute(51, "id", "HoradeSalida");
                        __builder4.AddAttribute(52, "type", "time");
                        __builder4.AddAttribute(53, "value", BindConverter.FormatValue(Turnos.HoradeSalida, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                        __builder4.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, __value => Turnos.HoradeSalida = __value, Turnos.HoradeSalida, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                        __builder4.SetUpdatesAttributeName("value");
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(55, "\n                ");
                        __builder4.OpenComponent<InputLabel>(56);
                        __builder4.AddAttribute(57, "for", "Tolerancia");
                        __builder4.AddAttribute(58, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(59, "Tolerancia");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(60, "\n                ");
                        // Tolerancia is also entered through a time input in HH:mm:ss, so a
                        // tolerance of fifteen minutes is shown and typed as 00:15:00.
                        __builder4.OpenElement(61, "input");
                        __builder4.AddAttribute(62, "class", "form-control form-control-sm");
                        __builder4.AddAttribute(63, "id", "Tolerancia");
                        __builder4.AddAttribute(64, "type", "time");
                        __builder4.AddAttribute(65, "value", BindConverter.FormatValue(Turnos.Tolerancia, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                        __builder4.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, __value => Turnos.Tolerancia = __value, Turnos.Tolerancia, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
                        __builder4.SetUpdatesAttributeName("value");
                        __builder4.CloseElement();
                        // This second CloseElement ends the form-group div opened at the start of
                        // the form content.
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(67, "\n            ");
                        __builder4.OpenComponent<Boton>(68);
                        __builder4.AddAttribute(69, "Class", "btn btn-primary btn-block");
                        // As a submit button, a click makes the EditForm validate and, on success,
                        // call the OnValidSubmit handler above.
                        __builder4.AddAttribute(70, "ButtonType", ButtonType.Submit);
                        __builder4.AddAttribute(71, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(72, "Guardar");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }

        /// <summary>
        /// This is the shared object that every field reads and writes. It must be non-null when
        /// the component renders.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute()]
        public Turnos Turnos { get; set; }
        /// <summary>
        /// Invoked only after a valid submit. Saving the shift is left to the parent.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute()]
        public EventCallback OnValidSubmit { get; set; }
        /// <summary>
        /// Heading text shown in the card header.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute()]
        public string Titulo { get; set; }

        /// <summary>
        /// Hint text for the Nombre field only.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute()]
        public string PlaceHolder { get; set; }
    }
}
