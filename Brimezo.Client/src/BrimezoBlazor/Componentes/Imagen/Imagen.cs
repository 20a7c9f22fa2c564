/*
 * Renders an img that switches to FallbackSrc when Src is blank or the browser reports a load
 * error. OnParametersSet copies a new Src into currentSrc and clears the failure flag. The onerror
 * handler swaps in the fallback once, and the re-render that follows the event picks up the new
 * CurrentSrc.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;
using ErrorEventArgs = Microsoft.AspNetCore.Components.Web.ErrorEventArgs;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Imagen
{
    public class Imagen : ProComponentBase
    {
        /// <summary>
        /// Set after the first swap, so a second error never swaps again.
        /// </summary>
        private bool imageLoadFailed;
        private string? previousSrc;
        private string? currentSrc;

        protected string? Classname =>
        new CssBuilder("imagen")
        .AddClass(Class)
        .Build();

        [Parameter]
        public string FallbackSrc { get; set; } = "/Img/img_notfound.png";

        [Parameter]
        public string? Src { get; set; }

        [Parameter]
        public string? Alt { get; set; }

        [Parameter]
        public Size Size { get; set; } = Size.Medium;

        /// <summary>
        /// A blank or whitespace-only currentSrc yields FallbackSrc, so a null Src shows the
        /// fallback without waiting for an error.
        /// </summary>
        protected string CurrentSrc => string.IsNullOrWhiteSpace(this.currentSrc)
            ? this.FallbackSrc
            : this.currentSrc;

        protected override void OnParametersSet()
        {
            // Only a changed Src resets the state; re-rendering with the same Src keeps the
            // fallback rather than retrying the broken image.
            if (this.previousSrc != this.Src)
            {
                this.previousSrc = this.Src;
                this.currentSrc = this.Src;
                this.imageLoadFailed = false;
            }
        }

        private void OnImageError()
        {
            // When the fallback itself fails, CurrentSrc already equals FallbackSrc, so a broken
            // fallback causes no further swaps.
            if (this.imageLoadFailed || string.IsNullOrWhiteSpace(this.FallbackSrc) || this.CurrentSrc == this.FallbackSrc)
            {
                return;
            }

            this.imageLoadFailed = true;
            this.currentSrc = this.FallbackSrc;
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "img");
            __builder.AddAttribute(1, "src", this.CurrentSrc);
            __builder.AddAttribute(2, "class", this.Classname);
            __builder.AddAttribute(3, "style", this.Style);
            __builder.AddAttribute(4, "alt", this.Alt);
            __builder.AddAttribute<ErrorEventArgs>(5, "onerror", EventCallback.Factory.Create<ErrorEventArgs>(this, (Action)(() => this.OnImageError())));
            // Added after the explicit attributes, so a matching key in UserAttributes replaces
            // src, class, style or alt.
            __builder.AddMultipleAttributes(6, RuntimeHelpers.TypeCheck<IEnumerable<KeyValuePair<string, object>>>(this.UserAttributes));
            __builder.CloseElement();
        }
    }
}
