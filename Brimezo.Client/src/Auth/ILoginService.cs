using System.Threading.Tasks;

namespace Brimezo.Client.Auth
{
    /// <summary>
    /// Servicio de autenticación
    /// </summary>
    public interface ILoginService
    {
        /// <summary>
        /// Inicia la sesión del usuario
        /// </summary>
        /// <param name="token">El JWT</param>
        Task Login(string token);

        /// <summary>
        /// Cierra la sesión del usuario
        /// </summary>
        Task Logout();
    }
}
