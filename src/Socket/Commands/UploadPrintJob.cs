/*
 * Socket command that sends an authenticated user's print job, found by user id and job id, to the
 * cloud. Only jobs in the QUEUED, FAILED or TRANSMITTED state are set to QUEUED and uploaded on a
 * background task. Upload failures go to the service's HandleError.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PrintServer.Model;
using PrintServer.Services;
using PrintServer.Socket.Model;

namespace PrintServer.Socket.Commands;

public class UploadPrintJob : AbstractCommand<PrintJobRequest, JObject>
{
    private readonly IPrintJobService _printJobService;
    private readonly ILogger<UploadPrintJob> _logger;

    public UploadPrintJob(ILogger<UploadPrintJob> logger, IPrintJobService printJobService)
    {
        _printJobService = printJobService;
        _logger = logger;
    }

    public override void Execute(Request<PrintJobRequest> request, Response<JObject> response)
    {
        ValidateAuthenticated(request.Connection);

        var printJob = _printJobService.GetPrintJobById(request.Connection.Token!.UserId, request.Data.PrintJobId);

        if (printJob == null)
        {
            throw new CustomException("upload_failed", ErrorCode.LPD_SERVER_PRINTJOB_NOT_FOUND);
        }

        // Jobs in any other state are ignored without error, unlike Retry, which throws for an
        // unsupported state.
        switch (printJob.State)
        {
            case PrintJobState.QUEUED:
            case PrintJobState.FAILED:
            case PrintJobState.TRANSMITTED:
                printJob.State = PrintJobState.QUEUED;
                // The upload runs on the thread pool and is not awaited; the continuation passes a
                // faulted task's AggregateException to HandleError for this job.
                Task.Run(() =>
                {
                    return _printJobService.UploadToCloud(printJob).ContinueWith((task) =>
                    {
                        if (task.IsFaulted)
                        {
                            _printJobService.HandleError(printJob!, task.Exception);
                        }
                    });
                });
                break;
        }
    }
}
