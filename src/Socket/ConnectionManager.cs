/*
 * Keeps the shared registry of live connections in a ConcurrentDictionary keyed by connection id,
 * which many threads can use at once. Lookups go by id, by instance, by lowercased user name or by
 * holding a token; where several match, dictionary enumeration order decides which one is
 * returned. Removing unregisters a connection first and then closes its socket.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace PrintServer.Socket
{
    public class ConnectionManager : IConnectionManager
    {
        private ILogger<ConnectionManager> _logger;
        private readonly ConcurrentDictionary<string, IConnection> connections;

        public ConnectionManager(ILogger<ConnectionManager> logger)
        {
            _logger = logger;
            connections = new ConcurrentDictionary<string, IConnection>();
        }

        /// <summary>
        /// Scans the entries rather than using the key lookup; returns null when no entry has this
        /// id.
        /// </summary>
        public IConnection GetById(string id)
        {
            return connections.FirstOrDefault(p => p.Key == id).Value;
        }

        /// <summary>
        /// Returns the live dictionary itself, not a copy, so callers share the registry and can
        /// modify it.
        /// </summary>
        public ConcurrentDictionary<string, IConnection> GetAll()
        {
            return connections;
        }

        /// <summary>
        /// Matches by reference and returns null when the instance is not registered.
        /// </summary>
        public string GetId(IConnection socket)
        {
            return connections.FirstOrDefault(p => p.Value == socket).Key;
        }

        /// <summary>
        /// TryAdd ignores a duplicate id: the connection already stored stays, and the new one is
        /// not tracked.
        /// </summary>
        public void Add(IConnection connection)
        {
            _logger.LogDebug("New Connection {id}", connection.Id);
            connections.TryAdd(connection.Id, connection);
        }

        /// <summary>
        /// Removes the entry first, then closes the socket only in states where a close handshake
        /// is still possible. Close errors are logged and not rethrown; an id that is no longer
        /// registered is left alone.
        /// </summary>
        public async Task Remove(string id)
        {
            _logger.LogDebug("Closing Connection {id}", id);
            if (!connections.TryRemove(id, out var socket))
            {
                return;
            }

            try
            {
                switch (socket.Socket.State)
                {
                    case WebSocketState.Open:
                    case WebSocketState.CloseReceived:
                    case WebSocketState.CloseSent:
                        await socket.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed by the ConnectionManager", CancellationToken.None);
                        break;
                }
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogWarning(ex, "Error when closing Connection {id}", id);
            }
            catch (WebSocketException ex)
            {
                _logger.LogWarning(ex, "Error when closing Connection {id}", id);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Error when closing Connection {id}", id);
            }
        }

        /// <summary>
        /// An instance that is not in the registry makes this a no-op.
        /// </summary>
        public async Task Remove(IConnection connection)
        {
            var id = GetId(connection);

            if (id != null)
            {
                await Remove(id);
            }
        }

        /// <summary>
        /// Compares lowercased names, so Alice and ALICE match. A null logonName matches
        /// connections whose UserName is null, and an empty one matches those with an empty name.
        /// </summary>
        public List<IConnection> GetByUser(string logonName)
        {
            return connections.Values.Where(conn => NormalizeUserName(conn.UserName) == NormalizeUserName(logonName)).ToList();
        }

        /// <summary>
        /// Only connections with a token count. With fallbackToRerouting, a miss falls back to any
        /// connection whose token has ReroutePrintJobs set, whatever its user.
        /// </summary>
        public IConnection GetAuthenticatedByUser(string logonName, bool fallbackToRerouting = false)
        {
            var connection = connections.FirstOrDefault(conn => NormalizeUserName(conn.Value.UserName) == NormalizeUserName(logonName) && conn.Value.Token != null).Value;

            if (connection == null && fallbackToRerouting)
            {
                connection = GetAuthenticatedWithReroutePrintJobs();
            }

            return connection;
        }

        /// <summary>
        /// Returns whichever authenticated connection enumeration reaches first, or null if there
        /// is none.
        /// </summary>
        public IConnection GetSingleAuthenticated()
        {
            return connections.FirstOrDefault(conn => conn.Value.Token != null).Value;
        }

        public IConnection GetAuthenticatedWithReroutePrintJobs()
        {
            // Connections without a token count as not rerouting.
            return connections.FirstOrDefault(conn => conn.Value.Token?.ReroutePrintJobs ?? false).Value;
        }

        /// <summary>
        /// Appends a trailing dot if it is missing, then lowercases, so Host.Example becomes
        /// host.example.; null and empty come back unchanged.
        /// </summary>
        private static string NormalizeMachineName(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            if (!input.EndsWith("."))
            {
                input += ".";
            }

            return input.ToLower();
        }

        /// <summary>
        /// ToLower uses the current culture; null and empty are returned as they are.
        /// </summary>
        private static string NormalizeUserName(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                return input.ToLower();
            }

            return input;
        }
    }
}
