/*
 * Shows success and error alerts by calling the JavaScript function MostrarAlerta with a title,
 * text, alert type and optional detail. Error bodies first pass through
 * MensajeDeError.Interpretar, so the alert never shows a raw JSON or HTML body.
 */
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace Brimezo.Client.Helpers
{
    /// <summary>
    /// Servicio para mostrar mensajes
    /// </summary>
    public class MostrarMensajes : IMostrarMensaje
    {
        private readonly IJSRuntime js;

        public MostrarMensajes(IJSRuntime js)
        {
            this.js = js;
        }

        /// <summary>
        /// Muestra un mensaje de error. El cuerpo de la respuesta puede ser JSON, HTML o texto plano:
        /// solo se muestra el motivo, el contexto técnico queda en la notificación.
        /// </summary>
        public async Task MostrarMensajeError(string mensaje, string detalle = null)
        {
            var error = MensajeDeError.Interpretar(mensaje);

            // A detail supplied by the caller replaces the parsed detail, which is then discarded.
            await MostrarMensaje("Error", error.Mensaje, "error", detalle ?? error.Detalle);
        }

        /// <summary>
        /// Muestra un mensaje
        /// </summary>
        /// <param name="mensaje">El mensaje</param>
        public async Task MostrarMensajeExitoso(string mensaje)
        {
            // Success text is passed without parsing and never carries a detail.
            await MostrarMensaje("Éxito", mensaje, "success", null);
        }

        /// <summary>
        /// Invoca la función implementada en JavaScript para mostrar un mensaje
        /// </summary>
        /// <param name="titulo">El título del mensaje</param>
        /// <param name="mensaje">El mensaje</param>
        /// <param name="tipoMensaje">El tipo de mensaje (info, success, warning, error)</param>
        private async ValueTask MostrarMensaje(string titulo, string mensaje, string tipoMensaje, string detalle)
        {
            // The four arguments are passed by position, so their order must match the parameters
            // of the JavaScript function.
            await js.InvokeVoidAsync("MostrarAlerta", titulo, mensaje, tipoMensaje, detalle);
        }
    }
}
