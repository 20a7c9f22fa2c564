/*
 * Renders an edit form for one Impuesto tax setup and tells the parent when a submit passes
 * validation. The parent supplies the Impuesto parameter, which is both the EditForm model and the
 * object each control reads from and writes back to, so edits reach its properties as the user
 * changes each field. On submit, a DataAnnotationsValidator checks the model, and only when it
 * passes does EditForm invoke the parent's OnValidSubmit callback. The page is a card with a title
 * header, a body of seven fields and three checkboxes, and a footer holding the save button.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace Brimezo.Client.Pages.impuesto
{
    /// <summary>
    /// Has no state of its own beyond the two parameters. Every value shown comes from Impuesto,
    /// and the only outward signal is OnValidSubmit, so a parent that reuses the component must
    /// pass the object it wants edited.
    /// </summary>
    public class FormularioImpuesto : ComponentBase
    {
        /// <summary>
        /// Builds the render tree by opening and closing components and elements in strict nesting
        /// order. Each Open call must be matched by its Close call at the same level, or the tree
        /// is malformed. The integer passed first to each call is the sequence number Blazor's
        /// diffing uses to match frames between renders, so each must stay constant and unique for
        /// its position and increase through the method. New entries need fresh numbers, not reused
        /// ones.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // EditForm is the outer frame and owns the EditContext for the whole form. It needs a
            // non-null Model (or an EditContext) when it first renders, so Impuesto must already
            // be set by the parent before this component renders.
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.EditForm>(
                0);
            // Passing Impuesto as Model makes EditForm build its EditContext around this object.
            // The validator and the field expressions further down all refer to this same
            // instance.
            __builder.AddComponentParameter(1, "Model", Impuesto);
            // Wraps the parameterless OnValidSubmit in an EventCallback<EditContext>, so the
            // EditContext is not forwarded to the parent. Because the receiver is this, the
            // component re-renders after the callback completes. If the parent never set
            // OnValidSubmit, the default callback has no delegate, and a valid submit then does
            // nothing visible.
            __builder.AddComponentParameter(
                2, "OnValidSubmit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            // The form body is a RenderFragment<EditContext>. Its context argument goes unused,
            // because every field binds straight to Impuesto instead.
            __builder.AddComponentParameter(
                3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<EditContext>)((context) => (__builder2) =>
                {
                    // Adds data-annotation validation to the EditForm's EditContext, so attributes
                    // declared on the Impuesto model decide whether a submit counts as valid.
                    // Without it, OnValidSubmit would fire whenever no other validator reports
                    // errors.
                    __builder2.OpenComponent<Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(4);
                    __builder2.CloseComponent();
                    // Whitespace markup between frames only carries the layout spacing. It holds
                    // its own sequence number and must stay in order with its neighbours.
                    __builder2.AddMarkupContent(5, "\n    ");
                    // Card wraps the whole form, and its inline white background and card classes
                    // are passed as parameters. Its three children follow in fixed order: the
                    // CardCabecera header, the CardContenido body and the CardAcciones footer.
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.Card>(6);
                    __builder2.AddComponentParameter(7, "Style", "background-color:#fff;");
                    __builder2.AddComponentParameter(8, "Class", "card mb-3");
                    // Each nested ChildContent lambda receives its own builder (__builder3,
                    // __builder4, __builder5). Code inside a fragment must use that fragment's
                    // builder, not an outer one, because the fragment runs later, when the child
                    // component renders it.
                    __builder2.AddComponentParameter(
                        9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                        {
                            // The header holds only a fixed title, rendered through the Texto
                            // component with Typo.h5.
                            __builder3.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardCabecera>(10);
                            __builder3.AddComponentParameter(11, "Class", "card-header");
                            __builder3.AddComponentParameter(
                                12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                                {
                                    __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Tipografia.Texto>(13);
                                    __builder4.AddComponentParameter(14, "Typo", global::Brimezo.Client.BrimezoBlazor.Enum.Typo.h5);
                                    __builder4.AddComponentParameter(
                                        15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                            __builder5.AddContent(16, "Impuestos");
                                        }
                                        ));
                                    __builder4.CloseComponent();
                                }
                                ));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(17, "\n        ");
                            // The body holds every editable field. Each field follows the same
                            // pattern: a col div, then a form-group div, then an InputLabel whose
                            // for value matches the id given to the control, and then the control
                            // itself.
                            __builder3.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardContenido>(18);
                            __builder3.AddComponentParameter(19, "Class", "card-body border-top");
                            __builder3.AddComponentParameter(
                                20, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                                {
                                    // One form-row holds all ten controls. The first seven sit in
                                    // col-sm-3 columns, so four fit per row at small widths and
                                    // above. The last three checkboxes use col-sm-4, so they fill
                                    // one row of twelve grid units.
                                    __builder4.OpenElement(21, "div");
                                    __builder4.AddAttribute(22, "class", "form-row");
                                    __builder4.OpenElement(23, "div");
                                    __builder4.AddAttribute(24, "class", "col-sm-3");
                                    __builder4.OpenElement(25, "div");
                                    __builder4.AddAttribute(26, "class", "form-group");
                                    // The label's for value matches the id passed to the control
                                    // in the next call. Renaming one without the other breaks the
                                    // link between label and input.
                                    __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(27);
                                    __builder4.AddComponentParameter(28, "for", "descripcion");
                                    __builder4.AddComponentParameter(
                                        29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                            __builder5.AddContent(30, "Nombre");
                                        }
                                        ));
                                    __builder4.CloseComponent();
                                    __builder4.AddMarkupContent(31, "\n                        ");
                                    // Binds the name to Impuesto.Descripcion in both directions.
                                    // The current value is passed in, and the change callback
                                    // assigns the new string back to the property. The lambda ()
                                    // => Impuesto.Descripcion is the field expression that lets
                                    // the EditContext track this field. This field is also given
                                    // InputType.Text.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateCampoTexto_0(__builder4, 32, 33, "descripcion", 34, "Nombre", 35, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 36, () => Impuesto.Descripcion, 37, Impuesto.Descripcion, 38, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.Descripcion = __value, Impuesto.Descripcion)));
                                    // Closes the form-group div and then the col-sm-3 div. The
                                    // same pair of closes follows every field below.
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    __builder4.AddMarkupContent(39, "\n                ");
                                    __builder4.OpenElement(40, "div");
                                    __builder4.AddAttribute(41, "class", "col-sm-3");
                                    __builder4.OpenElement(42, "div");
                                    __builder4.AddAttribute(43, "class", "form-group");
                                    __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(44);
                                    __builder4.AddComponentParameter(45, "for", "clave");
                                    __builder4.AddComponentParameter(
                                        46, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                            __builder5.AddContent(47, "Clave de Impuesto");
                                        }
                                        ));
                                    __builder4.CloseComponent();
                                    __builder4.AddMarkupContent(48, "\n                        ");
                                    // Binds Impuesto.ClaveImpuesto with the same value, callback
                                    // and expression pattern as the name field. Unlike the name
                                    // field, no InputType is passed here.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateCampoTexto_1(__builder4, 49, 50, "clave", 51, "Clave de Impuesto", 52, () => Impuesto.ClaveImpuesto, 53, Impuesto.ClaveImpuesto, 54, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.ClaveImpuesto = __value, Impuesto.ClaveImpuesto)));
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    __builder4.AddMarkupContent(55, "\n                ");
                                    __builder4.OpenElement(56, "div");
                                    __builder4.AddAttribute(57, "class", "col-sm-3");
                                    __builder4.OpenElement(58, "div");
                                    __builder4.AddAttribute(59, "class", "form-group");
                                    __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(60);
                                    __builder4.AddComponentParameter(61, "for", "valorminimo");
                                    __builder4.AddComponentParameter(
                                        62, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                            __builder5.AddContent(63, "Valor Minimo");
                                        }
                                        ));
                                    __builder4.CloseComponent();
                                    __builder4.AddMarkupContent(64, "\n                        ");
                                    // Binds the decimal Impuesto.ValorMinimo through a numeric
                                    // input that has the small form-control classes and the id
                                    // valorminimo. The EventCallback is typed decimal, so the
                                    // value that reaches the model is already a decimal, not text.
                                    // The trailing expression identifies the field for validation.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateInputNumber_2(__builder4, 65, 66, "valorminimo", 67, "form-control form-control-sm", 68, Impuesto.ValorMinimo, 69, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<decimal>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.ValorMinimo = __value, Impuesto.ValorMinimo)), 70, () => Impuesto.ValorMinimo);
                                    __builder4.AddMarkupContent(71, "\n                        ");
                                    // Shows validation messages for ValorMinimo, matched through
                                    // the same expression as the input above. Only the three
                                    // decimal fields get a ValidationMessage placed in this form.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateValidationMessage_3(__builder4, 72, 73, () => Impuesto.ValorMinimo);
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    __builder4.AddMarkupContent(74, "\n                ");
                                    __builder4.OpenElement(75, "div");
                                    __builder4.AddAttribute(76, "class", "col-sm-3");
                                    __builder4.OpenElement(77, "div");
                                    __builder4.AddAttribute(78, "class", "form-group");
                                    __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(79);
                                    __builder4.AddComponentParameter(80, "for", "valormaximo");
                                    __builder4.AddComponentParameter(
                                        81, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                            // This label is added as markup rather than as text
                                            // content, unlike the other labels, so the string goes
                                            // into the DOM without being encoded.
                                            __builder5.AddMarkupContent(82, "Valor Máximo");
                                        }
                                        ));
                                    __builder4.CloseComponent();
                                    __builder4.AddMarkupContent(83, "\n                        ");
                                    // Binds Impuesto.ValorMaximo the same way as the minimum. The
                                    // component compares neither value with the other, so any
                                    // check that the minimum does not exceed the maximum must come
                                    // from the model's annotations.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateInputNumber_4(__builder4, 84, 85, "valormaximo", 86, "form-control form-control-sm", 87, Impuesto.ValorMaximo, 88, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<decimal>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.ValorMaximo = __value, Impuesto.ValorMaximo)), 89, () => Impuesto.ValorMaximo);
                                    __builder4.AddMarkupContent(90, "             \n                        ");
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateValidationMessage_5(__builder4, 91, 92, () => Impuesto.ValorMaximo);
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    __builder4.AddMarkupContent(93, "\n                ");
                                    __builder4.OpenElement(94, "div");
                                    __builder4.AddAttribute(95, "class", "col-sm-3");
                                    __builder4.OpenElement(96, "div");
                                    __builder4.AddAttribute(97, "class", "form-group");
                                    __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(98);
                                    __builder4.AddComponentParameter(99, "for", "tasa");
                                    __builder4.AddComponentParameter(
                                        100, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                            __builder5.AddContent(101, "Tasa");
                                        }
                                        ));
                                    __builder4.CloseComponent();
                                    __builder4.AddMarkupContent(102, "\n                        ");
                                    // Binds the decimal Impuesto.Tasa. No scaling or rounding
                                    // happens in this component, so the decimal the user enters is
                                    // stored as is.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateInputNumber_6(__builder4, 103, 104, "tasa", 105, "form-control form-control-sm", 106, Impuesto.Tasa, 107, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<decimal>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.Tasa = __value, Impuesto.Tasa)), 108, () => Impuesto.Tasa);
                                    __builder4.AddMarkupContent(109, "                      \n                        ");
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateValidationMessage_7(__builder4, 110, 111, () => Impuesto.Tasa);
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    __builder4.AddMarkupContent(112, "\n                ");
                                    __builder4.OpenElement(113, "div");
                                    __builder4.AddAttribute(114, "class", "col-sm-3");
                                    __builder4.OpenElement(115, "div");
                                    __builder4.AddAttribute(116, "class", "form-group");
                                    __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(117);
                                    __builder4.AddComponentParameter(118, "for", "rangoofijo");
                                    __builder4.AddComponentParameter(
                                        119, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                            __builder5.AddContent(120, "Rango o Fijo");
                                        }
                                        ));
                                    __builder4.CloseComponent();
                                    __builder4.AddMarkupContent(121, "\n                        ");
                                    // Binds the RangoOFijo enum property through SelectorEnum. The
                                    // callback is typed with the enum, so the selected value is
                                    // written back to Impuesto.RangoOFijo as the enum itself.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateSelectorEnum_8(__builder4, 122, 123, Impuesto.RangoOFijo, 124, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Brimezo.Shared.Models.ConfigProducto.RangoOFijo>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.RangoOFijo = __value, Impuesto.RangoOFijo)), 125, () => Impuesto.RangoOFijo);
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    __builder4.AddMarkupContent(126, "\n                ");
                                    __builder4.OpenElement(127, "div");
                                    __builder4.AddAttribute(128, "class", "col-sm-3");
                                    __builder4.OpenElement(129, "div");
                                    __builder4.AddAttribute(130, "class", "form-group");
                                    __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(131);
                                    __builder4.AddComponentParameter(132, "for", "factor");
                                    __builder4.AddComponentParameter(
                                        133, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                            __builder5.AddContent(134, "Factor");
                                        }
                                        ));
                                    __builder4.CloseComponent();
                                    __builder4.AddMarkupContent(135, "\n                        ");
                                    // Binds Impuesto.Factor with the same enum selector pattern,
                                    // using its own enum type Factor.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateSelectorEnum_9(__builder4, 136, 137, Impuesto.Factor, 138, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Brimezo.Shared.Models.ConfigProducto.Factor>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.Factor = __value, Impuesto.Factor)), 139, () => Impuesto.Factor);
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    __builder4.AddMarkupContent(140, "\n                ");
                                    __builder4.OpenElement(141, "div");
                                    __builder4.AddAttribute(142, "class", "col-sm-3");
                                    __builder4.OpenElement(143, "div");
                                    __builder4.AddAttribute(144, "class", "form-group");
                                    __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(145);
                                    __builder4.AddComponentParameter(146, "for", "localfederal");
                                    __builder4.AddComponentParameter(
                                        147, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                            __builder5.AddContent(148, "Local o Federal");
                                        }
                                        ));
                                    __builder4.CloseComponent();
                                    __builder4.AddMarkupContent(149, "\n                        ");
                                    // Binds Impuesto.LocalOFederal with the same enum selector
                                    // pattern.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateSelectorEnum_10(__builder4, 150, 151, Impuesto.LocalOFederal, 152, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Brimezo.Shared.Models.ConfigProducto.LocalOFederal>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.LocalOFederal = __value, Impuesto.LocalOFederal)), 153, () => Impuesto.LocalOFederal);
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    __builder4.AddMarkupContent(154, "\n                ");
                                    // The three checkboxes switch to col-sm-4 columns and carry no
                                    // InputLabel, because each CasillaVerificacion receives its
                                    // label text as its first value.
                                    __builder4.OpenElement(155, "div");
                                    __builder4.AddAttribute(156, "class", "col-sm-4");
                                    __builder4.OpenElement(157, "div");
                                    __builder4.AddAttribute(158, "class", "form-group");
                                    // Binds the bool Impuesto.Retención, passing the label text
                                    // and then the current value. The callback writes the new bool
                                    // back to the property. No field expression is passed here,
                                    // unlike the numeric and enum controls.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateCasillaVerificacion_11(__builder4, 159, 160, "Retención", 161, Impuesto.Retención, 162, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.Retención = __value, Impuesto.Retención)));
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    __builder4.AddMarkupContent(163, "\n                ");
                                    __builder4.OpenElement(164, "div");
                                    __builder4.AddAttribute(165, "class", "col-sm-4");
                                    __builder4.OpenElement(166, "div");
                                    __builder4.AddAttribute(167, "class", "form-group");
                                    // Binds the bool Impuesto.Traslado in the same way. Retención
                                    // and Traslado are separate properties, so the form does not
                                    // stop both from being set at once.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateCasillaVerificacion_12(__builder4, 168, 169, "Traslado", 170, Impuesto.Traslado, 171, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.Traslado = __value, Impuesto.Traslado)));
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    __builder4.AddMarkupContent(172, "\n                ");
                                    __builder4.OpenElement(173, "div");
                                    __builder4.AddAttribute(174, "class", "col-sm-4");
                                    __builder4.OpenElement(175, "div");
                                    __builder4.AddAttribute(176, "class", "form-group");
                                    // Binds the bool Impuesto.Activo in the same way as the other
                                    // two checkboxes.
                                    __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto.TypeInference.CreateCasillaVerificacion_13(__builder4, 177, 178, "Activo", 179, Impuesto.Activo, 180, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Impuesto.Activo = __value, Impuesto.Activo)));
                                    __builder4.CloseElement();
                                    __builder4.CloseElement();
                                    // This third close ends the form-row div opened at the start
                                    // of the body. Any new field must be added before it.
                                    __builder4.CloseElement();
                                }
                                ));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(181, "\n        ");
                            // The footer holds the single action, right-aligned by the text-right
                            // class.
                            __builder3.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardAcciones>(182);
                            __builder3.AddComponentParameter(183, "Class", "card-footer border-top text-right");
                            __builder3.AddComponentParameter(
                                184, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                                {
                                    // The save button is the only control in the form given
                                    // ButtonType.Submit. Submitting the enclosing EditForm is what
                                    // triggers validation and, on success, OnValidSubmit. No click
                                    // handler is attached here.
                                    __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Boton.Boton>(185);
                                    __builder4.AddComponentParameter(186, "Class", "btn btn-falcon-default btn-sm mr-2");
                                    __builder4.AddComponentParameter(187, "ButtonType", global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType.Submit);
                                    __builder4.AddComponentParameter(
                                        188, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                                        {
                                            __builder5.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono>(189);
                                            __builder5.AddComponentParameter(190, "Icon", "fas fa-check fs--2 mr-1");
                                            __builder5.CloseComponent();
                                            // Text content placed after the Icono inside the
                                            // button, so the check icon sits before the label.
                                            __builder5.AddMarkupContent(191, " Guardar\n            ");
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
            // Closes the EditForm opened at the start, which ends the whole tree.
            __builder.CloseComponent();
        }

        /// <summary>
        /// Must be set by the parent before the first render, because it is the EditForm model. The
        /// bindings write into this object directly and keep no separate copy.
        /// </summary>
        [Microsoft.AspNetCore.Components.Parameter] public Brimezo.Shared.Models.ConfigProducto.Impuesto Impuesto { get; set; }

        /// <summary>
        /// Invoked with no arguments, and only after a submit passes validation. Saving the edited
        /// Impuesto is left entirely to the handler the parent supplies.
        /// </summary>
        [Microsoft.AspNetCore.Components.Parameter] public Microsoft.AspNetCore.Components.EventCallback OnValidSubmit { get; set; }
    }
}

namespace __Blazor.Brimezo.Client.Pages.impuesto.FormularioImpuesto
{
    /// <summary>
    /// The generic helpers the form's render code calls to open each generic field with its type
    /// inferred from the bound value (the markup names no type argument).
    /// </summary>
    internal static class TypeInference
    {
        public static void CreateCampoTexto_0<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String Id, int __seq1, global::System.String Label, int __seq2, global::Brimezo.Client.BrimezoBlazor.Enum.InputType InputType, int __seqE, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> ValueExpression, int __seqV, TValue Value, int __seqC, global::Microsoft.AspNetCore.Components.EventCallback<TValue> ValueChanged)
        {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.CampoTexto<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "Id", Id);
        __builder.AddComponentParameter(__seq1, "Label", Label);
        __builder.AddComponentParameter(__seq2, "InputType", InputType);
        __builder.AddComponentParameter(__seqE, "ValueExpression", ValueExpression);
        __builder.AddComponentParameter(__seqV, "Value", Value);
        __builder.AddComponentParameter(__seqC, "ValueChanged", ValueChanged);
        __builder.CloseComponent();
        }
        public static void CreateCampoTexto_1<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String Id, int __seq1, global::System.String Label, int __seqE, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> ValueExpression, int __seqV, TValue Value, int __seqC, global::Microsoft.AspNetCore.Components.EventCallback<TValue> ValueChanged)
        {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.CampoTexto<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "Id", Id);
        __builder.AddComponentParameter(__seq1, "Label", Label);
        __builder.AddComponentParameter(__seqE, "ValueExpression", ValueExpression);
        __builder.AddComponentParameter(__seqV, "Value", Value);
        __builder.AddComponentParameter(__seqC, "ValueChanged", ValueChanged);
        __builder.CloseComponent();
        }
        public static void CreateInputNumber_2<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Object id, int __seq1, global::System.Object __arg1, int __seq2, TValue Value, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<TValue> ValueChanged, int __seq4, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> ValueExpression)
        {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.InputNumber<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "id", id);
        __builder.AddComponentParameter(__seq1, "class", __arg1);
        __builder.AddComponentParameter(__seq2, "Value", Value);
        __builder.AddComponentParameter(__seq3, "ValueChanged", ValueChanged);
        __builder.AddComponentParameter(__seq4, "ValueExpression", ValueExpression);
        __builder.CloseComponent();
        }
        public static void CreateValidationMessage_3<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> For)
        {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.ValidationMessage<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "For", For);
        __builder.CloseComponent();
        }
        public static void CreateInputNumber_4<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Object id, int __seq1, global::System.Object __arg1, int __seq2, TValue Value, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<TValue> ValueChanged, int __seq4, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> ValueExpression)
        {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.InputNumber<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "id", id);
        __builder.AddComponentParameter(__seq1, "class", __arg1);
        __builder.AddComponentParameter(__seq2, "Value", Value);
        __builder.AddComponentParameter(__seq3, "ValueChanged", ValueChanged);
        __builder.AddComponentParameter(__seq4, "ValueExpression", ValueExpression);
        __builder.CloseComponent();
        }
        public static void CreateValidationMessage_5<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> For)
        {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.ValidationMessage<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "For", For);
        __builder.CloseComponent();
        }
        public static void CreateInputNumber_6<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Object id, int __seq1, global::System.Object __arg1, int __seq2, TValue Value, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<TValue> ValueChanged, int __seq4, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> ValueExpression)
        {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.InputNumber<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "id", id);
        __builder.AddComponentParameter(__seq1, "class", __arg1);
        __builder.AddComponentParameter(__seq2, "Value", Value);
        __builder.AddComponentParameter(__seq3, "ValueChanged", ValueChanged);
        __builder.AddComponentParameter(__seq4, "ValueExpression", ValueExpression);
        __builder.CloseComponent();
        }
        public static void CreateValidationMessage_7<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> For)
        {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.ValidationMessage<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "For", For);
        __builder.CloseComponent();
        }
        public static void CreateSelectorEnum_8<TEnum>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, TEnum Value, int __seq1, global::Microsoft.AspNetCore.Components.EventCallback<TEnum> ValueChanged, int __seq2, global::System.Linq.Expressions.Expression<global::System.Func<TEnum>> ValueExpression) where TEnum : struct, global::System.Enum
        {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.SelectorEnum<TEnum>>(seq);
        __builder.AddComponentParameter(__seq0, "Value", Value);
        __builder.AddComponentParameter(__seq1, "ValueChanged", ValueChanged);
        __builder.AddComponentParameter(__seq2, "ValueExpression", ValueExpression);
        __builder.CloseComponent();
        }
        public static void CreateSelectorEnum_9<TEnum>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, TEnum Value, int __seq1, global::Microsoft.AspNetCore.Components.EventCallback<TEnum> ValueChanged, int __seq2, global::System.Linq.Expressions.Expression<global::System.Func<TEnum>> ValueExpression) where TEnum : struct, global::System.Enum
        {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.SelectorEnum<TEnum>>(seq);
        __builder.AddComponentParameter(__seq0, "Value", Value);
        __builder.AddComponentParameter(__seq1, "ValueChanged", ValueChanged);
        __builder.AddComponentParameter(__seq2, "ValueExpression", ValueExpression);
        __builder.CloseComponent();
        }
        public static void CreateSelectorEnum_10<TEnum>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, TEnum Value, int __seq1, global::Microsoft.AspNetCore.Components.EventCallback<TEnum> ValueChanged, int __seq2, global::System.Linq.Expressions.Expression<global::System.Func<TEnum>> ValueExpression) where TEnum : struct, global::System.Enum
        {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.SelectorEnum<TEnum>>(seq);
        __builder.AddComponentParameter(__seq0, "Value", Value);
        __builder.AddComponentParameter(__seq1, "ValueChanged", ValueChanged);
        __builder.AddComponentParameter(__seq2, "ValueExpression", ValueExpression);
        __builder.CloseComponent();
        }
        public static void CreateCasillaVerificacion_11<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String Label, int __seq1, T Value, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<T> ValueChanged)
        {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.CasillaVerificacion<T>>(seq);
        __builder.AddComponentParameter(__seq0, "Label", Label);
        __builder.AddComponentParameter(__seq1, "Value", Value);
        __builder.AddComponentParameter(__seq2, "ValueChanged", ValueChanged);
        __builder.CloseComponent();
        }
        public static void CreateCasillaVerificacion_12<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String Label, int __seq1, T Value, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<T> ValueChanged)
        {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.CasillaVerificacion<T>>(seq);
        __builder.AddComponentParameter(__seq0, "Label", Label);
        __builder.AddComponentParameter(__seq1, "Value", Value);
        __builder.AddComponentParameter(__seq2, "ValueChanged", ValueChanged);
        __builder.CloseComponent();
        }
        public static void CreateCasillaVerificacion_13<T>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String Label, int __seq1, T Value, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<T> ValueChanged)
        {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.CasillaVerificacion<T>>(seq);
        __builder.AddComponentParameter(__seq0, "Label", Label);
        __builder.AddComponentParameter(__seq1, "Value", Value);
        __builder.AddComponentParameter(__seq2, "ValueChanged", ValueChanged);
        __builder.CloseComponent();
        }
    }
}
