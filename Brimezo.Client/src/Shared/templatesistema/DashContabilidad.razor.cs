/*
 * Serves, at /dash-contabilidad, a page of accounting tiles inside one TarjetaTemplate: Cuentas
 * Contables, Bancos, an admin-only Cuentas bancarias tile, and Pólizas. Each tile is a TarjetaMenu
 * that receives fixed Icon, Href, Color, Titulo, Subtitulo and BackGroundColor strings. The page
 * has no state, parameters or data loading. The only thing that varies per user is whether the
 * admin tile appears.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Shared.templatesistema
{
    /// <summary>
    /// DashContabilidad.
    /// </summary>
    [Route("/dash-contabilidad")]
    public class DashContabilidad : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <inheritdoc />
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // All tiles are passed as the template's single ChildContent fragment, so their order
            // here is the order they render in.
            __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaTemplate>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(2);
                __builder2.AddComponentParameter(3, "Icon", "fas fa-hand-holding-usd");
                __builder2.AddComponentParameter(4, "Href", "indice-cuentascontables");
                // Every tile on these dashboards passes the same string as Color and
                // BackGroundColor, so a new tile should set both.
                __builder2.AddComponentParameter(5, "Color", "#008080");
                __builder2.AddComponentParameter(6, "Titulo", "Cuentas");
                __builder2.AddComponentParameter(7, "Subtitulo", "Contables");
                __builder2.AddComponentParameter(8, "BackGroundColor", "#008080");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(9, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(10);
                __builder2.AddComponentParameter(11, "Icon", "fas fa-piggy-bank");
                __builder2.AddComponentParameter(12, "Href", "indice-bancos");
                __builder2.AddComponentParameter(13, "Color", "#935116");
                __builder2.AddComponentParameter(14, "Titulo", "Bancos");
                __builder2.AddComponentParameter(15, "Subtitulo", "Saldos y movimientos");
                __builder2.AddComponentParameter(16, "BackGroundColor", "#935116");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(17, "\n    ");
                // Roles is checked against the user's role claims. There is no NotAuthorized
                // fragment, so a user without "admin" gets nothing at this spot and the Pólizas
                // tile follows Bancos directly.
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(18);
                __builder2.AddComponentParameter(19, "Roles", "admin");
                __builder2.AddAttribute(20, "Authorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder3) => {
                    // The company dashboard also links to this Href, admin-only, under a different
                    // title and subtitle, so both tiles lead to one destination.
                    __builder3.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(21);
                    __builder3.AddComponentParameter(22, "Icon", "fas fa-university");
                    __builder3.AddComponentParameter(23, "Href", "cuentas-bancarias-empresas");
                    __builder3.AddComponentParameter(24, "Color", "#2A9D8F");
                    __builder3.AddComponentParameter(25, "Titulo", "Cuentas bancarias");
                    __builder3.AddComponentParameter(26, "Subtitulo", "Administrar por empresa");
                    __builder3.AddComponentParameter(27, "BackGroundColor", "#2A9D8F");
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(28, "\n    ");
                // Each TarjetaMenu is opened, given its six parameters and closed before the next
                // one opens. A missing CloseComponent would nest the following tile inside this
                // one.
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(29);
                __builder2.AddComponentParameter(30, "Icon", "fas fa-file-contract");
                __builder2.AddComponentParameter(31, "Href", "indice-polizas");
                __builder2.AddComponentParameter(32, "Color", "#699316");
                __builder2.AddComponentParameter(33, "Titulo", "Pólizas");
                __builder2.AddComponentParameter(34, "Subtitulo", "Pólizas");
                __builder2.AddComponentParameter(35, "BackGroundColor", "#699316");
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
