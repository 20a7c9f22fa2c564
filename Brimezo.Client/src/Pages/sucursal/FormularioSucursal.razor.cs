/*
 * Renders a Blazor form that edits one Sucursal object in place. The parent supplies three things:
 * the Sucursal, the Es_EditarSucursal flag and the OnValidSubmit callback. Every input writes
 * straight into Sucursal or into the Direccion and Contacto objects in its two lists, so the
 * parent sees the changes on its own object without any copy step. The layout is an EditForm that
 * wraps a two-sided card: the branch fields and the Guardar button are on the left and the add
 * buttons are on the right. Below it come one card per address and one card per contact. Add and
 * remove clicks change the lists, and the re-render that follows each click rebuilds all cards
 * from the current list contents.
 */
#pragma warning disable 1591

namespace Brimezo.Client.Pages.sucursal
{
    using Microsoft.AspNetCore.Components;
    /// <summary>
    /// The component keeps no state of its own besides its parameters and the injected repository.
    /// Every address and contact card is derived again from Sucursal on each render, so the two
    /// lists alone decide what is shown and in which order.
    /// </summary>
    public class FormularioSucursal : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Describes the whole UI as one sequence of frames. Each call carries a fixed sequence
        /// number that the renderer uses to match frames between renders, which is why the numbers
        /// inside the two loops repeat on every iteration instead of counting up. Every Open call
        /// must be closed in the same nesting order, and each RenderFragment lambda opens and
        /// closes only its own frames.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // EditForm builds an EditContext around Sucursal and raises OnValidSubmit only when a
            // submit finds no validation errors. An invalid submit never reaches the parent's
            // callback.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.EditForm>(0);
            // The model is the parent's Sucursal reference itself. The EditContext therefore
            // tracks the same object that every binding below writes to, and the EditForm gets a
            // new model when the parent passes a different instance.
            __builder.AddComponentParameter(1, "Model", Sucursal);
            // Wraps the parent's parameterless EventCallback as a callback that takes an
            // EditContext. The EditContext argument is dropped, so the parent only learns that a
            // valid submit happened and must read the data from its own Sucursal object.
            __builder.AddComponentParameter(2, "OnValidSubmit", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Forms.EditContext>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Forms.EditContext>(this, OnValidSubmit)));
            // The form's content is a template over the EditContext. Everything from here to the
            // end of the method renders inside the form, including both loops, so the address and
            // contact inputs take part in the same submit and validation as the branch fields.
            __builder.AddAttribute(3, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => (__builder2) => {
                // Hooks the model's data annotation attributes into the EditContext. Without it,
                // no validation messages would be produced and every submit would count as valid.
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(4);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(5, "\n    ");
                // The two-sided card holds the branch data on its left side and the Opciones panel
                // with the add buttons on its right side.
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble.CardDoble>(6);
                __builder2.AddAttribute(7, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble.CardDobleIzquierda>(8);
                    __builder3.AddAttribute(9, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        // The left card stacks three parts: a header, a body with the five branch
                        // fields, and a footer with the save button.
                        __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.Card>(10);
                        __builder4.AddComponentParameter(11, "Class", "card mb-3");
                        __builder4.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardCabecera>(13);
                            __builder5.AddComponentParameter(14, "Class", "card-header");
                            __builder5.AddAttribute(15, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.OpenElement(16, "div");
                                __builder6.AddAttribute(17, "class", "row align-items-center");
                                __builder6.OpenElement(18, "div");
                                __builder6.AddAttribute(19, "class", "col");
                                __builder6.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Tipografia.Texto>(20);
                                __builder6.AddComponentParameter(21, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.Typo>(global::Brimezo.Client.BrimezoBlazor.Enum.Typo.h5));
                                __builder6.AddComponentParameter(22, "Class", "mb-0");
                                __builder6.AddAttribute(23, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.AddContent(24, "Sucursal");
                                }
                                ));
                                __builder6.CloseComponent();
                                __builder6.CloseElement();
                                __builder6.CloseElement();
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(25, "\n                ");
                            // Four single-value fields and one checkbox sit in one form-row. Each
                            // one is bound two-way to a property directly on Sucursal.
                            __builder5.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardContenido>(26);
                            __builder5.AddComponentParameter(27, "Class", "card-body bg-light border-top");
                            __builder5.AddAttribute(28, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.OpenElement(29, "div");
                                __builder6.AddAttribute(30, "class", "form-row");
                                __builder6.OpenElement(31, "div");
                                __builder6.AddAttribute(32, "class", "col-sm-3");
                                __builder6.OpenElement(33, "div");
                                __builder6.AddAttribute(34, "class", "form-group");
                                // The label's for value names the input it describes. The text
                                // field below receives the same string as its first argument.
                                __builder6.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(35);
                                __builder6.AddComponentParameter(36, "for", "nombre");
                                __builder6.AddAttribute(37, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.AddContent(38, "Nombre");
                                }
                                ));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(39, "\n                                ");
                                // Two-way binding: the current Sucursal.Nombre is passed in as the
                                // value, and the callback assigns the edited string back to it.
                                // Because the callback is created with this component as receiver,
                                // the component re-renders after each change.
                                __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_0<global::System.String>(__builder6, 40, 41, "nombre", 42, "Nombre", 43, Sucursal.Nombre, 44, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Sucursal.Nombre = __value, Sucursal.Nombre)));
                                __builder6.CloseElement();
                                __builder6.CloseElement();
                                __builder6.AddMarkupContent(45, "\n                        ");
                                __builder6.OpenElement(46, "div");
                                __builder6.AddAttribute(47, "class", "col-sm-3");
                                __builder6.OpenElement(48, "div");
                                __builder6.AddAttribute(49, "class", "form-group");
                                __builder6.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(50);
                                __builder6.AddComponentParameter(51, "for", "clave");
                                __builder6.AddAttribute(52, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.AddContent(53, "Clave");
                                }
                                ));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(54, "\n                                ");
                                // Same binding pattern as Nombre, writing into Sucursal.Clave.
                                __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_1<global::System.String>(__builder6, 55, 56, "clave", 57, "Clave", 58, Sucursal.Clave, 59, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Sucursal.Clave = __value, Sucursal.Clave)));
                                __builder6.CloseElement();
                                __builder6.CloseElement();
                                __builder6.AddMarkupContent(60, "\n                        ");
                                __builder6.OpenElement(61, "div");
                                __builder6.AddAttribute(62, "class", "col-sm-3");
                                __builder6.OpenElement(63, "div");
                                __builder6.AddAttribute(64, "class", "form-group");
                                __builder6.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(65);
                                __builder6.AddComponentParameter(66, "for", "region");
                                __builder6.AddAttribute(67, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.AddMarkupContent(68, "Región");
                                }
                                ));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(69, "\n                                ");
                                // Same binding pattern, writing into Sucursal.Region. The label
                                // text is passed as markup so that the accented character renders
                                // as written.
                                __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_2<global::System.String>(__builder6, 70, 71, "region", 72, "Región", 73, Sucursal.Region, 74, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Sucursal.Region = __value, Sucursal.Region)));
                                __builder6.CloseElement();
                                __builder6.CloseElement();
                                __builder6.AddMarkupContent(75, "\n                        ");
                                __builder6.OpenElement(76, "div");
                                __builder6.AddAttribute(77, "class", "col-sm-3");
                                __builder6.OpenElement(78, "div");
                                __builder6.AddAttribute(79, "class", "form-group");
                                __builder6.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(80);
                                __builder6.AddComponentParameter(81, "for", "sucursalde");
                                __builder6.AddAttribute(82, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.AddContent(83, "Sucursal De");
                                }
                                ));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(84, "\n                                ");
                                // The selector is typed on the SucursalDe enum and writes the
                                // chosen member back into Sucursal.SucursalDe. It also receives
                                // the expression () => Sucursal.SucursalDe, which identifies this
                                // property so the EditContext can attach validation state to it.
                                __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateSelectorEnum_3<global::Brimezo.Shared.Models.Nomina.SucursalDe>(__builder6, 85, 86, Sucursal.SucursalDe, 87, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Brimezo.Shared.Models.Nomina.SucursalDe>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Sucursal.SucursalDe = __value, Sucursal.SucursalDe)), 88, () => Sucursal.SucursalDe);
                                __builder6.CloseElement();
                                __builder6.CloseElement();
                                __builder6.AddMarkupContent(89, "\n                        ");
                                __builder6.OpenElement(90, "div");
                                __builder6.AddAttribute(91, "class", "col-sm-4");
                                __builder6.OpenElement(92, "div");
                                __builder6.AddAttribute(93, "class", "form-group");
                                // The checkbox writes its bool directly into
                                // Sucursal.EsSucursalConcesionada. Unlike the selector above, it
                                // receives no expression identifying the field.
                                __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCasillaVerificacion_4<global::System.Boolean>(__builder6, 94, 95, "Es Almacen Concesionado", 96, Sucursal.EsSucursalConcesionada, 97, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Sucursal.EsSucursalConcesionada = __value, Sucursal.EsSucursalConcesionada)));
                                __builder6.CloseElement();
                                __builder6.CloseElement();
                                __builder6.CloseElement();
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(98, "\n                ");
                            // The footer holds the only control that saves anything.
                            __builder5.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardAcciones>(99);
                            __builder5.AddComponentParameter(100, "Class", "card-footer border-top text-right");
                            __builder5.AddAttribute(101, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                // Save goes through the form rather than a click handler. This
                                // button is given ButtonType.Submit and has no onclick, so
                                // pressing it leads to the EditForm's validation and then to
                                // OnValidSubmit.
                                __builder6.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Boton.Boton>(102);
                                __builder6.AddComponentParameter(103, "Class", "btn btn-falcon-default btn-sm mr-2");
                                __builder6.AddComponentParameter(104, "ButtonType", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType>(global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType.Submit));
                                __builder6.AddAttribute(105, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono>(106);
                                    __builder7.AddComponentParameter(107, "Icon", "fas fa-check fs--2 mr-1");
                                    __builder7.CloseComponent();
                                    __builder7.AddContent(108, "Guardar");
                                }
                                ));
                                __builder6.CloseComponent();
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(109, "\n        ");
                    // The right side holds the Opciones panel. Its two buttons only grow the
                    // lists; they do not save or submit anything.
                    __builder3.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble.CardDobleDerecha>(110);
                    __builder3.AddAttribute(111, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        // The inline style sets a background colour on this card alongside the
                        // card classes.
                        __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.Card>(112);
                        __builder4.AddComponentParameter(113, "Style", "background-color:#fff;");
                        __builder4.AddComponentParameter(114, "Class", "card mb-3");
                        __builder4.AddAttribute(115, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardCabecera>(116);
                            __builder5.AddComponentParameter(117, "Class", "card-header");
                            __builder5.AddAttribute(118, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.OpenElement(119, "div");
                                __builder6.AddAttribute(120, "class", "row align-items-center");
                                __builder6.OpenElement(121, "div");
                                __builder6.AddAttribute(122, "class", "col");
                                __builder6.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Tipografia.Texto>(123);
                                __builder6.AddComponentParameter(124, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.Typo>(global::Brimezo.Client.BrimezoBlazor.Enum.Typo.h5));
                                __builder6.AddComponentParameter(125, "Class", "mb-2");
                                __builder6.AddAttribute(126, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.AddContent(127, "Opciones");
                                }
                                ));
                                __builder6.CloseComponent();
                                __builder6.CloseElement();
                                __builder6.CloseElement();
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(128, "\n                ");
                            __builder5.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardContenido>(129);
                            __builder5.AddComponentParameter(130, "Class", "card-body border-top");
                            __builder5.AddAttribute(131, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                // The add buttons are given ButtonType.Button, not the Submit type
                                // used by Guardar, and do their work in their onclick handlers.
                                __builder6.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Boton.Boton>(132);
                                __builder6.AddComponentParameter(133, "Class", "btn btn-primary d-block w-100");
                                __builder6.AddComponentParameter(134, "ButtonType", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType>(global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType.Button));
                                // Appends a blank Direccion to the list. The handler's receiver is
                                // this component, so a re-render follows the click and the address
                                // loop draws the new card last. For example, with two addresses, a
                                // click adds a third card headed Dirección 3.
                                __builder6.AddComponentParameter(135, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (args) => Sucursal.Direccion.Add(new Brimezo.Shared.Models.Direccion())));
                                __builder6.AddAttribute(136, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono>(137);
                                    __builder7.AddComponentParameter(138, "Icon", "fas fa-plus mr-1");
                                    __builder7.AddComponentParameter(139, "data-fa-transform", "shrink-3");
                                    __builder7.CloseComponent();
                                    // The button text is passed as markup so that the accented
                                    // character renders as written.
                                    __builder7.AddMarkupContent(140, "Añadir Dirección\n                    ");
                                }
                                ));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(141, "\n                    <br>\n                    ");
                                __builder6.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Boton.Boton>(142);
                                __builder6.AddComponentParameter(143, "Class", "btn btn-primary d-block w-100");
                                __builder6.AddComponentParameter(144, "ButtonType", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType>(global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType.Button));
                                // Appends a blank Contacto to the list. When not editing, going
                                // from one contact to two also changes which main-contact checkbox
                                // every contact card draws, because that choice depends on
                                // Sucursal.Contacto.Count.
                                __builder6.AddComponentParameter(145, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (args) => Sucursal.Contacto.Add(new Brimezo.Shared.Models.Contacto())));
                                __builder6.AddAttribute(146, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono>(147);
                                    __builder7.AddComponentParameter(148, "Icon", "fas fa-plus mr-1");
                                    __builder7.AddComponentParameter(149, "data-fa-transform", "shrink-3");
                                    __builder7.CloseComponent();
                                    __builder7.AddMarkupContent(150, "Añadir Contacto\n                    ");
                                }
                                ));
                                __builder6.CloseComponent();
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                // Closing the two-sided card here puts the address and contact cards below it,
                // while still inside the EditForm.
                __builder2.CloseComponent();
                // One card per Direccion, in list order. Count is read before each pass and
                // nothing in the loop changes the list. If the Direccion list is null, reading
                // Count throws a NullReferenceException, so the list must exist before the first
                // render.
                for (int i = 0; i < Sucursal.Direccion.Count; i++)
                {
                    // Copies i because the remove handler runs later, on a click. A C# for loop
                    // shares one i across all its iterations, so capturing i directly would make
                    // every button use the final value. For example, with three addresses every
                    // button would call RemoveAt(3) and throw ArgumentOutOfRangeException, instead
                    // of removing item 0, 1 or 2.
                    var indice = i;
                    // Holds this iteration's Direccion object. Every binding in the card then
                    // reads and writes that object when its event fires, without looking the item
                    // up by index again.
                    var direccion = Sucursal.Direccion[i];

                    // Each address card reuses the same sequence numbers and carries no key, so
                    // the renderer pairs cards by position. Removing an item shifts the later
                    // items up: removing A from A, B, C leaves B and C in the cards headed 1 and
                    // 2.
                    __builder2.OpenElement(151, "div");
                    __builder2.AddAttribute(152, "class", "card mb-3");
                    __builder2.OpenElement(153, "div");
                    __builder2.AddAttribute(154, "class", "card-header");
                    __builder2.OpenElement(155, "div");
                    __builder2.AddAttribute(156, "class", "row align-items-center");
                    __builder2.OpenElement(157, "div");
                    __builder2.AddAttribute(158, "class", "col");
                    __builder2.OpenElement(159, "h5");
                    __builder2.AddAttribute(160, "class", "mb-0");
                    __builder2.AddMarkupContent(161, "Dirección ");
                    // i+1 is evaluated during this render, so using i directly is correct here,
                    // unlike in the remove handler. Headings count from 1.
                    __builder2.AddContent(162, (i+1));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(163, "\n            ");
                    __builder2.OpenElement(164, "div");
                    __builder2.AddAttribute(165, "class", "card-body bg-light border-top");
                    __builder2.OpenElement(166, "div");
                    __builder2.AddAttribute(167, "class", "form-row");
                    __builder2.OpenElement(168, "div");
                    __builder2.AddAttribute(169, "class", "col-sm-3");
                    __builder2.OpenElement(170, "div");
                    __builder2.AddAttribute(171, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(172);
                    __builder2.AddComponentParameter(173, "for", "calle");
                    __builder2.AddAttribute(174, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(175, "Calle");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(176, "\n                            ");
                    // The expression () => direccion.Calle points the input at the exact property
                    // on this Direccion object. The EditContext uses that identity for per-field
                    // validation, so a message shows on this address's field and not on another
                    // address's Calle. The value and the callback together make the two-way
                    // binding.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_5<global::System.String>(__builder2, 177, 178, "calle", 179, "Calle", 180, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 181, () => direccion.Calle, 182, direccion.Calle, 183, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => direccion.Calle = __value, direccion.Calle)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(184, "\n                    ");
                    __builder2.OpenElement(185, "div");
                    __builder2.AddAttribute(186, "class", "col-sm-3");
                    __builder2.OpenElement(187, "div");
                    __builder2.AddAttribute(188, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(189);
                    __builder2.AddComponentParameter(190, "for", "num-interno");
                    __builder2.AddAttribute(191, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(192, "Número Interno");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(193, "\n                            ");
                    // Binds an Int32 property, so this field always stores a whole number and has
                    // no null state for a blank entry.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoNumero_6<global::System.String>(__builder2, 194, 195, "num-interno", 196, "# Interno", 197, () => direccion.Num_int, 198, direccion.Num_int, 199, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => direccion.Num_int = __value, direccion.Num_int)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(200, "\n                    ");
                    __builder2.OpenElement(201, "div");
                    __builder2.AddAttribute(202, "class", "col-sm-3");
                    __builder2.OpenElement(203, "div");
                    __builder2.AddAttribute(204, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(205);
                    __builder2.AddComponentParameter(206, "for", "num-externo");
                    __builder2.AddAttribute(207, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(208, "Número Externo");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(209, "\n                            ");
                    // Same Int32 binding as the interior number, writing into Num_ext.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoNumero_7<global::System.String>(__builder2, 210, 211, "num-externo", 212, "# Externo", 213, () => direccion.Num_ext, 214, direccion.Num_ext, 215, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => direccion.Num_ext = __value, direccion.Num_ext)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(216, "\n                    ");
                    __builder2.OpenElement(217, "div");
                    __builder2.AddAttribute(218, "class", "col-sm-3");
                    __builder2.OpenElement(219, "div");
                    __builder2.AddAttribute(220, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(221);
                    __builder2.AddComponentParameter(222, "for", "colonia");
                    __builder2.AddAttribute(223, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(224, "Colonia");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(225, "\n                            ");
                    // Same text binding as Calle, with its own expression for Colonia.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_8<global::System.String>(__builder2, 226, 227, "colonia", 228, "Colonia", 229, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 230, () => direccion.Colonia, 231, direccion.Colonia, 232, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => direccion.Colonia = __value, direccion.Colonia)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(233, "\n                    ");
                    __builder2.OpenElement(234, "div");
                    __builder2.AddAttribute(235, "class", "col-sm-3");
                    __builder2.OpenElement(236, "div");
                    __builder2.AddAttribute(237, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(238);
                    __builder2.AddComponentParameter(239, "for", "codigo");
                    __builder2.AddAttribute(240, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(241, "Código Postal");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(242, "\n                            ");
                    // Codigo_postal is also bound as an Int32, like the two house numbers.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoNumero_9<global::System.String>(__builder2, 243, 244, "codigo", 245, "Código Postal", 246, () => direccion.Codigo_postal, 247, direccion.Codigo_postal, 248, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => direccion.Codigo_postal = __value, direccion.Codigo_postal)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(249, "\n                    ");
                    __builder2.OpenElement(250, "div");
                    __builder2.AddAttribute(251, "class", "col-sm-3");
                    __builder2.OpenElement(252, "div");
                    __builder2.AddAttribute(253, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(254);
                    __builder2.AddComponentParameter(255, "for", "ciudad");
                    __builder2.AddAttribute(256, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(257, "Ciudad");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(258, "\n                            ");
                    // Same text binding as Calle, writing into Ciudad.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_10<global::System.String>(__builder2, 259, 260, "ciudad", 261, "Ciudad", 262, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 263, () => direccion.Ciudad, 264, direccion.Ciudad, 265, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => direccion.Ciudad = __value, direccion.Ciudad)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(266, "\n                    ");
                    __builder2.OpenElement(267, "div");
                    __builder2.AddAttribute(268, "class", "col-sm-3");
                    __builder2.OpenElement(269, "div");
                    __builder2.AddAttribute(270, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(271);
                    __builder2.AddComponentParameter(272, "for", "estado");
                    __builder2.AddAttribute(273, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(274, "Estado");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(275, "\n                            ");
                    // Same text binding as Calle, writing into Estado.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_11<global::System.String>(__builder2, 276, 277, "estado", 278, "Estado", 279, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 280, () => direccion.Estado, 281, direccion.Estado, 282, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => direccion.Estado = __value, direccion.Estado)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(283, "\n                    ");
                    __builder2.OpenElement(284, "div");
                    __builder2.AddAttribute(285, "class", "col-sm-3");
                    __builder2.OpenElement(286, "div");
                    __builder2.AddAttribute(287, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(288);
                    __builder2.AddComponentParameter(289, "for", "nombre_direccion");
                    __builder2.AddAttribute(290, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(291, "Nombre Direccion");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(292, "\n                            ");
                    // The label text and the placeholder-like second string differ only in the
                    // accent on the word Dirección.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_12<global::System.String>(__builder2, 293, 294, "nombre_direccion", 295, "Nombre Dirección", 296, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 297, () => direccion.NombreDireccion, 298, direccion.NombreDireccion, 299, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => direccion.NombreDireccion = __value, direccion.NombreDireccion)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(300, "\n                    ");
                    __builder2.OpenElement(301, "div");
                    __builder2.AddAttribute(302, "class", "col-sm-3");
                    __builder2.OpenElement(303, "div");
                    __builder2.AddAttribute(304, "class", "form-group");
                    // Each address carries its own Dir_Fiscal flag. Ticking it on one card does
                    // not clear it on the others, so several addresses can be marked at the same
                    // time.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCasillaVerificacion_13<global::System.Boolean>(__builder2, 305, 306, "Dirección Fiscal", 307, direccion.Dir_Fiscal, 308, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => direccion.Dir_Fiscal = __value, direccion.Dir_Fiscal)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(309, "\n                    ");
                    __builder2.OpenElement(310, "div");
                    __builder2.AddAttribute(311, "class", "col-sm-3");
                    __builder2.OpenElement(312, "div");
                    __builder2.AddAttribute(313, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(314);
                    __builder2.AddComponentParameter(315, "for", "remover");
                    __builder2.AddAttribute(316, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(317, "Remover");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(318, "\n                            ");
                    // The remove control is an icon-only button with no text, given
                    // ButtonType.Button so that it acts through its click handler.
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Boton.BotonIcono>(319);
                    __builder2.AddComponentParameter(320, "Class", "btn btn-danger btn-sm mr-1 mb-1");
                    __builder2.AddComponentParameter(321, "ButtonType", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType>(global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType.Button));
                    // Removes by the copied position, not by the object. The re-render that
                    // follows the click renumbers the remaining cards. Any address objects still
                    // held elsewhere are unaffected: only the list entry is dropped.
                    __builder2.AddComponentParameter(322, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (args) => Sucursal.Direccion.RemoveAt(indice)));
                    __builder2.AddComponentParameter(323, "Icon", "fas fa-trash mr-1");
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // One card per Contacto, drawn after all address cards. It follows the same
                // pattern as the address loop, with its own copied index and item. A null Contacto
                // list throws here just as a null Direccion list does above.
                for(int i = 0; i < Sucursal.Contacto.Count; i++)
                {
                    // This copy serves the same purpose as the address loop's copy: without it,
                    // each contact's remove button would capture the shared loop variable and use
                    // its final value, Count.
                    var indice = i;
                    // Every binding in this card, including the enum select, writes into this
                    // Contacto object.
                    var contacto = Sucursal.Contacto[i];

                    __builder2.OpenElement(324, "div");
                    __builder2.AddAttribute(325, "class", "card mb-3");
                    __builder2.OpenElement(326, "div");
                    __builder2.AddAttribute(327, "class", "card-header");
                    __builder2.OpenElement(328, "div");
                    __builder2.AddAttribute(329, "class", "row align-items-center");
                    __builder2.OpenElement(330, "div");
                    __builder2.AddAttribute(331, "class", "col");
                    __builder2.OpenElement(332, "h5");
                    __builder2.AddAttribute(333, "class", "mb-0");
                    __builder2.AddContent(334, "Contacto ");
                    // As with the addresses, the number is the contact's position plus one and is
                    // recomputed on every render, so the numbers close up after a removal.
                    __builder2.AddContent(335, (i+1));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(336, "\n            ");
                    __builder2.OpenElement(337, "div");
                    __builder2.AddAttribute(338, "class", "card-body bg-light border-top");
                    __builder2.OpenElement(339, "div");
                    __builder2.AddAttribute(340, "class", "form-row");
                    __builder2.OpenElement(341, "div");
                    __builder2.AddAttribute(342, "class", "col-sm-3");
                    __builder2.OpenElement(343, "div");
                    __builder2.AddAttribute(344, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(345);
                    __builder2.AddComponentParameter(346, "for", "nombre");
                    __builder2.AddAttribute(347, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(348, "Nombre");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(349, "\n                            ");
                    // Two-way text binding into the contact's Nombre, with an expression that
                    // identifies the field on this specific Contacto.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_14<global::System.String>(__builder2, 350, 351, "nombrecontacto", 352, "Nombre", 353, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 354, () => contacto.Nombre, 355, contacto.Nombre, 356, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Nombre = __value, contacto.Nombre)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(357, "\n                    ");
                    __builder2.OpenElement(358, "div");
                    __builder2.AddAttribute(359, "class", "col-sm-3");
                    __builder2.OpenElement(360, "div");
                    __builder2.AddAttribute(361, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(362);
                    __builder2.AddComponentParameter(363, "for", "ap-paterno");
                    __builder2.AddAttribute(364, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(365, "Apellido Paterno");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(366, "\n                            ");
                    // Same text binding, writing into Ap_Paterno.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_15<global::System.String>(__builder2, 367, 368, "ap-paterno", 369, "Apellido Paterno", 370, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 371, () => contacto.Ap_Paterno, 372, contacto.Ap_Paterno, 373, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Ap_Paterno = __value, contacto.Ap_Paterno)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(374, "\n                    ");
                    __builder2.OpenElement(375, "div");
                    __builder2.AddAttribute(376, "class", "col-sm-3");
                    __builder2.OpenElement(377, "div");
                    __builder2.AddAttribute(378, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(379);
                    __builder2.AddComponentParameter(380, "for", "ap-materno");
                    __builder2.AddAttribute(381, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(382, "Apellido Materno");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(383, "\n                            ");
                    // Same text binding, writing into Ap_Materno.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_16<global::System.String>(__builder2, 384, 385, "ap-materno", 386, "Apellido Materno", 387, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 388, () => contacto.Ap_Materno, 389, contacto.Ap_Materno, 390, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Ap_Materno = __value, contacto.Ap_Materno)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(391, "\n                    ");
                    __builder2.OpenElement(392, "div");
                    __builder2.AddAttribute(393, "class", "col-sm-3");
                    __builder2.OpenElement(394, "div");
                    __builder2.AddAttribute(395, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(396);
                    __builder2.AddComponentParameter(397, "for", "email");
                    __builder2.AddAttribute(398, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(399, "Email");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(400, "\n                            ");
                    // This is the only contact field given InputType.Email; the other text fields
                    // here are given InputType.Text.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_17<global::System.String>(__builder2, 401, 402, "emailcontacto", 403, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Email, 404, "Email", 405, () => contacto.Email, 406, contacto.Email, 407, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Email = __value, contacto.Email)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(408, "\n                    ");
                    __builder2.OpenElement(409, "div");
                    __builder2.AddAttribute(410, "class", "col-sm-4");
                    __builder2.OpenElement(411, "div");
                    __builder2.AddAttribute(412, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(413);
                    __builder2.AddComponentParameter(414, "for", "puesto");
                    __builder2.AddAttribute(415, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(416, "Puesto");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(417, "\n                            ");
                    // A plain select element is used here instead of an input component. The value
                    // attribute shows the current TipoDePuesto formatted as text, and the onchange
                    // binder converts the chosen option's string back to the enum and stores it on
                    // this contact.
                    __builder2.OpenElement(418, "select");
                    __builder2.AddAttribute(419, "class", "custom-select custom-select-sm mb-3");
                    __builder2.AddAttribute(420, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(contacto.TipoDePuesto));
                    __builder2.AddAttribute(421, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => contacto.TipoDePuesto = __value, contacto.TipoDePuesto));
                    // Tells the renderer that the onchange handler updates the value attribute.
                    // Two-way binding on a plain element needs this so the renderer knows the
                    // browser changes that attribute by itself.
                    __builder2.SetUpdatesAttributeName("value");
                    // Enum.GetValues returns the members ordered by their underlying value. Each
                    // option's value and text come from the boxed enum, which renders as the
                    // member name, and that is the form the binder parses back.
                    foreach(var puesto in global::System.Enum.GetValues(typeof(Brimezo.Shared.Models.Nomina.TipoDePuesto))) {
                        __builder2.OpenElement(422, "option");
                        __builder2.AddAttribute(423, "value", puesto);
                        __builder2.AddContent(424, puesto);
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(425, "\n                    ");
                    __builder2.OpenElement(426, "div");
                    __builder2.AddAttribute(427, "class", "col-sm-4");
                    __builder2.OpenElement(428, "div");
                    __builder2.AddAttribute(429, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(430);
                    __builder2.AddComponentParameter(431, "for", "telefono");
                    __builder2.AddAttribute(432, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddMarkupContent(433, "Teléfono");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(434, "\n                            ");
                    // Writes the entered number back into Num_Telefono through the same value and
                    // callback pair as the other fields.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_18<global::System.String>(__builder2, 435, 436, "telefonocontacto", 437, "Teléfono", 438, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 439, () => contacto.Num_Telefono, 440, contacto.Num_Telefono, 441, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Num_Telefono = __value, contacto.Num_Telefono)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(442, "\n                    ");
                    __builder2.OpenElement(443, "div");
                    __builder2.AddAttribute(444, "class", "col-sm-4");
                    __builder2.OpenElement(445, "div");
                    __builder2.AddAttribute(446, "class", "form-group");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(447);
                    __builder2.AddComponentParameter(448, "for", "celular");
                    __builder2.AddAttribute(449, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(450, "Celular");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(451, "\n                            ");
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCampoTexto_19<global::System.String>(__builder2, 452, 453, "celularcontacto", 454, "Celular", 455, global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Text, 456, () => contacto.Num_Celular, 457, contacto.Num_Celular, 458, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Num_Celular = __value, contacto.Num_Celular)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    // The registration date is shown only when editing. When creating,
                    // Fecha_Registro is neither displayed nor changed here, so it keeps whatever
                    // value the new Contacto starts with.
                    if(Es_EditarSucursal) {
                        __builder2.OpenElement(459, "div");
                        __builder2.AddAttribute(460, "class", "col-sm-3");
                        __builder2.OpenElement(461, "div");
                        __builder2.AddAttribute(462, "class", "form-group");
                        __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(463);
                        __builder2.AddComponentParameter(464, "for", "fecha_registro");
                        __builder2.AddAttribute(465, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.AddContent(466, "Fecha de Registro");
                        }
                        ));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(467, "\n                                ");
                        // The bound type is DateTime?, so null is a valid stored value and a
                        // contact without a date can be represented. The field passes no
                        // expression identifying the property.
                        __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateInputFecha_20<global::System.Nullable<global::System.DateTime>>(__builder2, 468, 469, contacto.Fecha_Registro, 470, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<global::System.DateTime>>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Fecha_Registro = __value, contacto.Fecha_Registro)));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.OpenElement(471, "div");
                    __builder2.AddAttribute(472, "class", "col-sm-2");
                    __builder2.OpenElement(473, "div");
                    __builder2.AddAttribute(474, "class", "form-group");
                    __builder2.AddMarkupContent(475, "<br>\n                            ");
                    // Activo can be edited both when creating and when editing, and each contact
                    // keeps its own flag.
                    __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCasillaVerificacion_21<global::System.Boolean>(__builder2, 476, 477, "Activo", 478, contacto.Activo, 479, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Activo = __value, contacto.Activo)));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(480, "\n                    ");
                    __builder2.OpenElement(481, "div");
                    __builder2.AddAttribute(482, "class", "col-sm-3");
                    __builder2.OpenElement(483, "div");
                    __builder2.AddAttribute(484, "class", "form-group");
                    __builder2.AddMarkupContent(485, "<br>");
                    // Picks one of three checkboxes. When editing, a plain checkbox is drawn. When
                    // creating with more than one contact, an overload is drawn that also receives
                    // true. When creating with a single contact, the plain checkbox is drawn
                    // again. Each branch has its own sequence numbers, so switching branch, for
                    // example on adding a second contact while creating, replaces the checkbox
                    // component in every contact card instead of updating it.
                    if(Es_EditarSucursal) {
                        __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCasillaVerificacion_22<global::System.Boolean>(__builder2, 486, 487, "Es el contacto Principal?", 488, contacto.Contacto_Principal, 489, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Contacto_Principal = __value, contacto.Contacto_Principal)));
                    }
                    else if (Sucursal.Contacto.Count > 1 ) {
                        // The extra true value is passed only in this branch, and the checkbox
                        // still binds to Contacto_Principal in both directions. Nothing in this
                        // form clears the flag on the other contacts, so more than one contact can
                        // be ticked as main.
                        __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCasillaVerificacion_23<global::System.Boolean>(__builder2, 490, 491, "Es el contacto Principal?", 492, true, 493, contacto.Contacto_Principal, 494, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Contacto_Principal = __value, contacto.Contacto_Principal)));
                    }
                    else {
                        __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal.TypeInference.CreateCasillaVerificacion_24<global::System.Boolean>(__builder2, 495, 496, "Es el contacto Principal?", 497, contacto.Contacto_Principal, 498, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => contacto.Contacto_Principal = __value, contacto.Contacto_Principal)));
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(499, "\n                    ");
                    __builder2.OpenElement(500, "div");
                    __builder2.AddAttribute(501, "class", "col-sm-2");
                    __builder2.OpenElement(502, "div");
                    __builder2.AddAttribute(503, "class", "form-group");
                    __builder2.AddMarkupContent(504, "<br>\n                            ");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(505);
                    __builder2.AddComponentParameter(506, "for", "remover");
                    __builder2.AddAttribute(507, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(508, "Remover");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(509, "\n                            ");
                    __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Boton.BotonIcono>(510);
                    __builder2.AddComponentParameter(511, "Class", "btn btn-danger btn-sm mr-1 mb-1");
                    __builder2.AddComponentParameter(512, "ButtonType", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType>(global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType.Button));
                    // Removes the contact at its copied position. When creating, going from two
                    // contacts to one switches the remaining card back to the plain main-contact
                    // checkbox on the next render.
                    __builder2.AddComponentParameter(513, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (args) => Sucursal.Contacto.RemoveAt(indice)));
                    __builder2.AddComponentParameter(514, "Icon", "fas fa-trash mr-1");
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
            }
            ));
            // Closes the EditForm that was opened at the start, after both loops, so every card is
            // inside the form.
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
        /// <summary>
        /// Must be non-null, with non-null Direccion and Contacto lists, before the first render,
        /// because the render code reads them without checks. default! only suppresses the nullable
        /// warning and leaves the value null until the parent sets it.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.Parameter]
        public global::Brimezo.Shared.Models.Nomina.Sucursal Sucursal { get; set; } = default!;

        /// <summary>
        /// Stays false unless the parent sets it. It controls whether the registration date is
        /// shown and which main-contact checkbox variant is drawn.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.Parameter]
        public bool Es_EditarSucursal { get; set; } = default!;

        /// <summary>
        /// Raised through the EditForm after a valid submit. If the parent sets nothing, the
        /// callback has no delegate and invoking it completes without doing anything.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.Parameter]
        public global::Microsoft.AspNetCore.Components.EventCallback OnValidSubmit { get; set; }

        /// <summary>
        /// Filled by dependency injection when the component is created. Being private and marked
        /// Inject, not Parameter, it cannot be set by the parent through attributes.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.Inject]
        private global::Brimezo.Client.Repositorios.IRepositorio repositorio { get; set; } = default!;
    }
}
#pragma warning restore 1591

namespace __Blazor.Brimezo.Client.Pages.sucursal.FormularioSucursal
{
    using global::System;
    using global::System.Linq.Expressions;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Rendering;
    using global::Brimezo.Client.BrimezoBlazor.Componentes.Input;
    using InputType = global::Brimezo.Client.BrimezoBlazor.Enum.InputType;
    /// <summary>
    /// The generic helpers the form's render code calls to open each generic field with its type
    /// inferred from the bound value (the markup names no type argument).
    /// </summary>
    internal static class TypeInference
    {
        static void Abrir<TComponente>(RenderTreeBuilder b, int seq, params (int Seq, string Nombre, object Valor)[] parametros) where TComponente : IComponent
        {
            b.OpenComponent<TComponente>(seq);
            foreach (var p in parametros) b.AddComponentParameter(p.Seq, p.Nombre, p.Valor);
            b.CloseComponent();
        }
        static void Texto<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, T Value, int s3, EventCallback<T> ValueChanged) => Abrir<CampoTexto<T>>(b, seq, (s0, "Id", Id), (s1, "Label", Label), (s2, "Value", Value), (s3, "ValueChanged", ValueChanged));
        static void TextoTipo<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => Abrir<CampoTexto<T>>(b, seq, (s0, "Id", Id), (s1, "Label", Label), (s2, "InputType", InputType), (s3, "ValueExpression", ValueExpression), (s4, "Value", Value), (s5, "ValueChanged", ValueChanged));
        static void Numero<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, Expression<Func<T>> ValueExpression, int s3, T Value, int s4, EventCallback<T> ValueChanged) => Abrir<CampoNumero<T>>(b, seq, (s0, "Id", Id), (s1, "Label", Label), (s2, "ValueExpression", ValueExpression), (s3, "Value", Value), (s4, "ValueChanged", ValueChanged));
        static void Casilla<T>(RenderTreeBuilder b, int seq, int s0, string Label, int s1, T Value, int s2, EventCallback<T> ValueChanged) => Abrir<CasillaVerificacion<T>>(b, seq, (s0, "Label", Label), (s1, "Value", Value), (s2, "ValueChanged", ValueChanged));
        public static void CreateCampoTexto_0<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, T Value, int s3, EventCallback<T> ValueChanged) => Texto(b, seq, s0, Id, s1, Label, s2, Value, s3, ValueChanged);
        public static void CreateCampoTexto_1<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, T Value, int s3, EventCallback<T> ValueChanged) => Texto(b, seq, s0, Id, s1, Label, s2, Value, s3, ValueChanged);
        public static void CreateCampoTexto_2<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, T Value, int s3, EventCallback<T> ValueChanged) => Texto(b, seq, s0, Id, s1, Label, s2, Value, s3, ValueChanged);
        public static void CreateSelectorEnum_3<TEnum>(RenderTreeBuilder b, int seq, int s0, TEnum Value, int s1, EventCallback<TEnum> ValueChanged, int s2, Expression<Func<TEnum>> ValueExpression) where TEnum : struct, Enum => Abrir<SelectorEnum<TEnum>>(b, seq, (s0, "Value", Value), (s1, "ValueChanged", ValueChanged), (s2, "ValueExpression", ValueExpression));
        public static void CreateCasillaVerificacion_4<T>(RenderTreeBuilder b, int seq, int s0, string Label, int s1, T Value, int s2, EventCallback<T> ValueChanged) => Casilla(b, seq, s0, Label, s1, Value, s2, ValueChanged);
        public static void CreateCampoTexto_5<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s1, Label, s2, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateCampoNumero_6<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, Expression<Func<T>> ValueExpression, int s3, T Value, int s4, EventCallback<T> ValueChanged) => Numero(b, seq, s0, Id, s1, Label, s2, ValueExpression, s3, Value, s4, ValueChanged);
        public static void CreateCampoNumero_7<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, Expression<Func<T>> ValueExpression, int s3, T Value, int s4, EventCallback<T> ValueChanged) => Numero(b, seq, s0, Id, s1, Label, s2, ValueExpression, s3, Value, s4, ValueChanged);
        public static void CreateCampoTexto_8<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s1, Label, s2, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateCampoNumero_9<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, Expression<Func<T>> ValueExpression, int s3, T Value, int s4, EventCallback<T> ValueChanged) => Numero(b, seq, s0, Id, s1, Label, s2, ValueExpression, s3, Value, s4, ValueChanged);
        public static void CreateCampoTexto_10<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s1, Label, s2, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateCampoTexto_11<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s1, Label, s2, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateCampoTexto_12<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s1, Label, s2, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateCasillaVerificacion_13<T>(RenderTreeBuilder b, int seq, int s0, string Label, int s1, T Value, int s2, EventCallback<T> ValueChanged) => Casilla(b, seq, s0, Label, s1, Value, s2, ValueChanged);
        public static void CreateCampoTexto_14<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s1, Label, s2, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateCampoTexto_15<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s1, Label, s2, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateCampoTexto_16<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s1, Label, s2, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateCampoTexto_17<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, InputType InputType, int s2, string Label, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s2, Label, s1, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateCampoTexto_18<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s1, Label, s2, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateCampoTexto_19<T>(RenderTreeBuilder b, int seq, int s0, string Id, int s1, string Label, int s2, InputType InputType, int s3, Expression<Func<T>> ValueExpression, int s4, T Value, int s5, EventCallback<T> ValueChanged) => TextoTipo(b, seq, s0, Id, s1, Label, s2, InputType, s3, ValueExpression, s4, Value, s5, ValueChanged);
        public static void CreateInputFecha_20<T>(RenderTreeBuilder b, int seq, int s0, T Value, int s1, EventCallback<T> ValueChanged) => Abrir<InputFecha<T>>(b, seq, (s0, "Value", Value), (s1, "ValueChanged", ValueChanged));
        public static void CreateCasillaVerificacion_21<T>(RenderTreeBuilder b, int seq, int s0, string Label, int s1, T Value, int s2, EventCallback<T> ValueChanged) => Casilla(b, seq, s0, Label, s1, Value, s2, ValueChanged);
        public static void CreateCasillaVerificacion_22<T>(RenderTreeBuilder b, int seq, int s0, string Label, int s1, T Value, int s2, EventCallback<T> ValueChanged) => Casilla(b, seq, s0, Label, s1, Value, s2, ValueChanged);
        public static void CreateCasillaVerificacion_23<T>(RenderTreeBuilder b, int seq, int s0, string Label, int s1, bool DisableRipple, int s2, T Value, int s3, EventCallback<T> ValueChanged) => Abrir<CasillaVerificacion<T>>(b, seq, (s0, "Label", Label), (s1, "DisableRipple", DisableRipple), (s2, "Value", Value), (s3, "ValueChanged", ValueChanged));
        public static void CreateCasillaVerificacion_24<T>(RenderTreeBuilder b, int seq, int s0, string Label, int s1, T Value, int s2, EventCallback<T> ValueChanged) => Casilla(b, seq, s0, Label, s1, Value, s2, ValueChanged);
    }
}
