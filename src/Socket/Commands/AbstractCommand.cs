/*
 * Base for the socket commands: each subclass fills a typed response from a typed request, and
 * ValidateAuthenticated rejects connections that hold no token.
 */
using Newtonsoft.Json.Linq;

namespace PrintServer.Socket.Commands;
public abstract class AbstractCommand<TRequest, TResponse>
{
    public abstract void Execute(Request<TRequest> request, Response<TResponse> response);

    protected void ValidateAuthenticated(IConnection connection)
    {
        if (connection.Token == null)
        {
            throw new CustomException("unauthorized", ErrorCode.LPD_SERVER_UNAUTHORIZED);
        }
    }
}
