/*
 * Cancels one of the authenticated user's print jobs. It looks the job up by user and id, flags it
 * for cancel, signals its running work through its CancellationTokenSource, and notifies the
 * cloud.
 */
using PrintServer.Cloud.Model;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PrintServer.Model;
using PrintServer.Services;
using PrintServer.Socket.Model;

namespace PrintServer.Socket.Commands;

public class Cancel : AbstractCommand<PrintJobRequest, JObject>
{
    private readonly ILogger<Cancel> _logger;
    private readonly IPrintJobService _printJobService;

    public Cancel(ILogger<Cancel> logger, IPrintJobService printJobService)
    {
        _logger = logger;
        _printJobService = printJobService;
    }

    public override void Execute(Request<PrintJobRequest> request, Response<JObject> response)
    {
        _logger.LogDebug(request.Connection.Id + ": Cancel printjob " + request.Data.PrintJobId);
        ValidateAuthenticated(request.Connection);
        // The lookup is scoped to the token's user id, so another user's job id reads as not
        // found. The token is known to be non-null after the check above.
        var printJob = _printJobService.GetPrintJobById(request.Connection.Token!.UserId, request.Data.PrintJobId);
        if (printJob == null)
        {
            throw new CustomException("cancel_failed", ErrorCode.LPD_SERVER_PRINTJOB_NOT_FOUND);
        }
        // Any earlier error is cleared so the job shows only the cancel request.
        printJob.Error = null;
        printJob.MarkedForCancel = true;
        if (printJob.State == PrintJobState.SPOOLING)
        {
            // to set job as marked as cancelled in front-end
            _printJobService.NotifyPrintJobUpdated(printJob);            
        }
        // A job with no token source keeps its MarkedForCancel flag, but the command fails as not
        // running and the cloud is not notified.
        if (printJob.CancellationTokenSource == null)
        {
            throw new CustomException("cancel_failed", ErrorCode.LPD_SERVER_CANCEL_FAILED_NOT_RUNNING);
        }
        printJob.CancellationTokenSource.Cancel();
        _printJobService.NotifyCloud(printJob, CloudPrintJobEvent.Cancel, "Cancelled by user");
    }
}
