/*
 * Applies a new configuration to the authenticated user's print job with the given id and notifies
 * listeners of each job it changes.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PrintServer.Services;
using PrintServer.Socket.Model;
using System.Text.Json;

namespace PrintServer.Socket.Commands;

public class ConfigurePrintJob : AbstractCommand<ConfigurePrintJobRequest, JObject>
{
    private readonly ILogger<ConfigurePrintJob> _logger;
    private readonly IPrintJobService _printJobService;

    public ConfigurePrintJob(ILogger<ConfigurePrintJob> logger, IPrintJobService printJobService)
    {
        _logger = logger;
        _printJobService = printJobService;
    }

    public override void Execute(Request<ConfigurePrintJobRequest> request, Response<JObject> response)
    {
        ValidateAuthenticated(request.Connection);

        // A request without a job or job id does nothing and returns no error.
        if (request.Data.PrintJob?.Id == null)
        {
            return;
        }
        _logger.LogDebug("Configure print job " + request.Data.PrintJob.Id + JsonSerializer.Serialize(request.Data.PrintJob.PrintJobConfiguration));
        
        // Every one of the user's jobs with a matching id is checked, not just the first.
        _printJobService.GetPrintJobsByUser(request.Connection.Token!.UserId).ForEach(printJob =>
        {
            if (printJob.Id != request.Data.PrintJob.Id)
            {
                return;
            }

            // A job that already has a configuration changes only when the queue ids match (two
            // nulls count as a match). A job on queue "A" ignores a request for queue "B" without
            // an error; a job with no configuration takes any.
            if (printJob.PrintJobConfiguration != null)
            {
                if (printJob.PrintJobConfiguration?.Queue?.Id != request.Data.PrintJob.PrintJobConfiguration?.Queue?.Id)
                {
                    return;
                }
            }
            

            printJob.PrintJobConfiguration = request.Data.PrintJob.PrintJobConfiguration;

            _printJobService.NotifyPrintJobUpdated(printJob);
        });
    }
}
