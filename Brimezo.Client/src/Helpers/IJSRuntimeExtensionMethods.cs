/*
 * Calls to the JavaScript helpers in wwwroot/js/app.js: the SweetAlert-style confirmation dialog
 * (Confirm, which answers true when the user accepts) and the browser's local storage, where the
 * session token is kept.
 */
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace Brimezo.Client.Helpers
{
    public static class IJSRuntimeExtensionMethods
    {
        /// <summary>
        /// Icono del cuadro de confirmación.
        /// </summary>
        public enum TipoMensajeSweetAlert
        {
            question, warning, error, success, info
        }

        public static async ValueTask<bool> Confirm(this IJSRuntime js, string titulo, string mensaje, TipoMensajeSweetAlert tipoMensajeSweetAlert = TipoMensajeSweetAlert.question)
        {
            return await js.InvokeAsync<bool>("CustomConfirm", titulo, mensaje, tipoMensajeSweetAlert.ToString());
        }

        public static ValueTask<object> SetInLocalStorage(this IJSRuntime js, string key, string content)
            => js.InvokeAsync<object>("localStorage.setItem", key, content);

        public static ValueTask<string> GetFromLocalStorage(this IJSRuntime js, string key)
            => js.InvokeAsync<string>("localStorage.getItem", key);

        public static ValueTask<object> RemoveItem(this IJSRuntime js, string key)
            => js.InvokeAsync<object>("localStorage.removeItem", key);
    }
}
