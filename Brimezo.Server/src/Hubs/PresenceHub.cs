using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Brimezo.Server.Helpers.Presencia;
using Brimezo.Shared.DTOs.Monitor;

namespace Brimezo.Server.Hubs
{
    /// <summary>
    /// Hub de presencia: sabe quién está conectado en cada momento y registra en
    /// qué página/actividad está cada usuario. Los paneles de administración se
    /// suscriben al grupo <see cref="GRUPO_MONITORES"/> y reciben en tiempo real
    /// la lista de conectados.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class PresenceHub : Hub
    {
        public const string RUTA = "/presenceHub";
        public const string GRUPO_MONITORES = "monitores";
        public const string EVENTO_CONECTADOS = "ConectadosActualizados";

        /// <summary>
        /// Nombre base del grupo de SignalR por empresa (inquilino) en el que
        /// caen los cambios de estatus de cotizaciones del SUCURSAL.
        /// </summary>
        private const string PREFIJO_GRUPO_COTIZACIONES = "cotizaciones:";

        /// <summary>
        /// Evento base que recibe el cliente cuando cambia el estatus de una
        /// cotización de su empresa.
        /// </summary>
        public const string EVENTO_COTIZACION_ACTIVIDAD = "CotizacionActividadCambio";

        private readonly IServicioPresencia _presencia;

        public PresenceHub(IServicioPresencia presencia)
        {
            _presencia = presencia;
        }

        public override async Task OnConnectedAsync()
        {
            var usuario = Context.User;

            Guid? inquilinoId = null;
            var claimInquilino = usuario?.FindFirst("InquilinoId")?.Value;
            if (Guid.TryParse(claimInquilino, out var parsed))
            {
                inquilinoId = parsed;
            }

            var nombre = $"{usuario?.FindFirst(System.Security.Claims.ClaimTypes.GivenName)?.Value} {usuario?.FindFirst(System.Security.Claims.ClaimTypes.Surname)?.Value}".Trim();

            _presencia.Conectar(new InfoConexion
            {
                ConnectionId = Context.ConnectionId,
                UserId = usuario?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value,
                Email = usuario?.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value,
                Nombre = string.IsNullOrWhiteSpace(nombre) ? null : nombre,
                InquilinoId = inquilinoId,
                Empresa = usuario?.FindFirst("Empresa")?.Value,
            });

            await NotificarMonitores();
            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            _presencia.Desconectar(Context.ConnectionId);
            await NotificarMonitores();
            await base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// Lo invoca el cliente cada vez que el usuario navega a otra página o
        /// abre/cierra un diálogo.
        /// </summary>
        public async Task ReportarActividad(ActividadDTO actividad)
        {
            _presencia.ActualizarActividad(Context.ConnectionId, actividad);
            await NotificarMonitores();
        }

        /// <summary>
        /// Una página de monitoreo (ej. Actividad en tiempo real) se suscribe al grupo
        /// y recibe de inmediato la lista completa de conectados.
        /// <para>
        /// Restringido a administradores: los clientes anónimos y los usuarios de un
        /// solo inquilino no deben poder unirse a este grupo.
        /// </para>
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
        public async Task SuscribirMonitor()
        {
            _presencia.MarcarComoMonitor(Context.ConnectionId);
            await Groups.AddToGroupAsync(Context.ConnectionId, GRUPO_MONITORES);
            await Clients.Caller.SendAsync(EVENTO_CONECTADOS, _presencia.ObtenerConectados());
        }

        /// <summary>
        /// Suscribe a la página de cotizaciones del cliente al grupo de cotizaciones
        /// de su empresa (<c>InquilinoId</c> del token). Los cambios de estatus del
        /// SUCURSAL caen sólo en ese grupo, así ninguna otra empresa recibe la noticia.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
        public async Task SuscribirCotizaciones()
        {
            var inquilinoId = ObtenerInquilinoId();
            if (inquilinoId is null)
            {
                throw new HubException("El usuario no pertenece a ninguna empresa");
            }

            await Groups.AddToGroupAsync(Context.ConnectionId, GrupoCotizaciones(inquilinoId.Value));
        }

        /// <summary>
        /// Cancela la suscripción al grupo de cotizaciones de la empresa del token.
        /// Autorizado igual que la suscripción: sólo un administrador puede meter la
        /// conexión a ese grupo, así que sólo un administrador puede sacarla.
        /// </summary>
        [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
        public async Task DesuscribirCotizaciones()
        {
            var inquilinoId = ObtenerInquilinoId();
            if (inquilinoId is not null)
            {
                await Groups.RemoveFromGroupAsync(Context.ConnectionId, GrupoCotizaciones(inquilinoId.Value));
            }
        }

        /// <summary>
        /// Nombre de grupo de SignalR por empresa (inquilino). Único lugar donde se
        /// construye el nombre del grupo.
        /// </summary>
        public static string GrupoCotizaciones(Guid inquilinoId) =>
            PREFIJO_GRUPO_COTIZACIONES + inquilinoId.ToString("N");

        private Guid? ObtenerInquilinoId() =>
            Guid.TryParse(Context.User?.FindFirst("InquilinoId")?.Value, out var inquilinoId)
                ? inquilinoId
                : null;

        private Task NotificarMonitores()
        {
            return Clients.Group(GRUPO_MONITORES).SendAsync(EVENTO_CONECTADOS, _presencia.ObtenerConectados());
        }
    }
}
