/*
 * Socket command that starts syncing the authenticated user's print jobs with the cloud and
 * returns at once, leaving the response unchanged. The sync runs on the thread pool, and its
 * failures are only logged.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PrintServer.Cloud;
using PrintServer.Services;
using PrintServer.Socket.Model;

namespace PrintServer.Socket.Commands;

public class SyncPrintJobs : AbstractCommand<JObject, JObject>
{
    private readonly ILogger<SyncPrintJobs> _logger;
    private readonly IPrintJobService _printJobService;
    private readonly ICloudService _cloudService;

    public SyncPrintJobs(
        ILogger<SyncPrintJobs> logger,
        IPrintJobService printJobService,
        ICloudService cloudService)
    {
        _logger = logger;
        _printJobService = printJobService;
        _cloudService = cloudService;
    }

    public override void Execute(Request<JObject> request, Response<JObject> response)
    {
        ValidateAuthenticated(request.Connection);

        // The task is not awaited, so Execute finishes before the sync does; a fault surfaces only
        // in the continuation's log entry, with task.Exception as an AggregateException.
        Task.Run(async () => { await _printJobService.SyncPrintJobs(request.Connection.Token!.UserId); })
            .ContinueWith((task) =>
            {
                if (task.IsFaulted)
                {
                    _logger.LogError(task.Exception, "Failed to sync print jobs with cloud");
                }
            });
    }
}
