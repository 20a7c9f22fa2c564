/*
 * Draws the dialog that ModalService shows: a title bar with a close mark (which cancels the
 * modal) over the requested component, with its parameters. Place it once in the layout.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Modal
{
    /// <summary>
    /// Listens to the OnShow and OnHide events of the concrete ModalService and redraws when they
    /// fire; those events are internal to that class, so with any other IModalService this
    /// container never shows anything.
    /// </summary>
    public class ModalContenedor : ComponentBase, IDisposable
    {
        [Inject] private IModalService ModalService { get; set; }

        /// <summary>
        /// These four fields hold the modal now on screen; componente being null is the only "no
        /// modal" state the render checks.
        /// </summary>
        private Type componente;
        private string titulo;
        private ModalParameters parametros;
        private ModalOptions opciones;

        protected override void OnInitialized()
        {
            // The pattern match skips subscribing when the injected service is not a ModalService.
            if (ModalService is ModalService servicio)
            {
                servicio.OnShow += Mostrar;
                servicio.OnHide += Ocultar;
            }
        }

        private void Mostrar(Type tipo, string titulo, ModalParameters parametros, ModalOptions opciones)
        {
            componente = tipo;
            this.titulo = titulo;
            this.parametros = parametros;
            this.opciones = opciones;
            // InvokeAsync moves StateHasChanged onto the renderer's dispatcher, since the event
            // can be raised from whatever code called Show.
            InvokeAsync(StateHasChanged);
        }

        private void Ocultar()
        {
            // Only componente is cleared; the title, parameters and options keep their old values
            // until the next Mostrar overwrites them, which is harmless because the render stops
            // at the null check.
            componente = null;
            InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (componente == null)
                return;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal-backdrop fade show");
            builder.CloseElement();
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "modal fade show d-block");
            builder.AddAttribute(4, "tabindex", "-1");
            builder.AddAttribute(5, "role", "dialog");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-dialog modal-dialog-centered");
            // A null Style leaves the style attribute out, so the dialog keeps its default width.
            builder.AddAttribute(8, "style", opciones?.Style);
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "modal-content");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "modal-header");
            builder.OpenElement(13, "h5");
            builder.AddAttribute(14, "class", "modal-title");
            builder.AddContent(15, titulo);
            builder.CloseElement();
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "close");
            builder.AddAttribute(19, "aria-label", "Cerrar");
            // The close mark goes through Cancel, so the service hides this dialog and its OnClose
            // handlers get a cancelled result.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ModalService.Cancel()));
            builder.AddMarkupContent(21, "<span aria-hidden=\"true\">&times;</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "modal-body");
            builder.OpenComponent(24, componente);
            // Each entry becomes a parameter by name; Blazor throws when the shown component has
            // no parameter of that name.
            foreach (var parametro in parametros.Parametros)
                builder.AddComponentParameter(25, parametro.Key, parametro.Value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Removing the handlers stops the service from keeping or calling this instance once it
        /// has left the layout.
        /// </summary>
        public void Dispose()
        {
            if (ModalService is ModalService servicio)
            {
                servicio.OnShow -= Mostrar;
                servicio.OnHide -= Ocultar;
            }
        }
    }
}
