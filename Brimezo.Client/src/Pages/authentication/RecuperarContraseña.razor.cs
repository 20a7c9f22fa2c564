/*
 * Lets a user set a new password using the e-mail and token carried in the reset link's query
 * string. OnInitialized parses both once and copies them into resetPassword, the same model the
 * EditForm binds its two password fields to. A valid submit therefore hands RecuperarPass one
 * object holding all four values to post. Each password field has a visibility toggle built from
 * three fields kept in step: a bool, an icon class and an input type. Clicking the adornment flips
 * them, and the next render reads them back into the field.
 */
namespace Brimezo.Client.Pages.authentication
{
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.WebUtilities;
    
#pragma warning disable 1591
    
#line hidden
    /// <summary>
    /// Reachable only at /recuperar-contraseña and rendered inside AuthLayout. The route has no
    /// parameter segments, so the e-mail and token can arrive only through the query string read in
    /// OnInitialized.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.LayoutAttribute(typeof(global::Brimezo.Client.Shared.templateautenticacion.AuthLayout))]
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/recuperar-contraseña")]
    public class RecuperarContraseña : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Rebuilds the markup on every render and reads the current toggle fields each time, which
        /// is how a click on a lock icon changes the field's type and icon. The sequence numbers
        /// are fixed literals that Blazor's diff uses to pair frames, so they must not be computed
        /// or reused.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Brimezo.Client.Pages.authentication.TemplateSesion>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.Card>(2);
                __builder2.AddComponentParameter(3, "Style", "background-color:#fff;");
                __builder2.AddComponentParameter(4, "Class", "card overflow-hidden z-index-1");
                __builder2.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Card.CardContenido>(6);
                    __builder3.AddComponentParameter(7, "Class", "card-body p-0");
                    __builder3.AddAttribute(8, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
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
                            __builder5.AddMarkupContent(37, "Ayudamos a las personas que van inscribiéndose al SAT como RIF a entender y manejar sus impuestos de la mejor manera.");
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
                        __builder4.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Tipografia.Texto>(43);
                        __builder4.AddComponentParameter(44, "Typo", global::Brimezo.Client.BrimezoBlazor.Enum.Typo.h3);
                        __builder4.AddAttribute(45, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.AddMarkupContent(46, "Restablecer nueva contraseña");
                        }
                        ));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(47, "\n                        ");
                        // The form model is resetPassword, but only the two password fields are
                        // inputs. Email and Token travel in the same instance because
                        // OnInitialized filled them before the first render.
                        __builder4.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.EditForm>(48);
                        __builder4.AddComponentParameter(49, "Model", (
#nullable restore
#line 43 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/RecuperarContraseña.razor"
                                                     resetPassword

#line default
#line hidden
#nullable disable
                        ));
                        // RecuperarPass is called only when validation passes. Because the
                        // callback's receiver is this, the component re-renders after the handler
                        // finishes.
                        __builder4.AddComponentParameter(50, "OnValidSubmit", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Forms.EditContext>(this, 
#nullable restore
#line 43 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/RecuperarContraseña.razor"
                                                                                                  RecuperarPass

#line default
#line hidden
#nullable disable
                        ));
                        __builder4.AddAttribute(51, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Forms.EditContext>)((context) => (__builder5) => {
                            // Checks resetPassword against whatever data-annotation attributes
                            // ResetPassword declares. With no validator, every submit would count
                            // as valid.
                            __builder5.OpenComponent<global::Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(52);
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(53, "\n                            ");
                            __builder5.OpenElement(54, "div");
                            __builder5.AddAttribute(55, "class", "form-group");
                            // The label's for value equals the Id passed to the new-password field
                            // below. Both strings must change together to keep the label paired
                            // with its field.
                            __builder5.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(56);
                            __builder5.AddComponentParameter(57, "for", "card-reset-password");
                            __builder5.AddAttribute(58, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddMarkupContent(59, "Nueva Contraseña");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(60, "\n                                ");
                            // Builds the new-password field as InputText<string>. InputType comes
                            // from PasswordContraseña (Password or Text), the end adornment shows
                            // PasswordContraseñaIcon, and clicking the adornment invokes
                            // ButtonContraseña. The last three arguments bind the text two-way to
                            // resetPassword.Password, and the expression identifies the field for
                            // validation messages.
                            __Blazor.Brimezo.Client.Pages.authentication.RecuperarContraseña.TypeInference.CreateCampoTexto_0(__builder5, 61, 62, "card-reset-password", 63, "Contraseña", 64, 
#nullable restore
#line 45 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/RecuperarContraseña.razor"
                                                             PasswordContraseña

#line default
#line hidden
#nullable disable
                            , 65, global::Brimezo.Client.BrimezoBlazor.Enum.Adornment.End, 66, 
#nullable restore
#line 45 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/RecuperarContraseña.razor"
                                                                                   PasswordContraseñaIcon

#line default
#line hidden
#nullable disable
                            , 67, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 45 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/RecuperarContraseña.razor"
                                                                                                                                         ButtonContraseña

#line default
#line hidden
#nullable disable
                            ), 68, () => resetPassword.Password, 69, 
#nullable restore
#line 45 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/RecuperarContraseña.razor"
                                                                                                                                                                            resetPassword.Password

#line default
#line hidden
#nullable disable
                            , 70, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => resetPassword.Password = __value, resetPassword.Password)));
                            __builder5.CloseElement();
                            __builder5.AddMarkupContent(71, "\n                            ");
                            __builder5.OpenElement(72, "div");
                            __builder5.AddAttribute(73, "class", "form-group");
                            __builder5.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.InputLabel>(74);
                            __builder5.AddComponentParameter(75, "for", "card-reset-confirm-password");
                            __builder5.AddAttribute(76, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddMarkupContent(77, "Confirmar Contraseña");
                            }
                            ));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(78, "\n                                ");
                            // Same construction for the confirmation field, driven by its own
                            // toggle trio (PasswordConfirmar, PasswordConfirmarIcon,
                            // ButtonConfirmar) and bound to resetPassword.ConfirmarPassword. Each
                            // field therefore hides or shows its text independently of the other.
                            __Blazor.Brimezo.Client.Pages.authentication.RecuperarContraseña.TypeInference.CreateCampoTexto_1(__builder5, 79, 80, "card-reset-confirm-password", 81, "Confirmar", 82, 
#nullable restore
#line 48 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/RecuperarContraseña.razor"
                                                             PasswordConfirmar

#line default
#line hidden
#nullable disable
                            , 83, global::Brimezo.Client.BrimezoBlazor.Enum.Adornment.End, 84, 
#nullable restore
#line 48 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/RecuperarContraseña.razor"
                                                                                   PasswordConfirmarIcon

#line default
#line hidden
#nullable disable
                            , 85, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 48 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/RecuperarContraseña.razor"
                                                                                                                                    ButtonConfirmar

#line default
#line hidden
#nullable disable
                            ), 86, () => resetPassword.ConfirmarPassword, 87, 
