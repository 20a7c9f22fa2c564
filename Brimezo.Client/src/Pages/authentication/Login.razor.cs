/*
 * Renders the sign-in form and carries out sign-in. The user types a name or address and a
 * password. The name is normalized when the field loses focus and again before submit. A valid
 * submit posts the credentials to api/Cuentas/Login. On an error response the response body is
 * shown as a message and the user stays on the page. On success the returned token goes to the
 * login service, and the browser is sent to the address captured from the returnUrl query value
 * when the page started. The password field's adornment switches between a masked and a plain-text
 * input. State lives in private fields that the render tree reads on each render. Handlers are
 * wired through EventCallbacks created with this component as receiver, so each handler run is
 * followed by a re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Auth;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Shared.templateautenticacion;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Helpers;
using System;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.authentication
{
    /// <summary>
    /// AuthLayout wraps the page. The password-changed page links back to this /login route.
    /// </summary>
    [Layout(typeof(AuthLayout))]
    [Route("/login")]
    public class Login : ComponentBase
    {
       

        /// <summary>
        /// One instance serves as both the EditForm's Model and the object LoginUsuario posts, so
        /// what the fields write through ValueChanged is exactly what gets sent.
        /// </summary>
        private UserInfoLogin userInfoLogin = new UserInfoLogin();

        /// <summary>
        /// The injected services are: the message display for errors, the login service that
        /// receives the token, navigation for reading the current URL and redirecting, and the
        /// repository that sends the HTTP request.
        /// </summary>
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private ILoginService loginService { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// These start in the masked state. Only ButtonTestclick changes them, and it always
        /// changes them together with isShow.
        /// </summary>
        private InputType PasswordInput = Brimezo.Client.BrimezoBlazor.Enum.InputType.Password;
        private string PasswordInputIcon = "oi oi-lock-locked";
        public bool RecordarBool { get; set; }

        /// <summary>
        /// Replaces Email with the result of UserLoginName.Normalize. It runs both when the name
        /// field loses focus and at the start of LoginUsuario. That way the posted value is
        /// normalized even when the form is submitted without the field losing focus, for example
        /// by pressing Enter.
        /// </summary>
        private void CompletarUsuario() {
            userInfoLogin.Email = UserLoginName.Normalize(userInfoLogin.Email);
        }

        /// <summary>
        /// Called only through OnValidSubmit, so it runs after DataAnnotationsValidator has
        /// accepted the model.
        /// </summary>
        private async Task LoginUsuario() {
            
            CompletarUsuario();
            // Posts the whole UserInfoLogin and expects a UserToken back. The result carries an
            // Error flag, and for the success path the deserialized Response.
            var responseHttp = await repositorio.Post<UserInfoLogin, UserToken>("api/Cuentas/Login", userInfoLogin );

            // On failure the body is read as the message text. The method then returns before any
            // token is stored or any navigation happens, so the form keeps what the user typed.
            if (responseHttp.Error) {
                await mostrarMensajes.MostrarMensajeError(await responseHttp.GetBody(), null);
                return;
            }

            var userToken = responseHttp.Response;

            // The token goes to the login service before navigation, so the redirect happens only
            // after that call has completed.
            await loginService.Login(userToken.Token);
            // NavegarARetorno receives ReturnUrl and inicio as its second argument. ReturnUrl is
            // null when the page was opened without a returnUrl query value.
            navigationManager.NavegarARetorno(ReturnUrl, "inicio");
          


        }
        /// <summary>
        /// Set at most once, in OnInitialized, and read only when a sign-in succeeds.
        /// </summary>
        string ReturnUrl;
        /// <summary>
        /// True while the password is shown as plain text. It starts false, so the field opens
        /// masked.
        /// </summary>
        private bool isShow;
        /// <summary>
        /// Reads the query string of the address the page was opened with. ParseQuery URL-decodes
        /// values, so /login?returnUrl=%2Fventas gives /ventas. If the key appears twice,
        /// StringValues.ToString joins the values with a comma: returnUrl=a&amp;returnUrl=b gives
        /// a,b. OnInitialized runs once per component instance, so a later query change that reuses
        /// this instance leaves ReturnUrl unchanged.
        /// </summary>
        protected override void OnInitialized() {
            var uri = new Uri(navigationManager.Uri);
            if (Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query).TryGetValue("returnUrl", out var paramsUrl)) {
                ReturnUrl = paramsUrl.ToString();
            }
        }
        /// <summary>
        /// Wired to the password field's adornment click. From masked it switches to Text with the
        /// unlocked icon; from shown it switches back to Password with the locked icon. The new
        /// values take effect on the re-render that follows the EventCallback.
        /// </summary>
        private void ButtonTestclick() {

            if (!isShow) {
                this.isShow = true;
                PasswordInputIcon = "oi oi-lock-unlocked";
                PasswordInput = Brimezo.Client.BrimezoBlazor.Enum.InputType.Text;
            }
            else {
                isShow = false;
                PasswordInputIcon = "oi oi-lock-locked";
                PasswordInput = Brimezo.Client.BrimezoBlazor.Enum.InputType.Password;
            }
        }

        /// <summary>
        /// Builds the same two-column card shell as the password-changed page. Here the left panel
        /// adds a link to the registration page and the right column holds the form. Sequence
        /// numbers are fixed literals the diff depends on, so new frames need new numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TemplateSesion>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(plantilla =>
            {
                plantilla.OpenComponent<Card>(2);
                plantilla.AddComponentParameter(3, "Style", "background-color:#fff;");
                plantilla.AddComponentParameter(4, "Class", "card overflow-hidden z-index-1");
                plantilla.AddAttribute(5, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardContenido>(6);
                    tarjeta.AddComponentParameter(7, "Class", "card-body p-0");
                    tarjeta.AddAttribute(8, "ChildContent", (RenderFragment)(contenido =>
                    {
                        contenido.OpenElement(9, "div");
                        contenido.AddAttribute(10, "class", "row no-gutters h-100");

                        contenido.OpenElement(11, "div");
                        contenido.AddAttribute(12, "class", "col-md-5 text-white text-center");
                        contenido.AddAttribute(13, "style", "background-color:#446474");
                        contenido.OpenElement(14, "div");
                        contenido.AddAttribute(15, "class", "position-relative p-4 pt-md-5 pb-md-7");
                        contenido.OpenComponent<CardMedia>(16);
                        contenido.AddComponentParameter(17, "Class", "bg-holder bg-auth-card-shape");
                        contenido.AddComponentParameter(18, "Image", "../../assets/img/illustrations/half-circle.png");
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(19, "\n");
                        contenido.OpenElement(20, "div");
                        contenido.AddAttribute(21, "class", "z-index-1 position-relative");
                        contenido.OpenComponent<Imagen>(22);
                        contenido.AddComponentParameter(23, "Src", "/Img/logobrimezo.png");
                        contenido.AddComponentParameter(24, "Alt", "img no svg");
                        contenido.AddComponentParameter(25, "width", "150");
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(26, "<br>\n");
                        contenido.OpenComponent<Texto>(27);
                        contenido.AddComponentParameter(28, "Typo", Typo.body1);
                        contenido.AddComponentParameter(29, "Class", "text-white mb-4 text-sans-serif font-weight-extra-bold fs-4 d-inline-block");
                        contenido.AddAttribute(30, "ChildContent", (RenderFragment)(texto => texto.AddContent(31, "Brimezo")));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(32, "\n");
                        contenido.OpenComponent<Texto>(33);
                        contenido.AddComponentParameter(34, "Typo", Typo.body1);
                        contenido.AddComponentParameter(35, "Class", "text-white opacity-75");
                        contenido.AddAttribute(36, "ChildContent", (RenderFragment)(texto =>
                        {
                            texto.OpenComponent<Texto>(37);
                            texto.AddComponentParameter(38, "Typo", Typo.strong);
                            texto.AddAttribute(39, "ChildContent", (RenderFragment)(resaltado =>
                                resaltado.AddContent(40, "Desarrollo de funciones personalizadas para empresas.")));
                            texto.CloseComponent();
                        }));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(41, "\n");
                        contenido.OpenComponent<Texto>(42);
                        contenido.AddComponentParameter(43, "Typo", Typo.body1);
                        contenido.AddComponentParameter(44, "Class", "text-white opacity-75");
                        contenido.AddAttribute(45, "ChildContent", (RenderFragment)(texto =>
                            texto.AddMarkupContent(46, "\nSistema Administrativo Perzonalizado, Amigable, Innovador y Efectivo.\n")));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.AddMarkupContent(47, "\n");
                        contenido.OpenElement(48, "div");
                        contenido.AddAttribute(49, "class", "mt-3 mb-4 mt-md-4 mb-md-5");
                        contenido.OpenComponent<Texto>(50);
                        contenido.AddComponentParameter(51, "Typo", Typo.body1);
                        contenido.AddAttribute(52, "ChildContent", (RenderFragment)(texto =>
                        {
                            // AddMarkupContent inserts raw HTML, which is how the <br> breaks the
                            // line before the registration link.
                            texto.AddMarkupContent(53, "¿No tienes una cuenta?<br>");
                            texto.OpenComponent<Enlace>(54);
                            texto.AddComponentParameter(55, "Class", "text-white text-underline");
                            texto.AddComponentParameter(56, "id", "navbarDropdownUser");
                            texto.AddComponentParameter(57, "Href", "registro");
                            texto.AddAttribute(58, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(59, "Empecemos!")));
                            texto.CloseComponent();
                        }));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        contenido.AddMarkupContent(60, "\n");
                        contenido.OpenElement(61, "div");
                        contenido.AddAttribute(62, "class", "col-md-7 d-flex flex-center");
                        contenido.OpenElement(63, "div");
                        contenido.AddAttribute(64, "class", "p-4 p-md-5 flex-grow-1");
                        contenido.OpenComponent<Texto>(65);
                        contenido.AddComponentParameter(66, "Typo", Typo.h3);
                        contenido.AddAttribute(67, "ChildContent", (RenderFragment)(texto => texto.AddContent(68, "Cuenta de Ingreso")));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(69, "\n");
                        // EditForm builds its EditContext from userInfoLogin and calls
                        // LoginUsuario only when validation passes. An invalid submit leaves the
                        // page as it is.
                        contenido.OpenComponent<EditForm>(70);
                        contenido.AddComponentParameter(71, "Model", userInfoLogin);
                        contenido.AddComponentParameter(72, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, LoginUsuario));
                        contenido.AddAttribute(73, "ChildContent", (RenderFragment<EditContext>)(context => formulario =>
                        {
                            // DataAnnotationsValidator applies the validation attributes of
                            // UserInfoLogin to the EditContext. Without any validator,
                            // OnValidSubmit would fire for any input.
                            formulario.OpenComponent<DataAnnotationsValidator>(74);
                            formulario.CloseComponent();
                            formulario.AddMarkupContent(75, "\n");

                            formulario.OpenElement(76, "div");
                            formulario.AddAttribute(77, "class", "form-group");
                            formulario.OpenComponent<InputLabel>(78);
                            formulario.AddComponentParameter(79, "for", "card-email");
                            formulario.AddAttribute(80, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(81, "Usuario o correo")));
                            formulario.CloseComponent();
                            formulario.AddMarkupContent(82, "\n");
                            formulario.OpenComponent<CampoTexto<string>>(83);
                            formulario.AddComponentParameter(84, "id", "card-email");
                            formulario.AddComponentParameter(85, "Placeholder", "Usuario o correo");
                            formulario.AddComponentParameter(86, "InputType", InputType.Text);
                            // ValueExpression, Value and ValueChanged together form a hand-written
                            // two-way binding. The expression names userInfoLogin.Email as the
                            // field for validation, Value feeds the current text in, and
                            // ValueChanged writes typed text back.
                            formulario.AddComponentParameter(87, "ValueExpression", (Expression<Func<string>>)(() => userInfoLogin.Email));
                            // Leaving the field calls CompletarUsuario. The re-render that follows
                            // feeds the normalized Email back through Value.
                            formulario.AddComponentParameter(88, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CompletarUsuario));
                            formulario.AddComponentParameter(89, "Value", userInfoLogin.Email);
                            formulario.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => { userInfoLogin.Email = valor; }));
                            formulario.CloseComponent();
                            formulario.AddMarkupContent(91, "\n");
                            formulario.AddMarkupContent(92, "<small class=\"form-text text-muted\">Si escribes solo tu usuario, completamos @dominio.example.</small>");
                            formulario.CloseElement();
                            formulario.AddMarkupContent(93, "\n");

                            formulario.OpenElement(94, "div");
                            formulario.AddAttribute(95, "class", "form-group");
                            formulario.OpenElement(96, "div");
                            formulario.AddAttribute(97, "class", "d-flex justify-content-between");
                            formulario.OpenComponent<InputLabel>(98);
                            formulario.AddComponentParameter(99, "for", "card-password");
                            formulario.AddAttribute(100, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddMarkupContent(101, "Contraseña")));
                            formulario.CloseComponent();
                            formulario.OpenComponent<Enlace>(102);
                            formulario.AddComponentParameter(103, "Class", "fs--1");
                            formulario.AddComponentParameter(104, "Href", "olvido-contraseña");
                            formulario.AddComponentParameter(105, "Style", "color: #446474");
                            formulario.AddAttribute(106, "ChildContent", (RenderFragment)(enlace => enlace.AddMarkupContent(107, "Olvido su contraseña?")));
                            formulario.CloseComponent();
                            formulario.CloseElement();
                            formulario.AddMarkupContent(108, "\n");
                            formulario.OpenComponent<CampoTexto<string>>(109);
                            formulario.AddComponentParameter(110, "id", "card-password");
                            formulario.AddComponentParameter(111, "Placeholder", "Contraseña");
                            // InputType and AdornmentIcon read the toggled fields on every render,
                            // so one adornment click both unmasks the text and swaps the lock
                            // icon.
                            formulario.AddComponentParameter(112, "InputType", PasswordInput);
                            formulario.AddComponentParameter(113, "Adornment", Adornment.End);
                            formulario.AddComponentParameter(114, "AdornmentIcon", PasswordInputIcon);
                            formulario.AddComponentParameter(115, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, ButtonTestclick));
                            // Same hand-written binding as the name field, here targeting
                            // userInfoLogin.Password.
                            formulario.AddComponentParameter(116, "ValueExpression", (Expression<Func<string>>)(() => userInfoLogin.Password));
                            formulario.AddComponentParameter(117, "Value", userInfoLogin.Password);
                            formulario.AddComponentParameter(118, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => { userInfoLogin.Password = valor; }));
                            formulario.CloseComponent();
                            formulario.CloseElement();
                            formulario.AddMarkupContent(119, "\n");

                            formulario.OpenComponent<CasillaVerificacion<bool>>(120);
                            formulario.AddComponentParameter(121, "Label", "Recordar");
                            formulario.AddComponentParameter(122, "Checked", RecordarBool);
                            formulario.AddComponentParameter(123, "CheckedChanged", EventCallback.Factory.Create<bool>(this, valor => { RecordarBool = valor; }));
                            formulario.CloseComponent();
                            formulario.AddMarkupContent(124, "\n");

                            formulario.OpenElement(125, "div");
                            formulario.AddAttribute(126, "class", "form-group");
                            formulario.OpenComponent<Boton>(127);
                            formulario.AddComponentParameter(128, "Class", "btn btn-block mt-3");
                            formulario.AddComponentParameter(129, "Style", "background-color: #446474; color: white;");
                            // A submit-type button triggers the EditForm's submit, which validates
                            // before calling LoginUsuario.
                            formulario.AddComponentParameter(130, "ButtonType", ButtonType.Submit);
                            formulario.AddAttribute(131, "ChildContent", (RenderFragment)(boton => boton.AddMarkupContent(132, "Iniciar Sesión")));
                            formulario.CloseComponent();
                            formulario.CloseElement();
                        }));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        // Closes the row div opened with sequence 9, the parent of both columns.
                        contenido.CloseElement();
                    }));
                    tarjeta.CloseComponent();
                }));
                plantilla.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
