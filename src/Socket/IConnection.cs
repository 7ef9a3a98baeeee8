/*
 * One socket client: its id, machine name, user, JWT token, offline flag, print job configuration
 * and the WebSocket it sends over.
 */
using PrintServer.Cloud;
using PrintServer.Model;
using PrintServer.Socket.Model;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace PrintServer.Socket
{
  public interface IConnection
  {

    string Id { get; set; }

    string MachineName { get; set; }

    bool OfflineMode { get; set; }

    WebSocket Socket { get; set; }

    JWT Token { get; set; }

    string UserName { get; set; }

    PrintJobConfiguration PrintJobConfiguration { get; set; }

    /// <summary>
    /// Send takes either a typed IMessage or a raw string.
    /// </summary>
    Task Send(IMessage message);

    Task Send(string message);
  }
}
