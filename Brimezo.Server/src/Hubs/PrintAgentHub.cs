using Microsoft.AspNetCore.Authorization;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Impresion;
using Microsoft.AspNetCore.SignalR;

namespace Brimezo.Server.Hubs
{
    /// <summary>
    /// Hub al que se conectan los agentes de impresión locales.
    /// <para>
    /// La autenticación no es por JWT sino por la credencial del agente que valida
    /// <see cref="AutenticacionAgente"/>; por eso el hub es <c>[AllowAnonymous]</c>.
    /// </para>
    /// <para>
    /// Cada agente entra al grupo de su propio id para recibir ahí sus trabajos.
    /// </para>
    /// </summary>
    [AllowAnonymous]
    public class PrintAgentHub : Hub
    {
        private const string LlaveAgente = "agenteId";
        private readonly ApplicationDbContext db;
        private readonly ConexionesAgentes conexiones;

        public PrintAgentHub(ApplicationDbContext db, ConexionesAgentes conexiones)
        {
            this.db = db;
            this.conexiones = conexiones;
        }

        /// <inheritdoc />
        public override async Task OnConnectedAsync()
        {
            var httpContext = Context.GetHttpContext();
            var agente = httpContext is null
                ? null
                : await AutenticacionAgente.ValidarAsync(db, httpContext.Request);
            if (agente is null)
            {
                // La credencial del agente es la de este hub; sin ella no hay canal directo.
                Context.Abort();
                return;
            }

            Context.Items[LlaveAgente] = agente.Id;
            conexiones.Conectar(Context.ConnectionId, agente.Id);
            await Groups.AddToGroupAsync(Context.ConnectionId,
                                         ConexionesAgentes.Grupo(agente.Id));

            // Estado "en línea" en la configuración de la impresora, para verlo
            // desde la aplicación.
            agente.UltimaConexionUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();

            await base.OnConnectedAsync();
        }

        /// <inheritdoc />
        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            conexiones.Desconectar(Context.ConnectionId);

            if (Context.Items.TryGetValue(LlaveAgente, out var valor)
                && valor is Guid agenteId)
            {
                var agente = await db.AgentesImpresion.FindAsync(agenteId);
                if (agente is not null)
                {
                    agente.UltimaConexionUtc = DateTime.UtcNow;
                    await db.SaveChangesAsync();
                }
            }

            await base.OnDisconnectedAsync(exception);
        }
    }
}
