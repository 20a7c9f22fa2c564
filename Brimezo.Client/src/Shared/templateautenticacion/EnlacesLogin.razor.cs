/*
 * Renders the account links for a dropdown: a signed-in user sees one sign-out link, and anyone
 * else sees a registration link followed by a sign-in link. Everything sits inside one
 * AuthorizeView with no role or policy, so the choice depends only on whether the cascaded
 * authentication state marks the user as authenticated. The component takes no parameters and
 * keeps no state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Shared.templateautenticacion
{
    /// <summary>
    /// EnlacesLogin.
    /// </summary>
    public class EnlacesLogin : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <inheritdoc />
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // AuthorizeView needs an AuthenticationState cascaded from an ancestor. No Authorizing
            // fragment is set, so nothing appears here while that state is still resolving.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(0);
            // Blazor uses the sequence number passed to each builder call to match frames between
            // renders. Keep these numbers literal and rising in source order when adding a link.
            __builder.AddAttribute(1, "Authorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) => {
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Enlace.Enlace>(2);
                __builder2.AddComponentParameter(3, "Class", "dropdown-item");
                __builder2.AddComponentParameter(4, "Href", "logout");
                __builder2.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(6, "Salir");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(7, "NotAuthorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) => {
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Enlace.Enlace>(8);
                __builder2.AddComponentParameter(9, "Class", "dropdown-item");
                __builder2.AddComponentParameter(10, "Href", "Registro");
                __builder2.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.AddContent(12, "Registrar");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(13, "\n        ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.Enlace.Enlace>(14);
                __builder2.AddComponentParameter(15, "Class", "dropdown-item");
                __builder2.AddComponentParameter(16, "Href", "login");
                __builder2.AddAttribute(17, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    // Unlike the other labels, this one goes through AddMarkupContent, so the
                    // string is inserted as markup instead of encoded text.
                    __builder3.AddMarkupContent(18, "Iniciar sesión");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
