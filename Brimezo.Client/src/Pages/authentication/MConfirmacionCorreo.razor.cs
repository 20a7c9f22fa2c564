/*
 * Renders a fixed confirmation card inside TemplateSesion, using the same two-column layout as the
 * sign-out page. The left column holds a system blurb. The right column holds an image, a heading,
 * a highlighted success sentence followed by body text, and a link whose Href is login. The
 * component has no injected services, fields or lifecycle overrides, so opening /cuentaconfirmada
 * always shows the same success message, whatever route led there.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Shared.templateautenticacion;

namespace Brimezo.Client.Pages.authentication
{
    /// <summary>
    /// Uses the same AuthLayout as the sign-out page, so both pages share the outer shell and only
    /// the card content differs.
    /// </summary>
    [Layout(typeof(AuthLayout))]
    [Route("/cuentaconfirmada")]
    public class MConfirmacionCorreo : ComponentBase
    {
        /// <summary>
        /// Sequence numbers match the sign-out page up to the heading and then diverge, starting
        /// with the extra Class parameter on the heading. They only need to be unique and fixed
        /// within this method, not to line up with the other page.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TemplateSesion>(0);
            // Each RenderFragment lambda gets its own builder. Frames opened inside a lambda must
            // be closed inside it, as every Open here is paired with a Close before its lambda
            // ends.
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
                        // Row holding both columns, closed by the final CloseElement of this
                        // fragment.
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
                        // Markup strings like this one are inserted verbatim and unencoded; here
                        // they carry only whitespace between elements.
                        contenido.AddMarkupContent(19, "\n\n                        ");
                        contenido.OpenElement(20, "div");
                        contenido.AddAttribute(21, "class", "z-index-1 position-relative");
                        contenido.OpenComponent<Imagen>(22);
                        contenido.AddComponentParameter(23, "Src", "/Img/logobrimezo.png");
                        contenido.AddComponentParameter(24, "Alt", "img no svg");
                        contenido.AddComponentParameter(25, "width", "150");
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(26, "<br>\n                            ");
                        contenido.OpenComponent<Texto>(27);
                        contenido.AddComponentParameter(28, "Typo", Typo.body1);
                        contenido.AddComponentParameter(29, "Class", "text-white mb-4 text-sans-serif font-weight-extra-bold fs-4 d-inline-block");
                        // AddContent encodes its text, unlike the AddMarkupContent calls that
                        // carry the blurb and the body text.
                        contenido.AddAttribute(30, "ChildContent", (RenderFragment)(texto => texto.AddContent(31, "Brimezo")));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(32, "\n                            ");
                        contenido.OpenComponent<Texto>(33);
                        contenido.AddComponentParameter(34, "Typo", Typo.body1);
                        contenido.AddComponentParameter(35, "Class", "text-white opacity-75");
                        contenido.AddAttribute(36, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(37, "Sistema Brimezo: Página web, Aplicación Windows, Aplicación móvil Android y iOS.")));
                        contenido.CloseComponent();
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
                        // The file name contains a space, so this path must match the asset's name
                        // exactly, space included.
                        contenido.AddComponentParameter(47, "Src", "../../assets/img/illustrations/confirm account.png");
                        contenido.AddComponentParameter(48, "Alt", "Email");
                        contenido.AddComponentParameter(49, "width", "70");
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(50, "\n                            ");
                        contenido.OpenComponent<Texto>(51);
                        contenido.AddComponentParameter(52, "Typo", Typo.h3);
                        contenido.AddComponentParameter(53, "Class", "mb-2");
                        // Plain text through AddContent, so the exclamation marks are shown
                        // literally and nothing in the string is read as HTML.
                        contenido.AddAttribute(54, "ChildContent", (RenderFragment)(texto => texto.AddContent(55, "Todo Listo!!")));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(56, "\n                            ");
                        contenido.OpenComponent<Texto>(57);
                        contenido.AddComponentParameter(58, "Typo", Typo.body1);
                        // The body paragraph nests a second Texto with Typo.strong and its own
                        // colour ahead of the trailing sentence. Inside the builder named texto,
                        // the nested fragment continues the numbering at 60. Its markup at 65
                        // comes after the nested component's close, so the sentence renders after
                        // the highlighted part.
                        contenido.AddAttribute(59, "ChildContent", (RenderFragment)(texto =>
                        {
                            texto.OpenComponent<Texto>(60);
                            texto.AddComponentParameter(61, "Typo", Typo.strong);
                            texto.AddComponentParameter(62, "Style", "color:#0B9299;");
                            texto.AddAttribute(63, "ChildContent", (RenderFragment)(resaltado => resaltado.AddMarkupContent(64, "Éxito,has confirmado tu dirección de correo electrónico.")));
                            texto.CloseComponent();
                            texto.AddMarkupContent(65, "\n                                Ahora ya puedes empezar a trabajar en tu Sistema de Administración.\n                            ");
                        }));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(66, "\n                            ");
                        contenido.OpenComponent<Enlace>(67);
                        contenido.AddComponentParameter(68, "Class", "btn btn-sm mt-3");
                        contenido.AddComponentParameter(69, "Style", "background-color:#446474; color: white;");
                        // Same relative login Href as the sign-out page, passed to Enlace
                        // unchanged.
                        contenido.AddComponentParameter(70, "Href", "login");
                        contenido.AddAttribute(71, "ChildContent", (RenderFragment)(enlace =>
                        {
                            // Icon receives the class string, and data-fa-transform is passed to
                            // Icono as a parameter, exactly as on the sign-out page.
                            enlace.OpenComponent<Icono>(72);
                            enlace.AddComponentParameter(73, "Icon", "fas fa-chevron-left mr-1");
                            enlace.AddComponentParameter(74, "data-fa-transform", "shrink-4 down-1");
                            enlace.CloseComponent();
                            // The link label is markup, so its surrounding newlines and spaces are
                            // emitted with it.
                            enlace.AddMarkupContent(75, "\n                                Regresar al Login\n                            ");
                        }));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        // Closes the outer row, which balances every element opened in this
                        // fragment.
                        contenido.CloseElement();
                    }));
                    tarjeta.CloseComponent();
                }));
                sesion.CloseComponent();
            }));
            // Closes TemplateSesion, the single top-level component of the page.
            builder.CloseComponent();
        }
    }
}
