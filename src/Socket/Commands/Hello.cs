/*
 * Records the machine and user name on a new connection and answers with the server version. It
 * fails when either name is missing, or when that user name already has an authenticated session.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrintServer.Socket.Commands;

public class Hello : AbstractCommand<HelloRequest, JObject>
{
    private readonly IConnectionManager _connectionManager;

    public Hello(IConnectionManager connectionManager)
    {
        _connectionManager = connectionManager;
    }

    public override void Execute(Request<HelloRequest> request, Response<JObject> response)
    {
        if (string.IsNullOrEmpty(request.Data.MachineName))
        {
            throw new CustomException("bad_request", ErrorCode.LPD_SERVER_BAD_REQUEST);
        }
        if (string.IsNullOrEmpty(request.Data.UserName))
        {
            throw new CustomException("bad_request", ErrorCode.LPD_SERVER_BAD_REQUEST);
        }

        // The names and the response data are set before the session check, so they stay on the
        // connection even when that check throws.
        request.Connection.MachineName = request.Data.MachineName;
        request.Connection.UserName = request.Data.UserName;

        response.Data = new JObject
        {
            ["version"] = Info.GetVersion()
        };

        // Any authenticated connection with this user name counts as a conflict, since there is no
        // token here to compare user ids with.
        if (_connectionManager.GetAuthenticatedByUser(request.Data.UserName, false) != null)
        {
            throw new CustomException("session_already_active", ErrorCode.LPD_SERVER_ACTIVE_SESSION);
        }
    }
}
