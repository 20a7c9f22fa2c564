/*
 * Renders a two-column card page for requesting a password-reset link and sends the entered e-mail
 * to the server. BuildRenderTree lays out a branding panel on the left. On the right is an
 * EditForm whose model is the recoveryPassword field, and the e-mail input reads from and writes
 * back into that same instance. When the form validates, Forgotpassword posts that instance to
 * api/Cuentas/OlvidoPassword through the injected repository. It then shows the server's error
 * text on failure, or shows a confirmation and navigates to the application root on success.
 */
namespace Brimezo.Client.Pages.authentication
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    
#pragma warning disable 1591
    
#line hidden
    /// <summary>
    /// The page is reachable only at /olvido-contraseña and is always rendered inside AuthLayout.
    /// If the route string changes, navigation to the old path no longer matches this page.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.LayoutAttribute(typeof(global::Brimezo.Client.Shared.templateautenticacion.AuthLayout))]
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/olvido-contraseña")]
    public class OlvidoContraseña : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Rebuilds the full markup on every render. Each integer argument is a sequence number
        /// that Blazor's diff uses to pair frames between renders. The numbers must stay fixed
        /// literals that increase in source order; computing or reusing them would make the diff
        /// pair the wrong frames.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // TemplateSesion is the outermost component, and everything else reaches it as
            // ChildContent. Each nested lambda gets its own builder (__builder2 to __builder6) and
            // renders exactly one level of child content.
            __builder.OpenComponent<global::Brimezo.Client.Pages.authentication.TemplateSesion>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.Card>(2);
                __builder2.AddComponentParameter(3, "Style", "background-color:#fff;");
                __builder2.AddComponentParameter(4, "Class", "card overflow-hidden z-index-1");
                __builder2.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardContenido>(6);
                    __builder3.AddComponentParameter(7, "Class", "card-body p-0");
                    __builder3.AddAttribute(8, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        // The row splits into a col-md-5 branding column and a col-md-7 form
                        // column, which together fill the twelve-column Bootstrap grid.
                        __builder4.OpenElement(9, "div");
                        __builder4.AddAttribute(10, "class", "row no-gutters h-100");
                        __builder4.OpenElement(11, "div");
                        __builder4.AddAttribute(12, "class", "col-md-5 text-white text-center");
                        __builder4.AddAttribute(13, "style", "background-color:#446474");
                        __builder4.OpenElement(14, "div");
                        __builder4.AddAttribute(15, "class", "position-relative p-4 pt-md-5 pb-md-7");
                        __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardMedia>(16);
                        __builder4.AddComponentParameter(17, "Class", "bg-holder bg-auth-card-shape");
                        __builder4.AddComponentParameter(18, "Image", "../../assets/img/illustrations/half-circle.png");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(19, "\n\n                        ");
                        __builder4.OpenElement(20, "div");
                        __builder4.AddAttribute(21, "class", "z-index-1 position-relative");
                        __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Imagen.Imagen>(22);
                        __builder4.AddComponentParameter(23, "Src", "/Img/logobrimezo.png");
                        __builder4.AddComponentParameter(24, "Alt", "img no svg");
                        __builder4.AddComponentParameter(25, "width", "150");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(26, "<br>\n                            ");
                        __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Tipografia.Texto>(27);
                        __builder4.AddComponentParameter(28, "Typo", global::Brimezo.Client.BrimezoBlazor.Enum.Typo.body1);
                        __builder4.AddComponentParameter(29, "Class", "text-white mb-4 text-sans-serif font-weight-extra-bold fs-4 d-inline-block");
                        __builder4.AddAttribute(30, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddContent(31, "Brimezo");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(32, "\n                            ");
                        __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Tipografia.Texto>(33);
                        __builder4.AddComponentParameter(34, "Typo", global::Brimezo.Client.BrimezoBlazor.Enum.Typo.body1);
                        __builder4.AddComponentParameter(35, "Class", "text-white opacity-75");
                        __builder4.AddAttribute(36, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            // This static text is emitted as raw markup, which is not encoded, so
                            // any markup characters added to it would be parsed as HTML.
                            __builder5.AddMarkupContent(37, "\n                                Nuestro compromiso es hacia resultados exitosos y rentables a corto, mediano y largo plazo, de manera sencilla, profesional, puntual y efectiva, por medio de metodologías innovadoras y atención personalizada.\n                            ");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(38, "\n                ");
                        __builder4.OpenElement(39, "div");
                        __builder4.AddAttribute(40, "class", "col-md-7 d-flex flex-center");
                        __builder4.OpenElement(41, "div");
                        __builder4.AddAttribute(42, "class", "p-4 p-md-5 flex-grow-1");
                        __builder4.OpenElement(43, "div");
                        __builder4.AddAttribute(44, "class", "text-center text-md-left");
                        __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Tipografia.Texto>(45);
                        __builder4.AddComponentParameter(46, "Typo", global::Brimezo.Client.BrimezoBlazor.Enum.Typo.h4);
                        __builder4.AddComponentParameter(47, "Class", "mb-0");
                        __builder4.AddAttribute(48, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddMarkupContent(49, "¿Olvido su contraseña?");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(50, "\n                            ");
                        __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Tipografia.Texto>(51);
                        __builder4.AddComponentParameter(52, "Class", "mb-4");
                        __builder4.AddAttribute(53, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddMarkupContent(54, "Ingrese su correo electrónico y le enviaremos un enlace de restablecimiento.");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(55, "\n                        ");
                        __builder4.OpenElement(56, "div");
                        __builder4.AddAttribute(57, "class", "row justify-content-center");
                        __builder4.OpenElement(58, "div");
                        __builder4.AddAttribute(59, "class", "col-sm-8 col-md");
                        // The EditForm builds an EditContext around recoveryPassword. On submit it
                        // calls OnValidSubmit only if validation passes, so an invalid e-mail
                        // never reaches Forgotpassword.
                        __builder4.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.EditForm>(60);
                        __builder4.AddComponentParameter(61, "Model", (
#nullable restore
#line 39 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/OlvidoContraseña.razor"
                                                      recoveryPassword

#line default
#line hidden
#nullable disable
                        ));
                        // The callback is created with this as its receiver, so the component
                        // re-renders after Forgotpassword completes without an explicit
                        // StateHasChanged call.
                        __builder4.AddComponentParameter(62, "OnValidSubmit", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Forms.EditContext>(this, 
#nullable restore
#line 39 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/OlvidoContraseña.razor"
                                                                                                   Forgotpassword

#line default
#line hidden
#nullable disable
                        ));
                        // The form body is a RenderFragment<EditContext>. The context argument is
                        // available to the body, but nothing below reads it; the fields bind to
                        // recoveryPassword directly.
                        __builder4.AddAttribute(63, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => (__builder5) => {
                            // Checks the model against whatever data-annotation attributes
                            // RecoveryPassword declares. Without a validator, the EditForm treats
                            // the model as valid and every submit would reach Forgotpassword.
                            __builder5.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(64);
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(65, "\n                                    ");
                            __builder5.OpenElement(66, "div");
                            __builder5.AddAttribute(67, "class", "form-group");
                            // Builds the e-mail field as InputText, with TValue inferred as string
                            // from the three binding arguments. ValueExpression identifies the
                            // field to the EditContext for validation messages, and Value supplies
                            // the current text. ValueChanged writes typed text back into
                            // recoveryPassword.Email, which completes the two-way binding.
                            __Blazor.Brimezo.Client.Pages.authentication.OlvidoContraseña.TypeInference.CreateCampoTexto_0(__builder5, 68, 69, 
#nullable restore
#line 41 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/OlvidoContraseña.razor"
                                            global::Brimezo.Client.BrimezoBlazor.Enum.InputType.Email

#line default
#line hidden
#nullable disable
                            , 70, "Correo", 71, 
#nullable restore
#line 41 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/OlvidoContraseña.razor"
                                                                    () => recoveryPassword.Email

#line default
#line hidden
#nullable disable
                            , 72, 
#nullable restore
#line 41 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/OlvidoContraseña.razor"
                                                                                                           recoveryPassword.Email

#line default
#line hidden
#nullable disable
                            , 73, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => recoveryPassword.Email = __value, recoveryPassword.Email)));
                            __builder5.CloseElement();
                            __builder5.AddMarkupContent(74, "\n                                    ");
                            __builder5.OpenElement(75, "div");
                            __builder5.AddAttribute(76, "class", "form-group");
                            // This is the form's only action control, and no click handler is
                            // wired to it here. Forgotpassword is therefore reached only through
                            // the EditForm's valid-submit path.
                            __builder5.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Boton.Boton>(77);
                            __builder5.AddComponentParameter(78, "Class", "btn btn-block mt-3");
                            __builder5.AddComponentParameter(79, "Style", "background-color: #446474; color: white;");
                            __builder5.AddComponentParameter(80, "ButtonType", global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType.Submit);
                            __builder5.AddAttribute(81, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(82, "Enviar enlace de restablecimiento");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.CloseElement();
                        }
                        ));
                        // The closing calls must mirror the opens exactly. This one ends the
                        // EditForm, and the five after it close, in reverse order: the column and
                        // row around the form, the padded form container, the col-md-7 column and
                        // the outer row. An unbalanced count corrupts the render tree.
                        __builder4.CloseComponent();
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                        __builder4.CloseElement();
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
        #pragma warning restore 1998
        #nullable restore
#line 52 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/OlvidoContraseña.razor"
           

    /// <summary>
    /// This is the single form model for the page's lifetime. The EditForm, the e-mail binding and
    /// Forgotpassword all share this instance, so whatever was typed last is what gets posted.
    /// </summary>
    Brimezo.Shared.DTOs.RecoveryPassword recoveryPassword = new Brimezo.Shared.DTOs.RecoveryPassword();
    /// <summary>
    /// Runs only after the EditForm has validated recoveryPassword. It posts the model and branches
    /// on the response's Error flag. It then either reports the failure and stays, or confirms and
    /// leaves the page.
    /// </summary>
    private async Task Forgotpassword()
    {
        // Posts recoveryPassword as the request body. The returned response is read only through
        // Error and GetBody.
        var responseHttp = await repositorio.Post<Brimezo.Shared.DTOs.RecoveryPassword>("api/Cuentas/OlvidoPassword", recoveryPassword);
        // On failure, the server's response body is shown as the error text. Returning here keeps
        // the user on the page with the typed e-mail intact for a retry.
        if (responseHttp.Error)
        {
            await mostrarMensajes
                .MostrarMensajeError(await responseHttp.GetBody());
            return;
        }

        await mostrarMensajes.MostrarMensajeExitoso("Le enviamos un enlace a su correo electrónico para restablecer la contraseña");
        // An empty URI resolves to the application's base address. forceLoad false keeps this a
        // client-side navigation without a full reload. replace false adds a history entry, so
        // Back returns to this page.
        navigationManager.NavigateTo("", false, false);
    }


#line default
#line hidden
#nullable disable
        #nullable restore
        /// <summary>
        /// Supplied by dependency injection before the first render. Used here to show both the
        /// error message and the success message.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private Brimezo.Client.Helpers.IMostrarMensaje mostrarMensajes { get; set; }
        #nullable restore
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private Brimezo.Client.Auth.ILoginService loginService { get; set; }
        #nullable restore
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private NavigationManager navigationManager { get; set; }
        #nullable restore
        /// <summary>
        /// Issues the HTTP call. Its response supplies the Error flag and the body text that
        /// Forgotpassword branches on.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private Brimezo.Client.Repositorios.IRepositorio repositorio { get; set; }
    }
}
namespace __Blazor.Brimezo.Client.Pages.authentication.OlvidoContraseña
{
    #line hidden
    /// <summary>
    /// Holds a generic helper so the generic InputText component can be opened with TValue inferred
    /// from the arguments. OpenComponent needs a concrete type argument, which the markup does not
    /// state.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Each parameter value travels with its own sequence number, so every attribute keeps a
        /// fixed sequence across renders. TValue must agree across ValueExpression, Value and
        /// ValueChanged; at the one call site all three are string, so the field is
        /// InputText&lt;string&gt;.
        /// </summary>
        public static void CreateCampoTexto_0<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::Brimezo.Client.BrimezoBlazor.Enum.InputType InputType, int __seq1, global::System.String Label, int __seq2, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> ValueExpression, int __seq3, TValue Value, int __seq4, global::Microsoft.AspNetCore.Components.EventCallback<TValue> ValueChanged)
        {
        // All five parameters must be added while the component frame is open, which is why
        // CloseComponent comes last.
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.CampoTexto<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "InputType", InputType);
        __builder.AddComponentParameter(__seq1, "Label", Label);
        __builder.AddComponentParameter(__seq2, "ValueExpression", ValueExpression);
        __builder.AddComponentParameter(__seq3, "Value", Value);
        __builder.AddComponentParameter(__seq4, "ValueChanged", ValueChanged);
        __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
