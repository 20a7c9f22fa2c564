using System.Threading.Tasks;

namespace Brimezo.Client.Helpers
{
    /// <summary>
    /// Servicio que llama la función de JavaScript para mostrar un mensaje
    /// </summary>
    public interface IMostrarMensaje
    {
        /// <summary>
        /// Muestra un mensaje de error
        /// </summary>
        /// <param name="mensaje">El mensaje</param>
        /// <param name="detalle">Contexto técnico adicional (por ejemplo, la solicitud que falló)</param>
        Task MostrarMensajeError(string mensaje, string detalle = null);

        /// <summary>
        /// Muestra un mensaje
        /// </summary>
        /// <param name="mensaje">El mensaje</param>
        Task MostrarMensajeExitoso(string mensaje);
    }
}
