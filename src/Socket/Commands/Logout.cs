/*
 * Drops the connection's token, so commands needing authentication fail until Authenticate runs
 * again.
 */
using Newtonsoft.Json.Linq;

namespace PrintServer.Socket.Commands
{
    public class Logout : AbstractCommand<JObject, JObject>
    {
        public override void Execute(Request<JObject> request, Response<JObject> response)
        {
            request.Connection.Token = null;
        }
    }
}
