/*
 * Socket command that clears a print job's error and hands the job to the print-job service's
 * Reset. It first checks that the connection is authenticated. The job is looked up by the token's
 * user id and the requested job id.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PrintServer.Services;
using PrintServer.Socket.Model;

namespace PrintServer.Socket.Commands;

public class ResetPrintJob : AbstractCommand<PrintJobRequest, JObject>
{
    private readonly ILogger<ResetPrintJob> _logger;
    private readonly IPrintJobService _printJobService;

    public ResetPrintJob(ILogger<ResetPrintJob> logger, IPrintJobService printJobService)
    {
        _logger = logger;
        _printJobService = printJobService;
    }

    public override void Execute(Request<PrintJobRequest> request, Response<JObject> response)
    {
        ValidateAuthenticated(request.Connection);

        var printJob = _printJobService.GetPrintJobById(request.Connection.Token!.UserId, request.Data.PrintJobId);

        // Unlike Retry and TransmitPrintJob, an unknown job is only logged and the command returns
        // without error, leaving the response untouched.
        if (printJob == null)
        {
            _logger.LogWarning("Cannot reset print job {printJobId} - not found", request.Data.PrintJobId);
            return;
        }

        // Reset the print job to original state
        printJob.Error = null;

        _logger.LogDebug("Reset print job " + printJob.Id);
        _printJobService.Reset(printJob);
    }
}
