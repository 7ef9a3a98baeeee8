/*
 * Socket command that resumes transmission of an authenticated user's print job found by user id
 * and job id. It clears the job's error, starts ContinueLocalPullPrint without waiting for it, and
 * logs any failure against the job id.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PrintServer.Services;
using PrintServer.Socket.Model;

namespace PrintServer.Socket.Commands;

public class TransmitPrintJob : AbstractCommand<PrintJobRequest, JObject>
{
    private readonly ILogger<TransmitPrintJob> _logger;
    private readonly IPrintJobService _printJobService;

    public TransmitPrintJob(ILogger<TransmitPrintJob> logger, IPrintJobService printJobService)
    {
        _logger = logger;
        _printJobService = printJobService;
    }

    public override void Execute(Request<PrintJobRequest> request, Response<JObject> response)
    {
        ValidateAuthenticated(request.Connection);

        var printJob = _printJobService.GetPrintJobById(request.Connection.Token!.UserId, request.Data.PrintJobId);

        if (printJob == null)
        {
            // A missing job is reported to the client as a CustomException, unlike ResetPrintJob.
            throw new CustomException("print_job_not_found", ErrorCode.LPD_SERVER_PRINTJOB_NOT_FOUND);
        }

        // Reset print job state
        printJob.Error = null;
        // Execute returns before transmission ends; a fault is only logged, so the client hears
        // nothing of it through this response.
        _printJobService.ContinueLocalPullPrint(printJob).ContinueWith((task) =>
        {
            if (task.IsFaulted)
            {
                _logger.LogError(task.Exception, "Error while transmitting print job {printJobId}", printJob.Id);
            }
        });
    }
}
