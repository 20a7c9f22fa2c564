/*
 * One user's connection to the server's chat hub (/ChatHub): StartAsync connects and registers
 * the user name, SendAsync sends a message to everyone, and each message the hub broadcasts
 * (including the join and leave notices) arrives through MessageReceived. Messages names the hub
 * methods and the event, shared with the server's ChatHub.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Brimezo.Client.Pages.chat
{
    public static class Messages
    {
        public const string RECEIVE = "ReceiveMessage";
        public const string REGISTER = "Register";
        public const string SEND = "SendMessage";
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(string username, string message)
        {
            Username = username;
            Message = message;
        }

        public string Username { get; }
        public string Message { get; }
    }

    public class ChatClient : IAsyncDisposable
    {
        private readonly HubConnection hubConnection;
        private readonly string username;
        private readonly ILogger logger;

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public ChatClient(string username, NavigationManager navigationManager, ILogger logger)
        {
            this.username = username;
            this.logger = logger;
            hubConnection = new HubConnectionBuilder()
                .WithUrl(navigationManager.ToAbsoluteUri("/ChatHub"))
                .Build();
            hubConnection.On<string, string>(Messages.RECEIVE, (usuario, mensaje) =>
                MessageReceived?.Invoke(this, new MessageReceivedEventArgs(usuario, mensaje)));
        }

        public async Task StartAsync()
        {
            await hubConnection.StartAsync();
            logger?.LogDebug("Chat conectado como {Usuario}", username);
            await hubConnection.SendAsync(Messages.REGISTER, username);
        }

        public async Task SendAsync(string message)
        {
            await hubConnection.SendAsync(Messages.SEND, username, message);
        }

        public async Task StopAsync()
        {
            await hubConnection.StopAsync();
        }

        public async ValueTask DisposeAsync() => await hubConnection.DisposeAsync();
    }
}
