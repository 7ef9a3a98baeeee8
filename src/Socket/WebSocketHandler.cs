/*
 * Base for the socket handler. It adds connections to the shared connection manager and removes
 * them again, sends text to one connection, to one found by id, or to every open one, and runs the
 * receive loop. Receive assembles each frame sequence into one message, then hands binary messages
 * to the caller synchronously and text messages to a pool thread.
 */
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using log4net;

namespace PrintServer.Socket;

public abstract class WebSocketHandler : IWebsocketHandler
{
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

    public abstract void OnMessage(IConnection connection, string message);
    public abstract void OnBinary(IConnection connection, MemoryStream stream);

    protected IConnectionManager ConnectionManager { get; set; }
    public WebSocketHandler(IConnectionManager connectionManager)
    {
        ConnectionManager = connectionManager;
    }
    public void OnConnected(IConnection connection)
    {
        ConnectionManager.Add(connection);
    }
    public virtual async Task OnDisconnected(IConnection connection)
    {
        await ConnectionManager.Remove(connection);
    }

    public async Task Send(IConnection connection, string message)
    {
        await connection.Send(message);
    }

    public async Task Send(string connectionId, string message)
    {
        await Send(ConnectionManager.GetById(connectionId)!, message);
    }

    public async Task Broadcast(string message)
    {
        // Sends go out one connection at a time, each awaited; sockets not in the Open state are
        // skipped.
        foreach (var pair in ConnectionManager.GetAll())
        {
            if (pair.Value.Socket.State == WebSocketState.Open)
            {
                await Send(pair.Value, message);
            }
        }
    }

    public async Task<WebSocketReceiveResult> Receive(IConnection connection, Action<string> handleMessage, Action<MemoryStream> handleBinary, CancellationToken ct = default(CancellationToken))
    {
        // One 8 KB buffer is reused for every chunk. Larger messages still arrive whole, because
        // chunks are gathered in the memory stream until EndOfMessage.
        var buffer = new ArraySegment<byte>(new byte[8192]); //increase buffer size if we need to receive large frames

        while (connection.Socket.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;

            do
            {
                ct.ThrowIfCancellationRequested();

                result = await connection.Socket.ReceiveAsync(buffer, ct);

                // copy received chunk to our memory stream buffer
                ms.Write(buffer.Array!, buffer.Offset, result.Count);
            }
            while (!result.EndOfMessage);

            ms.Seek(0, SeekOrigin.Begin);

            // The stream is disposed at the end of each loop pass, so handleBinary must finish
            // with it before returning.
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                handleBinary(ms);
                continue;
            }

            if (result.MessageType == WebSocketMessageType.Text)
            {
                using var reader = new StreamReader(ms, Encoding.UTF8, true);
                var message = await reader.ReadToEndAsync();
                // Text handling is not awaited. The loop reads the next message while earlier ones
                // may still be running, so handlers can run concurrently and out of order.
                _ = Task.Run(() => handleMessage(message));
                continue;
            }
        }

        return null!;
    }
}
