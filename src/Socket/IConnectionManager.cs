/*
 * Keeps connections keyed by string id and finds them by id, by user or as the single
 * authenticated one.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrintServer.Socket
{
  public interface IConnectionManager
  {

    IConnection GetById(string id);

    List<IConnection> GetByUser(string username);

    /// <summary>
    /// fallbackToRerouting is off unless a caller sets it.
    /// </summary>
    IConnection GetAuthenticatedByUser(string logonName, bool fallbackToRerouting = false);

    IConnection GetSingleAuthenticated();

    void Add(IConnection connection);

    Task Remove(string id);

    Task Remove(IConnection socket);

    string GetId(IConnection socket);

    /// <summary>
    /// Returns a ConcurrentDictionary, so callers can enumerate it while connections are added or
    /// removed.
    /// </summary>
    ConcurrentDictionary<string, IConnection> GetAll();
  }
}
