/*
 * Renders a fixed two-column sign-out card inside TemplateSesion. When the component initialises,
 * it stops the presence connection and then calls the login service's Logout. The render tree
 * reads no state, so what the page shows never depends on how sign-out goes. Blazor renders once
 * while OnInitializedAsync is still awaiting and again when the task finishes, so the goodbye text
 * can appear before sign-out completes. The left column holds the logo and a product blurb, and
 * the right column holds the farewell text and a link whose Href is login.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Auth;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Services.Presencia;
using Brimezo.Client.Shared.templateautenticacion;

namespace Brimezo.Client.Pages.authentication
{
    /// <summary>
    /// Reaching /logout is enough to sign out, with no confirmation step, because any navigation
    /// that creates this component runs OnInitializedAsync.
    /// </summary>
    [Layout(typeof(AuthLayout))]
    [Route("/logout")]
    public class Logout : ComponentBase
    {
        /// <summary>
        /// Of the injected members, this class reads only presenceClient and loginService, and both
        /// are used only in OnInitializedAsync.
        /// </summary>
        [Inject] PresenceClient presenceClient { get; set; } = null!;
        [Inject] IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] ILoginService loginService { get; set; } = null!;
        [Inject] NavigationManager navigationManager { get; set; } = null!;
        [Inject] IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Builds the page by hand with RenderTreeBuilder. Each call site has a fixed sequence
        /// number, and the numbers stay unique across the nested fragments: the counter continues
        /// inside each lambda, so the fragment built with 30 uses 31 inside it. The diff matches
        /// frames between renders by these numbers, so give a new call a number not used elsewhere
        /// in this method instead of renumbering existing ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TemplateSesion>(0);
            // ChildContent goes through AddAttribute with an explicit RenderFragment cast, because
            // a lambda has no type of its own for the object-typed overload. Each nested fragment
            // gets its own builder (sesion, tarjeta, contenido), and frames opened in one must be
            // closed in that same one.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(sesion =>
            {
                sesion.OpenComponent<Card>(2);
                sesion.AddComponentParameter(3, "Style", "background-color:#fff;");
                sesion.AddComponentParameter(4, "Class", "card overflow-hidden z-index-1");
                sesion.AddAttribute(5, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardContenido>(6);
                    tarjeta.AddComponentParameter(7, "Class", "card-body p-0");
                    tarjeta.AddAttribute(8, "ChildContent", (RenderFragment)(contenido =>
                    {
                        // Outer row holding both columns. It is closed by the last CloseElement of
                        // this fragment, after both columns, and every Open in the fragment is
                        // matched in reverse order by a Close.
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
                        // Markup content is inserted as written, not encoded, unlike the
                        // AddContent call used for the plain product name below.
                        contenido.AddMarkupContent(19, "\n                        ");
                        contenido.OpenElement(20, "div");
                        contenido.AddAttribute(21, "class", "z-index-1 position-relative");
                        contenido.OpenComponent<Imagen>(22);
                        contenido.AddComponentParameter(23, "Src", "/Img/logobrimezo.png");
                        contenido.AddComponentParameter(24, "Alt", "img no svg");
                        contenido.AddComponentParameter(25, "width", "150");
                        contenido.CloseComponent();
                        // The br tag becomes a real line break here because it is passed as
                        // markup, not as text.
                        contenido.AddMarkupContent(26, "<br>\n                            ");
                        contenido.OpenComponent<Texto>(27);
                        contenido.AddComponentParameter(28, "Typo", Typo.body1);
                        contenido.AddComponentParameter(29, "Class", "text-white mb-4 text-sans-serif font-weight-extra-bold fs-4 d-inline-block");
                        contenido.AddAttribute(30, "ChildContent", (RenderFragment)(texto => texto.AddContent(31, "Brimezo")));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(32, "\n                            ");
                        contenido.OpenComponent<Texto>(33);
                        contenido.AddComponentParameter(34, "Typo", Typo.body1);
                        contenido.AddComponentParameter(35, "Class", "text-white opacity-75");
                        contenido.AddAttribute(36, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(37, "\n                                Ofrecemos un software amigable enfocado en ayudar a pequeñas y medianas empresas mediante soluciones tecnológicas para tener un mayor control de su negocio y así aumentar la competitividad de nuestros clientes.\n                            ")));
                        contenido.CloseComponent();
                        // These three closes end the inner wrapper div, the padded div and the
                        // left column, innermost first.
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        contenido.AddMarkupContent(38, "\n                ");
                        contenido.OpenElement(39, "div");
                        contenido.AddAttribute(40, "class", "col-md-7 d-flex flex-center");
                        contenido.OpenElement(41, "div");
                        contenido.AddAttribute(42, "class", "p-4 p-md-5 flex-grow-1");
                        contenido.OpenElement(43, "div");
                        contenido.AddAttribute(44, "class", "text-center");
                        contenido.OpenComponent<Imagen>(45);
                        contenido.AddComponentParameter(46, "Class", "d-block mx-auto mb-4");
                        contenido.AddComponentParameter(47, "Src", "../../assets/img/illustrations/rocket.png");
                        contenido.AddComponentParameter(48, "Alt", "shield");
                        contenido.AddComponentParameter(49, "width", "70");
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(50, "\n                            ");
                        contenido.OpenComponent<Texto>(51);
                        contenido.AddComponentParameter(52, "Typo", Typo.h3);
                        contenido.AddAttribute(53, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(54, "¡Hasta luego!")));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(55, "\n                            ");
                        contenido.OpenComponent<Texto>(56);
                        contenido.AddComponentParameter(57, "Typo", Typo.body1);
                        // Markup content again, so the br tag splits the sentence onto two lines
                        // and the accented text is emitted as written.
                        contenido.AddAttribute(58, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(59, "Gracias por usar Brimezo. Usted <br> cerro sesión con éxito.")));
                        contenido.CloseComponent();
                        contenido.OpenComponent<Enlace>(60);
                        contenido.AddComponentParameter(61, "Class", "btn btn-sm mt-3");
                        contenido.AddComponentParameter(62, "Style", "background-color:#446474; color:white");
                        // The relative value login is passed to Enlace unchanged; the confirmation
                        // page uses the same target.
                        contenido.AddComponentParameter(63, "Href", "login");
                        contenido.AddAttribute(64, "ChildContent", (RenderFragment)(enlace =>
                        {
                            enlace.OpenComponent<Icono>(65);
                            enlace.AddComponentParameter(66, "Icon", "fas fa-chevron-left mr-1");
                            enlace.AddComponentParameter(67, "data-fa-transform", "shrink-4 down-1");
                            enlace.CloseComponent();
                            enlace.AddMarkupContent(68, "Iniciar Sesión");
                        }));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        // Closes the row opened at the start of the fragment. Removing this or any
                        // other close leaves the tree unbalanced.
                        contenido.CloseElement();
                    }));
                    tarjeta.CloseComponent();
                }));
                sesion.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs once per component instance. DetenerAsync is awaited before Logout, so if it
        /// throws, Logout is not called and the exception propagates out of initialisation. Neither
        /// result is inspected, and nothing here navigates away, so the user stays on this page
        /// until they follow the link.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await presenceClient.DetenerAsync();
            await loginService.Logout();
        }
    }
}
