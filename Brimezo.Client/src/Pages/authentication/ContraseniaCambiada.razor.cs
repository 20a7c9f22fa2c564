/*
 * Renders a fixed confirmation screen shown after a password change: a two-column card with a
 * branding panel on the left, and on the right a success message with a link back to sign-in. The
 * component has no fields, parameters or injected services, so every render produces the same tree
 * and no call has to come first. All output comes from one hand-written BuildRenderTree override.
 * It nests RenderFragment lambdas for the child content of TemplateSesion, Card and CardContenido.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Client.Shared.templateautenticacion;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.authentication
{
    /// <summary>
    /// The Layout attribute places the page inside AuthLayout. The Route attribute makes it
    /// reachable at this path, with no route parameters.
    /// </summary>
    [Layout(typeof(AuthLayout))]
    [Route("/contraseña-actualizada")]
    public class ContraseñaCambiada: ComponentBase
    {
        /// <summary>
        /// Sequence numbers are literal constants that rise in source order and continue through
        /// the nested lambdas. The renderer's diff matches frames by these numbers, so a new
        /// element needs a new number rather than a renumbering of the rest.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TemplateSesion>(0);
            // ChildContent is passed as a RenderFragment so that TemplateSesion decides where the
            // card goes. The lambda's builder, plantilla, must open and close everything inside
            // it.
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
                        // In this fragment every OpenElement must be matched by a CloseElement in
                        // reverse order. The three closes after the left panel and the four at the
                        // end pair with the opens above them. A missing or extra one would move
                        // every later element under the wrong parent.
                        contenido.OpenElement(9, "div");
                        contenido.AddAttribute(10, "class", "row no-gutters h-100");

                        contenido.OpenElement(11, "div");
                        contenido.AddAttribute(12, "class", "col-md-5 text-white text-center");
                        contenido.AddAttribute(13, "style", "background-color:#446474");
                        contenido.OpenElement(14, "div");
                        contenido.AddAttribute(15, "class", "position-relative p-4 pt-md-5 pb-md-7");
                        // CardMedia gets the half-circle illustration as a background layer. The
                        // div that follows carries z-index-1 position-relative so the logo and
                        // text sit above it.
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
                        // AddMarkupContent inserts the string as raw HTML, so the <br> here
                        // becomes a line break. AddContent, used for the brand name just below,
                        // would encode the same string as text.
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
                            texto.AddMarkupContent(37, "Sistema Brimezo: Página web, Aplicación Windows, Aplicación móvil Android y iOS.")));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        contenido.AddMarkupContent(38, "\n");
                        // Right column: the centered success icon, heading and message, with the
                        // return link below them.
                        contenido.OpenElement(39, "div");
                        contenido.AddAttribute(40, "class", "col-md-7 d-flex flex-center");
                        contenido.OpenElement(41, "div");
                        contenido.AddAttribute(42, "class", "p-4 p-md-5 flex-grow-1");
                        contenido.OpenElement(43, "div");
                        contenido.AddAttribute(44, "class", "text-center");
                        contenido.OpenComponent<Imagen>(45);
                        contenido.AddComponentParameter(46, "Class", "d-block mx-auto mb-4");
                        contenido.AddComponentParameter(47, "Src", "../../assets/img/illustrations/password-reset.png");
                        contenido.AddComponentParameter(48, "Alt", "Password");
                        contenido.AddComponentParameter(49, "width", "70");
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(50, "\n");
                        contenido.OpenComponent<Texto>(51);
                        contenido.AddComponentParameter(52, "Typo", Typo.h3);
                        contenido.AddComponentParameter(53, "Class", "mb-2");
                        contenido.AddAttribute(54, "ChildContent", (RenderFragment)(texto => texto.AddContent(55, "Todo Listo!!")));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(56, "\n");
                        contenido.OpenComponent<Texto>(57);
                        contenido.AddComponentParameter(58, "Typo", Typo.body1);
                        contenido.AddAttribute(59, "ChildContent", (RenderFragment)(texto =>
                        {
                            // A strong Texto is the first child of the body Texto. The colored
                            // success sentence is followed, in the same body text, by the plain
                            // sentence added with sequence 65.
                            texto.OpenComponent<Texto>(60);
                            texto.AddComponentParameter(61, "Typo", Typo.strong);
                            texto.AddComponentParameter(62, "Style", "color:#0B9299;");
                            texto.AddAttribute(63, "ChildContent", (RenderFragment)(resaltado =>
                                resaltado.AddMarkupContent(64, "Éxito, has actualizado tu contraseña de usuario.")));
                            texto.CloseComponent();
                            texto.AddMarkupContent(65, "\nAhora ya puedes empezar a trabajar en tu Sistema de Administración.\n");
                        }));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(66, "\n");
                        contenido.OpenComponent<Enlace>(67);
                        contenido.AddComponentParameter(68, "Class", "btn btn-sm mt-3");
                        contenido.AddComponentParameter(69, "Style", "background-color:#446474; color: white;");
                        // Href carries the relative value login, which points back to the sign-in
                        // page's route.
                        contenido.AddComponentParameter(70, "Href", "login");
                        contenido.AddAttribute(71, "ChildContent", (RenderFragment)(enlace =>
                        {
                            enlace.OpenComponent<Icono>(72);
                            enlace.AddComponentParameter(73, "Class", "fas fa-chevron-left mr-1");
                            enlace.AddComponentParameter(74, "data-fa-transform", "shrink-4 down-1");
                            enlace.CloseComponent();
                            enlace.AddMarkupContent(75, "\nOK Vamos!\n");
                        }));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        // Closes the row div opened with sequence 9; both columns are its
                        // children.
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
