/*
 * Broadcasts chat messages to every connection and announces when users join or leave. A static
 * dictionary maps connection ids to usernames: Register adds entries, and OnDisconnectedAsync
 * removes them to name the user who left.
 */
using Microsoft.AspNetCore.SignalR;
using Brimezo.Client.Pages.chat;

namespace Brimezo.Server.Hubs
{
    public class ChatHub : Hub
    {
        /// <summary>
        /// Static so that it is shared by every hub instance, since one is created per call. Every
        /// access is locked because Dictionary is not thread-safe.
        /// </summary>
        static readonly Dictionary<string, string> userLookup = new();


        readonly ILogger<ChatHub> _logger;
        public ChatHub(ILogger<ChatHub> logger)
        {
            _logger = logger;
        }


        public async Task SendMessage(string username, string message)
        {
            await this.Clients.All.SendAsync(Messages.RECEIVE, username, message);
        }


        public async Task Register(string username)
        {
            var connectionId = this.Context.ConnectionId;

            bool added;
            lock (userLookup)
                added = userLookup.TryAdd(connectionId, username);

            // TryAdd fails when this connection is already registered, so a repeated Register call
            // sends no second join notice.
            if (added)
            {
                await this.Clients.AllExcept(connectionId).SendAsync(Messages.RECEIVE, username, "[Aviso] " + username + " Se unio al chat");
            }
        }

        public override Task OnConnectedAsync()
        {
            _logger.LogDebug("Conexion de chat establecida {ConnectionId}", Context.ConnectionId);
            return base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception? e)
        {
            if (e is null)
                _logger.LogDebug("Conexion de chat cerrada {ConnectionId}", Context.ConnectionId);
            else
                _logger.LogWarning(e, "Conexion de chat interrumpida {ConnectionId}", Context.ConnectionId);

            var connectionId = this.Context.ConnectionId;

            string? username;
            lock (userLookup)
            {
                // A connection that never called Register is announced with this placeholder name.
                if (!userLookup.Remove(connectionId, out username))
                    username = "[unknow]";
            }

            await this.Clients.AllExcept(Context.ConnectionId).SendAsync(Messages.RECEIVE, username, "[Aviso] " + username + " ha dejado el chat");
            await base.OnDisconnectedAsync(e);
        }
    }
}
