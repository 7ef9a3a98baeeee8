/*
 * Socket command that lets an authenticated client retry a print job found by the token's user id
 * and the requested job id. Depending on the job's state, it either lifts a pending cancel or puts
 * the job back in the queue, and then notifies the service. An unknown job or an unsupported state
 * is reported as a CustomException.
 */
using PrintServer.Model;
using PrintServer.Services;
using PrintServer.Socket.Model;
using Newtonsoft.Json.Linq;

namespace PrintServer.Socket.Commands;

public class Retry : AbstractCommand<PrintJobRequest, JObject>
{
    private readonly IPrintJobService _printJobService;

    public Retry(IPrintJobService printJobService)
    {
        _printJobService = printJobService;
    }

    public override void Execute(Request<PrintJobRequest> request, Response<JObject> response)
    {
        ValidateAuthenticated(request.Connection);

        var printJob = _printJobService.GetPrintJobById(request.Connection.Token!.UserId, request.Data.PrintJobId);

        if (printJob == null)
        {
            throw new CustomException("retry_failed", ErrorCode.LPD_SERVER_PRINTJOB_NOT_FOUND);
        }

        // Reset print job to original state
        printJob.Error = null;

        // A SPOOLING job keeps its state and only loses its cancel mark; TRANSMITTED, CANCELED,
        // QUEUED and FAILED jobs return to QUEUED. Any other state throws, with Error already
        // cleared by then.
        switch (printJob.State)
        {
            case PrintJobState.SPOOLING:
                printJob.MarkedForCancel = false;
                _printJobService.NotifyPrintJobUpdated(printJob);
                break;
            case PrintJobState.TRANSMITTED:
            case PrintJobState.CANCELED:
            case PrintJobState.QUEUED:
            case PrintJobState.FAILED:
                printJob.State = PrintJobState.QUEUED;
                _printJobService.NotifyPrintJobUpdated(printJob);
                break;
            default:
                throw new CustomException("retry_failed", ErrorCode.LPD_SERVER_RETRY_FAILED_INVALID_STATE);
        }
    }
}
