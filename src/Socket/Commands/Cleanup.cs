/*
 * Drops one of the user's print jobs; an unknown id is silently ignored.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PrintServer.Services;
using PrintServer.Socket.Model;

namespace PrintServer.Socket.Commands;

public class Cleanup : AbstractCommand<PrintJobRequest, JObject>
{
    private readonly ILogger<Cleanup> _logger;
    private readonly IPrintJobService _printJobService;

    public Cleanup(ILogger<Cleanup> logger, IPrintJobService printJobService)
    {
        _logger = logger;
        _printJobService = printJobService;
    }

    public override void Execute(Request<PrintJobRequest> request, Response<JObject> response)
    {
        _logger.LogDebug(request.Connection.Id + ": Cleanup print job " + request.Data.PrintJobId);
        ValidateAuthenticated(request.Connection);
        var printJob = _printJobService.GetPrintJobById(request.Connection.Token!.UserId, request.Data.PrintJobId);
        if (printJob == null)
        {
            return;
        }
        printJob.Error = null;
        // A running job is flagged for delete and its work cancelled, leaving removal to that
        // work. An idle job is deleted at once, with false passed where the Delete command passes
        // true.
        if (printJob.CancellationTokenSource != null)
        {
            printJob.MarkedForDelete = true;
            printJob.CancellationTokenSource.Cancel();
        }
        else
        {
            _printJobService.Delete(printJob, false);
        }
    }
}
