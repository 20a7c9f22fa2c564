/*
 * A tooltip: ChildContent is shown as is, and TooltipContent appears in a small box above it once
 * the pointer has stayed over it for Delay milliseconds; it hides again when the pointer leaves.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.InfodeHerramientas
{
    /// <summary>
    /// Información emergente al pasar el puntero.
    /// </summary>
    public class InfodeHerramientas : ProComponentBase, IDisposable
    {
        private bool visible;
        private CancellationTokenSource espera;

        /// <summary>
        /// Milisegundos que el puntero debe estar encima antes de mostrar la información.
        /// </summary>
        [Parameter] public double Delay { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        /// <summary>
        /// Contenido de la información emergente.
        /// </summary>
        [Parameter] public RenderFragment TooltipContent { get; set; }

        private async Task Entrar()
        {
            espera?.Cancel();
            espera = new CancellationTokenSource();
            var token = espera.Token;
            try
            {
                if (Delay > 0)
                    await Task.Delay(TimeSpan.FromMilliseconds(Delay), token);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            visible = true;
        }

        private void Salir()
        {
            espera?.Cancel();
            visible = false;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", new CssBuilder("d-inline-block").AddClass(Class).Build());
            builder.AddAttribute(3, "style", "position: relative; " + Style);
            builder.AddAttribute(4, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, Entrar));
            builder.AddAttribute(5, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, Salir));
            builder.AddContent(6, ChildContent);
            if (visible)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "tooltip bs-tooltip-top show");
                builder.AddAttribute(9, "role", "tooltip");
                builder.AddAttribute(10, "style", "position: absolute; bottom: 100%; left: 50%; transform: translateX(-50%); white-space: nowrap;");
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "tooltip-inner");
                builder.AddContent(13, TooltipContent);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        public void Dispose() => espera?.Cancel();
    }
}
