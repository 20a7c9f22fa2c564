/*
 * Serves, at /dash-desarrollo, developer and operations tiles in two TarjetaTemplate groups. The
 * first group holds the console, chat, HangFire and Swagger tiles, and the second holds charts,
 * files and errors. No tile is wrapped in AuthorizeView, so nothing in this component limits any
 * of the seven tiles by role. As on the other dashboards, TarjetaMenu receives only constant
 * strings and the page holds no state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Shared.templatesistema
{
    /// <summary>
    /// DashDesarrollo.
    /// </summary>
    [Route("/dash-desarrollo")]
    public class DashDesarrollo : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <inheritdoc />
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // First group: four tiles rendered in the order written, all carried by this
            // template's ChildContent fragment.
            __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaTemplate>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // Each TarjetaMenu is opened, given its six parameters and closed before the next
                // one opens. Dropping a CloseComponent would make the following tile a child of
                // this one.
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(2);
                __builder2.AddComponentParameter(3, "Icon", "fas fa-tachometer-alt");
                __builder2.AddComponentParameter(4, "Href", "consola");
                __builder2.AddComponentParameter(5, "Color", "cadetblue");
                __builder2.AddComponentParameter(6, "Titulo", "Consola");
                __builder2.AddComponentParameter(7, "Subtitulo", "Administración");
                __builder2.AddComponentParameter(8, "BackGroundColor", "cadetblue");
                __builder2.CloseComponent();
                // This whitespace text node sits between tiles to match the markup layout.
                // Removing it only changes the rendered whitespace between tile elements.
                __builder2.AddMarkupContent(9, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(10);
                __builder2.AddComponentParameter(11, "Icon", "oi oi-chat");
                __builder2.AddComponentParameter(12, "Href", "chatdiseño");
                __builder2.AddComponentParameter(13, "Color", "chocolate");
                __builder2.AddComponentParameter(14, "Titulo", "Chat");
                __builder2.AddComponentParameter(15, "Subtitulo", "Chat");
                __builder2.AddComponentParameter(16, "BackGroundColor", "chocolate");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(17, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(18);
                __builder2.AddComponentParameter(19, "Icon", "fas fa-tasks");
                __builder2.AddComponentParameter(20, "Href", "jobs");
                __builder2.AddComponentParameter(21, "Color", "#e63244");
                __builder2.AddComponentParameter(22, "Titulo", "HangFire");
                __builder2.AddComponentParameter(23, "Subtitulo", "Tareas");
                __builder2.AddComponentParameter(24, "BackGroundColor", "#e63244");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(25, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(26);
                __builder2.AddComponentParameter(27, "Icon", "fas fa-terminal");
                __builder2.AddComponentParameter(28, "Href", "swagger");
                __builder2.AddComponentParameter(29, "Color", "#49cc90");
                __builder2.AddComponentParameter(30, "Titulo", "Swagger");
                // The backslash is an ordinary C# escape, so the subtitle text reads API's.
                __builder2.AddComponentParameter(31, "Subtitulo", "API\'s");
                __builder2.AddComponentParameter(32, "BackGroundColor", "#49cc90");
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            // A whitespace text node separates the two groups. Each TarjetaTemplate gets its own
            // ChildContent, so tiles never flow from one group into the other.
            __builder.AddMarkupContent(33, "\n\n");
            // Sequence numbering continues from the first group instead of restarting. This gives
            // every builder call in this method a distinct, rising number for render diffing.
            __builder.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaTemplate>(34);
            __builder.AddAttribute(35, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(36);
                __builder2.AddComponentParameter(37, "Icon", "fas fa-chart-bar");
                __builder2.AddComponentParameter(38, "Href", "grafico");
                __builder2.AddComponentParameter(39, "Color", "#3a0647");
                __builder2.AddComponentParameter(40, "Titulo", "Gráficos");
                __builder2.AddComponentParameter(41, "Subtitulo", "Gráficos");
                __builder2.AddComponentParameter(42, "BackGroundColor", "#3a0647");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(43, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(44);
                __builder2.AddComponentParameter(45, "Icon", "oi oi-hard-drive");
                __builder2.AddComponentParameter(46, "Href", "indice-archivos");
                __builder2.AddComponentParameter(47, "Color", "lightseagreen");
                __builder2.AddComponentParameter(48, "Titulo", "Archivos");
                __builder2.AddComponentParameter(49, "Subtitulo", "Archivos");
                __builder2.AddComponentParameter(50, "BackGroundColor", "lightseagreen");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(51, "\n    ");
                __builder2.OpenComponent<global::Brimezo.Client.BrimezoBlazor.Componentes.TarjetaMenu.TarjetaMenu>(52);
                __builder2.AddComponentParameter(53, "Icon", "fas fa-bug");
                __builder2.AddComponentParameter(54, "Href", "errores");
                __builder2.AddComponentParameter(55, "Color", "red");
                __builder2.AddComponentParameter(56, "Titulo", "Errores");
                // The subtitle only names the logging library. The tile links to "errores", and
                // nothing in this component reads any log.
                __builder2.AddComponentParameter(57, "Subtitulo", "SeriLog");
                __builder2.AddComponentParameter(58, "BackGroundColor", "red");
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
