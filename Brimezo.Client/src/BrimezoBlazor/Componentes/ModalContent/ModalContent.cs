/*
 * A dialog drawn in place while EsVisible is true: a title bar with a close mark, the child
 * content, and a footer with ModalPie and the buttons chosen in BotonesModal. Cancel and the
 * close mark raise OnClose(false); OK runs OnValidSubmit when it is bound and otherwise raises
 * OnClose(true); LinkOK also shows a link to Href titled TituloEnlace.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.ModalContent
{
    /// <summary>
    /// Ventana modal.
    /// </summary>
    public class ModalContent : ComponentBase
    {
        /// <summary>
        /// Botones del pie del modal.
        /// </summary>
        public enum TiposdeBoton
        {
            /// <summary>
            /// No footer buttons.
            /// </summary>
            SinBtn,
            /// <summary>
            /// Only the Cancelar button.
            /// </summary>
            Cancelar,
            /// <summary>
            /// Only the Ok button.
            /// </summary>
            Ok,
            /// <summary>
            /// Cancelar followed by Ok.
            /// </summary>
            OkCancelar,
            /// <summary>
            /// A link to Href, then the Ok button.
            /// </summary>
            LinkOK
        }

        /// <summary>
        /// Only the parent sets this; the component never hides itself, so the parent must set it
        /// to false in its OnClose (or OnValidSubmit) handler to close the dialog.
        /// </summary>
        [Parameter] public bool EsVisible { get; set; }
        [Parameter] public string Titulo { get; set; }
        /// <summary>
        /// Unset, this is SinBtn, the first enum value, so no buttons are drawn.
        /// </summary>
        [Parameter] public TiposdeBoton BotonesModal { get; set; }
        /// <summary>
        /// Se invoca al cerrar: true con el botón Ok, false al cancelar.
        /// </summary>
        [Parameter] public EventCallback<bool> OnClose { get; set; }
        /// <summary>
        /// Acción del botón Ok.
        /// </summary>
        [Parameter] public EventCallback OnValidSubmit { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public RenderFragment ModalPie { get; set; }
        /// <summary>
        /// Extra classes for the dialog box, added after modal-dialog, for example to change its
        /// size.
        /// </summary>
        [Parameter] public string ClassModalDialog { get; set; }
        [Parameter] public string TituloEnlace { get; set; }
        [Parameter] public string Href { get; set; }

        /// <summary>
        /// Used by both the close mark and the Cancelar button, so both report false.
        /// </summary>
        private Task Cancelar() => OnClose.InvokeAsync(false);

        /// <summary>
        /// When OnValidSubmit is bound, Ok runs only that handler and OnClose is not raised; that
        /// handler must do any closing itself.
        /// </summary>
        private Task Aceptar() => OnValidSubmit.HasDelegate ? OnValidSubmit.InvokeAsync() : OnClose.InvokeAsync(true);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Hidden means nothing is rendered, so the child content is removed from the page
            // rather than kept hidden.
            if (!EsVisible)
                return;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal-backdrop fade show");
            builder.CloseElement();
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "modal fade show d-block");
            builder.AddAttribute(4, "tabindex", "-1");
            builder.AddAttribute(5, "role", "dialog");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", new CssBuilder("modal-dialog").AddClass(ClassModalDialog).Build());
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-content");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "modal-header");
            builder.OpenElement(12, "h5");
            builder.AddAttribute(13, "class", "modal-title");
            builder.AddContent(14, Titulo);
            builder.CloseElement();
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "close");
            builder.AddAttribute(18, "aria-label", "Cerrar");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
            builder.AddMarkupContent(20, "<span aria-hidden=\"true\">&times;</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "modal-body");
            builder.AddContent(23, ChildContent);
            builder.CloseElement();
            // The footer is drawn when there is either a ModalPie or some button; with SinBtn and
            // no ModalPie it is left out completely.
            if (ModalPie != null || BotonesModal != TiposdeBoton.SinBtn)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "modal-footer");
                // ModalPie comes first, so the buttons below always sit after the caller's footer
                // content.
                builder.AddContent(26, ModalPie);
                if (BotonesModal == TiposdeBoton.LinkOK)
                {
                    builder.OpenElement(27, "a");
                    builder.AddAttribute(28, "class", "btn btn-link btn-sm");
                    // A null Href or TituloEnlace leaves the attribute out or the link text empty;
                    // neither is checked here.
                    builder.AddAttribute(29, "href", Href);
                    builder.AddContent(30, TituloEnlace);
                    builder.CloseElement();
                }
                // Drawn before Ok, so with OkCancelar the footer reads Cancelar, then Ok.
                if (BotonesModal == TiposdeBoton.Cancelar || BotonesModal == TiposdeBoton.OkCancelar)
                {
                    builder.OpenElement(31, "button");
                    builder.AddAttribute(32, "type", "button");
                    builder.AddAttribute(33, "class", "btn btn-secondary btn-sm");
                    builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
                    builder.AddContent(35, "Cancelar");
                    builder.CloseElement();
                }
                // Three of the five choices include Ok; with LinkOK the footer reads link, then
                // Ok.
                if (BotonesModal == TiposdeBoton.Ok || BotonesModal == TiposdeBoton.OkCancelar || BotonesModal == TiposdeBoton.LinkOK)
                {
                    builder.OpenElement(36, "button");
                    builder.AddAttribute(37, "type", "button");
                    builder.AddAttribute(38, "class", "btn btn-primary btn-sm");
                    builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Aceptar));
                    builder.AddContent(40, "Ok");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
