/*
 * Base of Boton and BotonIcono: the settings both hand to Elemento. A button renders as <button>
 * unless Link is set, in which case it renders as <a href>. Clicks go through OnClickHandler,
 * which does nothing while the button is disabled and otherwise raises OnClick.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Enum;

namespace Brimezo.Client.BrimezoBlazor.Base
{
    public abstract class ProButtonBase : ProComponentBase
    {
        /// <summary>
        /// Referencia al elemento que dibuja el botón.
        /// </summary>
        protected ElementReference _elementReference;

        /// <summary>
        /// Etiqueta HTML del botón; con Link se usa "a".
        /// </summary>
        [Parameter] public string HtmlTag { get; set; } = "button";

        /// <summary>
        /// Tipo del botón (button, submit, reset).
        /// </summary>
        [Parameter] public ButtonType ButtonType { get; set; }

        /// <summary>
        /// Dirección a la que navega el botón; lo convierte en enlace.
        /// </summary>
        [Parameter] public string Link { get; set; }

        /// <summary>
        /// Destino del enlace (_blank abre otra pestaña).
        /// </summary>
        [Parameter] public string Target { get; set; }

        /// <summary>
        /// Si es true el botón no responde a los clics.
        /// </summary>
        [Parameter] public bool Disabled { get; set; }

        /// <summary>
        /// Si es true se quita el "Efecto Ripple".
        /// </summary>
        [Parameter] public bool DisableRipple { get; set; }

        /// <summary>
        /// Si es true se quita la sombra del botón.
        /// </summary>
        [Parameter] public bool DisableElevation { get; set; }

        /// <summary>
        /// Evento al hacer clic en el botón.
        /// </summary>
        [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

        protected override void OnParametersSet()
        {
            if (!string.IsNullOrWhiteSpace(Link))
                HtmlTag = "a";
        }

        protected async Task OnClickHandler(MouseEventArgs ev)
        {
            if (Disabled)
                return;
            await OnClick.InvokeAsync(ev);
        }
    }
}