#nullable restore
#line 48 "/Applications/Mi CDrive/Proyecto/Brimezo_2023/Brimezo_Back/Brimezo.Client/Pages/authentication/RecuperarContraseña.razor"
                                                                                                                                                                               resetPassword.ConfirmarPassword

#line default
#line hidden
#nullable disable
                            , 88, global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => resetPassword.ConfirmarPassword = __value, resetPassword.ConfirmarPassword)));
                            __builder5.CloseElement();
                            __builder5.AddMarkupContent(89, "                           \n                            ");
                            // This is the form's only action control, and no click handler is
                            // attached here. RecuperarPass is therefore reached only through the
                            // EditForm's valid-submit path.
                            __builder5.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Boton.Boton>(90);
                            __builder5.AddComponentParameter(91, "Class", "btn btn-block mt-3");
                            __builder5.AddComponentParameter(92, "Style", "background-color: #446474; color: white;");
                            __builder5.AddComponentParameter(93, "ButtonType", global::Brimezo.Client.BrimezoBlazor.Enum.ButtonType.Submit);
                            __builder5.AddAttribute(94, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.AddContent(95, "Restablecer");
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        // Ends the EditForm. The three closes after it end the padded form
                        // container, the col-md-7 column and the outer row, mirroring the opens in
                        // reverse order.
                        __builder4.CloseComponent();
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
        /// <summary>
        /// Token and Email are declared as parameters, but OnInitialized runs after parameters are
        /// set and always overwrites both from the query string. Any value supplied by a parent is
        /// therefore discarded.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute] public string Token { get; set; }
        [global::Microsoft.AspNetCore.Components.ParameterAttribute] public string Email { get; set; }
        /// <summary>
        /// Runs once per component instance, before the first render, so the model already holds
        /// the e-mail and token before the user can submit. If the query changes while the same
        /// instance stays on screen, the new values are not read again here.
        /// </summary>
        protected override void OnInitialized()
        {
            // ToAbsoluteUri turns the current address into a Uri so its Query part can be read.
            // For .../recuperar-contraseña?email=a%40b.com&token=xyz, Query is
            // ?email=a%40b.com&token=xyz.
            var url = navigationManager.ToAbsoluteUri(navigationManager.Uri);
            var queryStrings = QueryHelpers.ParseQuery(url.Query);
            // Each key maps to a StringValues that can hold several entries. First takes the
            // earliest one, so ?email=a&email=b gives a.
            if (queryStrings.TryGetValue("email", out var email1))
            {
                Email = email1.First();
            }
            else
            {
                // A missing key leaves the value empty rather than null. The form still renders,
                // and a link without an e-mail is posted with an empty Email.
                Email = "";
            }
            // The token is read the same way as the e-mail: the first value if present, an empty
            // string otherwise.
            if (queryStrings.TryGetValue("token", out var token1))
            {
                Token = token1.First();
            }
            else
            {
                Token = "";
            }
            // Copying into resetPassword must follow both lookups, because the model is what the
            // form binds to and what RecuperarPass posts. The Token and Email properties
            // themselves are never sent.
            resetPassword.Token = Token;
            resetPassword.Email = Email;
        }
        /// <summary>
        /// Runs only after the form has validated. It posts the whole model, including the e-mail
        /// and token from the link. It then either shows the server's error text and stays, or
        /// moves to the confirmation page.
        /// </summary>
        private async Task RecuperarPass()
        {
            var responseHttpReset = await repositorio.Post("api/Cuentas/ResetearPassword", resetPassword);
            if (responseHttpReset.Error)
            {
                // The returned body becomes the error message. Returning here keeps both typed
                // passwords in the form, so the user can correct them and resubmit.
                await mostrarMensajes.MostrarMensajeError(await responseHttpReset.GetBody());
                return;
            }
            // The relative route is resolved against the application's base address. forceLoad
            // false keeps this a client-side navigation, and replace false leaves this page in
            // history.
            navigationManager.NavigateTo("contraseña-actualizada", false, false);
        }
        /// <summary>
        /// isShow and isShowConfirmar record whether each field currently shows its text. Both
        /// start false, matching the Password input types and locked icons set below. Each flag
        /// must only ever change together with its icon and input-type field.
        /// </summary>
        bool isShow;
        bool isShowConfirmar;
        /// <summary>
        /// Flips the confirmation field's visibility. Starting hidden, a first click sets
        /// isShowConfirmar to true, the icon to the unlocked class and the type to Text, so the
        /// characters appear. A second click restores false, the locked class and Password. The
        /// re-render after the click callback applies the change.
        /// </summary>
        private void ButtonConfirmar()
        {
            if (isShowConfirmar)
            {
                isShowConfirmar = false;
                PasswordConfirmarIcon = "oi oi-lock-locked";
                PasswordConfirmar = BrimezoBlazor.Enum.InputType.Password;
            }
            else
            {
                isShowConfirmar = true;
                PasswordConfirmarIcon = "oi oi-lock-unlocked";
                PasswordConfirmar = BrimezoBlazor.Enum.InputType.Text;
            }
        }
        /// <summary>
        /// Same flip for the new-password field, using isShow, PasswordContraseñaIcon and
        /// PasswordContraseña. It never touches the confirmation field's state.
        /// </summary>
        private void ButtonContraseña()
        {
            if (isShow)
            {
                isShow = false;
                PasswordContraseñaIcon = "oi oi-lock-locked";
                PasswordContraseña = BrimezoBlazor.Enum.InputType.Password;
            }
            else
            {
                isShow = true;
                PasswordContraseñaIcon = "oi oi-lock-unlocked";
                PasswordContraseña = BrimezoBlazor.Enum.InputType.Text;
            }
        }
        /// <summary>
        /// The one model instance shared by OnInitialized, the EditForm bindings and RecuperarPass.
        /// </summary>
        Brimezo.Shared.DTOs.ResetPassword resetPassword = new Brimezo.Shared.DTOs.ResetPassword();
        /// <summary>
        /// Both fields start as Password, so the values are masked on first render, consistent with
        /// the false flags and the locked icons.
        /// </summary>
        BrimezoBlazor.Enum.InputType PasswordConfirmar = BrimezoBlazor.Enum.InputType.Password;
        BrimezoBlazor.Enum.InputType PasswordContraseña = BrimezoBlazor.Enum.InputType.Password;
        /// <summary>
        /// Icon classes shown as the field adornments. The toggle methods switch them between the
        /// locked and unlocked classes.
        /// </summary>
        private string PasswordConfirmarIcon = "oi oi-lock-locked";
        private string PasswordContraseñaIcon = "oi oi-lock-locked";


#line default
#line hidden
#nullable disable
        #nullable restore
        /// <summary>
        /// Supplied by dependency injection before OnInitialized runs. Used to show the server's
        /// error text.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private Brimezo.Client.Helpers.IMostrarMensaje mostrarMensajes { get; set; }
        #nullable restore
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private Brimezo.Client.Auth.ILoginService loginService { get; set; }
        #nullable restore
        /// <summary>
        /// Used both to read the reset link's query string and to move to the confirmation page.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private NavigationManager navigationManager { get; set; }
        #nullable restore
        /// <summary>
        /// Performs the reset request. RecuperarPass depends only on the response's Error flag and
        /// body.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private Brimezo.Client.Repositorios.IRepositorio repositorio { get; set; }
    }
}
namespace __Blazor.Brimezo.Client.Pages.authentication.RecuperarContraseña
{
    #line hidden
    /// <summary>
    /// Helpers that let C# infer TValue for the generic InputText component from the binding
    /// arguments, with one method per password field on the page.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Each value is paired with its own sequence number, so the attributes keep fixed
        /// positions across renders. TValue must agree across ValueExpression, Value and
        /// ValueChanged, which are all string for the new-password field.
        /// </summary>
        public static void CreateCampoTexto_0<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String Id, int __seq1, global::System.String Label, int __seq2, global::Brimezo.Client.BrimezoBlazor.Enum.InputType InputType, int __seq3, global::Brimezo.Client.BrimezoBlazor.Enum.Adornment Adornment, int __seq4, global::System.String AdornmentIcon, int __seq5, global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs> OnAdornmentClick, int __seq6, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> ValueExpression, int __seq7, TValue Value, int __seq8, global::Microsoft.AspNetCore.Components.EventCallback<TValue> ValueChanged)
        {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.CampoTexto<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "Id", Id);
        __builder.AddComponentParameter(__seq1, "Label", Label);
        __builder.AddComponentParameter(__seq2, "InputType", InputType);
        __builder.AddComponentParameter(__seq3, "Adornment", Adornment);
        __builder.AddComponentParameter(__seq4, "AdornmentIcon", AdornmentIcon);
        __builder.AddComponentParameter(__seq5, "OnAdornmentClick", OnAdornmentClick);
        __builder.AddComponentParameter(__seq6, "ValueExpression", ValueExpression);
        __builder.AddComponentParameter(__seq7, "Value", Value);
        __builder.AddComponentParameter(__seq8, "ValueChanged", ValueChanged);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Identical in shape to the previous helper but kept as a separate method for the
        /// confirmation field. Editing one does not change the other.
        /// </summary>
        public static void CreateCampoTexto_1<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String Id, int __seq1, global::System.String Label, int __seq2, global::Brimezo.Client.BrimezoBlazor.Enum.InputType InputType, int __seq3, global::Brimezo.Client.BrimezoBlazor.Enum.Adornment Adornment, int __seq4, global::System.String AdornmentIcon, int __seq5, global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs> OnAdornmentClick, int __seq6, global::System.Linq.Expressions.Expression<global::System.Func<TValue>> ValueExpression, int __seq7, TValue Value, int __seq8, global::Microsoft.AspNetCore.Components.EventCallback<TValue> ValueChanged)
        {
        __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Input.CampoTexto<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, "Id", Id);
        __builder.AddComponentParameter(__seq1, "Label", Label);
        __builder.AddComponentParameter(__seq2, "InputType", InputType);
        __builder.AddComponentParameter(__seq3, "Adornment", Adornment);
        __builder.AddComponentParameter(__seq4, "AdornmentIcon", AdornmentIcon);
        __builder.AddComponentParameter(__seq5, "OnAdornmentClick", OnAdornmentClick);
        __builder.AddComponentParameter(__seq6, "ValueExpression", ValueExpression);
        __builder.AddComponentParameter(__seq7, "Value", Value);
        __builder.AddComponentParameter(__seq8, "ValueChanged", ValueChanged);
        __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
