/*
 * A message box: a div with the alert classes for its Severity, an icon for that severity unless
 * NoIcon is set, and the child content beside it.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Extensions;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Alerta
{
    /// <summary>
    /// Mensaje de alerta.
    /// </summary>
    public class Alerta : ProComponentBase
    {
        protected string Classname => new CssBuilder("pro-alert")
                                          .AddClass($"pro-alert-{Severity.ToDescriptionString()}")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public Severity Severity { get; set; } = Severity.Normal;
        /// <summary>
        /// Si es true no se muestra el icono.
        /// </summary>
        [Parameter] public bool NoIcon { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected string IconoSeveridad => Severity switch
        {
            Severity.Success => "fas fa-check-circle",
            Severity.Warning => "fas fa-exclamation-triangle",
            Severity.Error => "fas fa-times-circle",
            _ => "fas fa-info-circle"
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            if (!NoIcon)
            {
                builder.OpenComponent<Icono.Icono>(4);
                builder.AddComponentParameter(5, "Icon", IconoSeveridad);
                builder.AddComponentParameter(6, "Class", "mr-2");
                builder.CloseComponent();
            }
            builder.AddContent(7, ChildContent);
            builder.CloseElement();
        }
    }
}
