/*
 * Request and response contracts, plus the handler for socket connections, messages and
 * broadcasts.
 */
using PrintServer.Socket.Model;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace PrintServer.Socket
{

  /// <summary>
  /// Requests and responses share a RequestId, which pairs a response with its request.
  /// </summary>
  public interface IRequest
  {

    string RequestId { get; set; }
    string ToString();
  }

  /// <summary>
  /// Also carries the id of the connection and whether the request succeeded.
  /// </summary>
  public interface IResponse
  {

    string RequestId { get; set; }

    string ConnectionId { get; set; }

    bool Success { get; set; }
  }

  public interface IWebsocketHandler
  {

    Task Broadcast(string message);

    void OnConnected(IConnection connection);

    Task OnDisconnected(IConnection connection);

    void OnMessage(IConnection connection, string message);

    void OnBinary(IConnection connection, MemoryStream stream);

    /// <summary>
    /// Takes one callback for text and one for binary data; OnMessage and OnBinary have the
    /// matching parameter types once a connection is bound.
    /// </summary>
    Task<WebSocketReceiveResult> Receive(
      IConnection connection,
      Action<string> handleMessage,
      Action<MemoryStream> handleBinary,
      CancellationToken ct = default);

    Task Send(IConnection session, string message);
  }
}
