/*
 * Holds one client's WebSocket and the state that commands read from it: id, machine and user
 * names, print job configuration, an offline flag, and a JWT that stays null until set, which
 * counts as unauthenticated. Sending encodes a string as one complete UTF-8 text frame.
 */
using Microsoft.Extensions.Logging;
using PrintServer.Cloud;
using PrintServer.Model;
using PrintServer.Socket.Model;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrintServer.Socket
{
    public class Connection : IConnection
    {
        private readonly ILogger<Connection> _logger;

        public WebSocket Socket { get; set; }

        public string Id { get; set; }

        public string MachineName { get; set; }

        public string UserName { get; set; }

        public PrintJobConfiguration PrintJobConfiguration { get; set; } = null;

        public bool OfflineMode { get; set; } = false;

        public JWT Token { get; set; }

        public Connection(string id, WebSocket socket, ILogger<Connection> logger)
        {
            _logger = logger;

            Socket = socket;
            Id = id;
        }

        public async Task Send(IMessage message)
        {
            await Send(message.ToString());
        }

        public async Task Send(string message)
        {
            try
            {
                _logger.LogDebug(Id + ": Send " + message);

                // A socket that is not Open is skipped silently, and send errors are logged and
                // not rethrown, so callers cannot tell whether the message went out.
                if (Socket.State != WebSocketState.Open)
                {
                    return;
                }

                await Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message), 0, Encoding.UTF8.GetByteCount(message)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, Id + ": Could not send message");
            }
        }
    }
}
