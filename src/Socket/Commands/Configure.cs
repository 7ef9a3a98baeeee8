/*
 * Replaces the connection-wide print job configuration with the one in the request, after checking
 * the connection is authenticated.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PrintServer.Services;
using PrintServer.Socket.Model;
using System.Text.Json;

namespace PrintServer.Socket.Commands;

public class Configure : AbstractCommand<ConfigureRequest, JObject>
{
    private readonly ILogger<Configure> _logger;
    private readonly IPrintJobService _printJobService;

    public Configure(ILogger<Configure> logger, IPrintJobService printJobService)
    {
        _logger = logger;
        _printJobService = printJobService;
    }

    public override void Execute(Request<ConfigureRequest> request, Response<JObject> response)
    {
        ValidateAuthenticated(request.Connection);
        var jobConfig = request.Data.PrintJobConfiguration;
        _logger.LogDebug("Update print job configuration " + JsonSerializer.Serialize(jobConfig));
        // A null configuration in the request clears the stored one; jobs that already exist are
        // not touched.
        request.Connection.PrintJobConfiguration = jobConfig;
    }
}
