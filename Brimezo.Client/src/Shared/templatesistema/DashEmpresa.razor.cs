/*
 * Serves, at /dash-empresa, company-management tiles in two TarjetaTemplate groups. The first
 * group covers Ajustes, Usuarios, Sucursales, Bancos, Facturas, CFDI and Cancelar CFDI. Bancos and
 * Cancelar CFDI are each wrapped in their own admin-only AuthorizeView. The second group covers
 * Reportes, Contratos, Empleados, Deptos and Asistencia for every user. Each tile is a TarjetaMenu
 * fed constant strings, so the only per-user difference is whether the two admin tiles render, and
 * the page holds no state of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Shared.templatesistema
{
    /// <summary>
    /// DashEmpresa.
    /// </summary>
    [Route("/dash-empresa")]
    public class DashEmpresa : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <inheritdoc />
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The first group renders in source order: five tiles for a user without the admin
            // role, seven for an admin.
            __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaTemplate>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // Each TarjetaMenu is opened, given its six parameters and closed before the next
                // one opens. A missing CloseComponent would nest every later tile inside this one.
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(2);
                __builder2.AddComponentParameter(3, "Icon", "fas fa-cogs");
                __builder2.AddComponentParameter(4, "Href", "indice-concepto");
                // The same string goes to Color and BackGroundColor here, and the Categorías tile
                // on the product dashboard uses this exact value too.
                __builder2.AddComponentParameter(5, "Color", "#27bcfd");
                __builder2.AddComponentParameter(6, "Titulo", "Ajustes");
                __builder2.AddComponentParameter(7, "Subtitulo", "Concepto");
                __builder2.AddComponentParameter(8, "BackGroundColor", "#27bcfd");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(9, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(10);
                __builder2.AddComponentParameter(11, "Icon", "fas fa-user");
                // The Usuarios tile sits outside any AuthorizeView, so every user who reaches this
                // page sees it. Only the Bancos and Cancelar CFDI tiles below are role-gated.
                __builder2.AddComponentParameter(12, "Href", "usuario");
                __builder2.AddComponentParameter(13, "Color", "palevioletred;");
                __builder2.AddComponentParameter(14, "Titulo", "Usuarios");
                __builder2.AddComponentParameter(15, "Subtitulo", "Usuarios");
                __builder2.AddComponentParameter(16, "BackGroundColor", "palevioletred;");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(17, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(18);
                __builder2.AddComponentParameter(19, "Icon", "fas fa-building");
                __builder2.AddComponentParameter(20, "Href", "indice-sucursal");
                __builder2.AddComponentParameter(21, "Color", "sandybrown;");
                __builder2.AddComponentParameter(22, "Titulo", "Sucursales");
                __builder2.AddComponentParameter(23, "Subtitulo", "Sucursales");
                __builder2.AddComponentParameter(24, "BackGroundColor", "sandybrown;");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(25, "\n    ");
                // Each admin-only tile gets its own AuthorizeView instead of one shared wrapper,
                // which keeps it in its place among the public tiles. Merging the two into one
                // wrapper would move Cancelar CFDI up next to Bancos.
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(26);
                // Roles is matched against the user's role claims. There is no NotAuthorized
                // fragment, so a non-admin sees nothing at this spot and the Facturas tile follows
                // Sucursales directly.
                __builder2.AddComponentParameter(27, "Roles", "admin");
                __builder2.AddAttribute(28, "Authorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder3) => {
                    __builder3.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(29);
                    __builder3.AddComponentParameter(30, "Icon", "fas fa-university");
                    // The accounting dashboard also links to this Href, admin-only, with the title
                    // "Cuentas bancarias". Here the same destination is labelled Bancos.
                    __builder3.AddComponentParameter(31, "Href", "cuentas-bancarias-empresas");
                    __builder3.AddComponentParameter(32, "Color", "#2A9D8F");
                    __builder3.AddComponentParameter(33, "Titulo", "Bancos");
                    __builder3.AddComponentParameter(34, "Subtitulo", "Cuentas por empresa");
                    __builder3.AddComponentParameter(35, "BackGroundColor", "#2A9D8F");
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(36, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(37);
                __builder2.AddComponentParameter(38, "Icon", "fas fa-file-invoice-dollar");
                __builder2.AddComponentParameter(39, "Href", "indice-facturas");
                __builder2.AddComponentParameter(40, "Color", "#16A085");
                __builder2.AddComponentParameter(41, "Titulo", "Facturas");
                __builder2.AddComponentParameter(42, "Subtitulo", "Facturas");
                __builder2.AddComponentParameter(43, "BackGroundColor", "#16A085");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(44, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(45);
                __builder2.AddComponentParameter(46, "Icon", "fas fa-database");
                // The CFDI repository tile is shown to every user. Cancelling a CFDI is limited to
                // admins by the AuthorizeView that follows.
                __builder2.AddComponentParameter(47, "Href", "cfdi");
                __builder2.AddComponentParameter(48, "Color", "#2C3E50");
                __builder2.AddComponentParameter(49, "Titulo", "CFDI");
                __builder2.AddComponentParameter(50, "Subtitulo", "Repositorio CFDI");
                __builder2.AddComponentParameter(51, "BackGroundColor", "#2C3E50");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(52, "\n    ");
                // This second gate is evaluated on its own but checks the same role against the
                // same authentication state. For a given user, both admin tiles therefore render
                // or both are hidden.
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(53);
                __builder2.AddComponentParameter(54, "Roles", "admin");
                __builder2.AddAttribute(55, "Authorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder3) => {
                    __builder3.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(56);
                    __builder3.AddComponentParameter(57, "Icon", "fas fa-ban");
                    __builder3.AddComponentParameter(58, "Href", "cancelar-cfdi");
                    __builder3.AddComponentParameter(59, "Color", "#C0392B");
                    __builder3.AddComponentParameter(60, "Titulo", "Cancelar CFDI");
                    __builder3.AddComponentParameter(61, "Subtitulo", "Solicitud SAT");
                    __builder3.AddComponentParameter(62, "BackGroundColor", "#C0392B");
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            // A whitespace text node separates the two groups. Each TarjetaTemplate receives its
            // own ChildContent, so the second group's tiles never merge into the first.
            __builder.AddMarkupContent(63, "\n\n");
            // Sequence numbers keep rising from the first group, so every frame this method
            // produces has a distinct number for render diffing. A tile inserted anywhere must
            // take numbers that stay in source order.
            __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaTemplate>(64);
            // None of the five tiles in this group is role-gated, so admins and other users see
            // the same second group.
            __builder.AddAttribute(65, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(66);
                __builder2.AddComponentParameter(67, "Icon", "fas fa-receipt");
                __builder2.AddComponentParameter(68, "Href", "indice-reportes");
                __builder2.AddComponentParameter(69, "Color", "#1651A0");
                __builder2.AddComponentParameter(70, "Titulo", "Reportes");
                __builder2.AddComponentParameter(71, "Subtitulo", "Reportes");
                __builder2.AddComponentParameter(72, "BackGroundColor", "#1651A0");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(73, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(74);
                __builder2.AddComponentParameter(75, "Icon", "fas fa-file-contract");
                __builder2.AddComponentParameter(76, "Href", "indice-contratos");
                __builder2.AddComponentParameter(77, "Color", "blueviolet");
                __builder2.AddComponentParameter(78, "Titulo", "Contratos");
                __builder2.AddComponentParameter(79, "Subtitulo", "Contratos");
                __builder2.AddComponentParameter(80, "BackGroundColor", "blueviolet");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(81, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(82);
                __builder2.AddComponentParameter(83, "Icon", "fas fa-user-friends");
                __builder2.AddComponentParameter(84, "Href", "indice-personas");
                // The title says Empleados and the subtitle Personas, while the Href is
                // "indice-personas". The tile text is display only and does not change the
                // destination.
                __builder2.AddComponentParameter(85, "Color", "#167E93");
                __builder2.AddComponentParameter(86, "Titulo", "Empleados");
                __builder2.AddComponentParameter(87, "Subtitulo", "Personas");
                __builder2.AddComponentParameter(88, "BackGroundColor", "#167E93");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(89, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(90);
                __builder2.AddComponentParameter(91, "Icon", "fas fa-warehouse");
                __builder2.AddComponentParameter(92, "Href", "indice-departamento");
                __builder2.AddComponentParameter(93, "Color", "#163693");
                __builder2.AddComponentParameter(94, "Titulo", "Deptos");
                __builder2.AddComponentParameter(95, "Subtitulo", "Departamentos");
                __builder2.AddComponentParameter(96, "BackGroundColor", "#163693");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(97, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(98);
                __builder2.AddComponentParameter(99, "Icon", "fas fa-clipboard-check");
                // The Asistencia tile links to "indice-turnos", so its label and path name differ.
                // When tracing where a tile leads, search by Href rather than by title.
                __builder2.AddComponentParameter(100, "Href", "indice-turnos");
                __builder2.AddComponentParameter(101, "Color", "#BFCD12");
                __builder2.AddComponentParameter(102, "Titulo", "Asistencia");
                __builder2.AddComponentParameter(103, "Subtitulo", "Asistencia");
                __builder2.AddComponentParameter(104, "BackGroundColor", "#BFCD12");
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
