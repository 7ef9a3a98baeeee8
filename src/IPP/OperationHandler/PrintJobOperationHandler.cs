/*
 * Three IPP operation handlers, each claiming a request in Supports by operation-id and building
 * its reply through IppRequestHandler.StatusResponse. Print-Job turns the request attributes into
 * print metadata, registers a new job with a fresh IPP id, writes the document to the job's data
 * file and marks the job queued. Validate-Job accepts every request. Cancel-Job looks the job-id
 * up among the jobs of the user whose authenticated connection matches the requesting user name,
 * then runs the socket Cancel command. Failed lookups and refused cancels become
 * IppStatusException codes.
 */
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.Model;
using PrintServer.Services;
using PrintServer.IPP.Exceptions;
using PrintServer.Socket;
using PrintServer.Socket.Commands;
using PrintServer.Socket.Model;
using Newtonsoft.Json.Linq;
using Request = PrintServer.IPP.Model.Transport.Request;
using Response = PrintServer.IPP.Model.Transport.Response;

namespace PrintServer.IPP.OperationHandler;

/// <summary>
/// Handler for Print-Job: spools the document as a job of the requesting user, which then goes
/// through the same print flow as LPD and socket jobs.
/// </summary>
public class PrintJobOperationHandler(IPrintJobService printJobService, IPrintSettingsService printSettingsService, IConfigService configService, IIppService ippService) : IIppOperationHandler
{
    public bool Supports(Request request)
    {
        return request.Operation.Value == IppOperation.PrintJob;
    }

    public async Task<Response> Handle(Request request)
    {
        // Job attributes come from the first job group only, and an empty group stands in when the
        // request has none.
        var metadata = printSettingsService.ToIppPrintMetadata(request.OperationsAttributesGroup, request.JobAttributesGroups?.FirstOrDefault() ?? new JobAttributesGroup());
        var printJob = new PrintJob
        {
            UserName = ippService.GetUserName(request),
            JobName = metadata.JobTitle,
            FileName = metadata.JobTitle,
            IppPrintMetadata = metadata,
            IppId = await ippService.CreateIppPrintJobId(),
        };
        // The job is registered before its document is written to disk.
        printJobService.Add(printJob, true);

        // The document is on disk before the state becomes QUEUED and the update is announced.
        await File.WriteAllBytesAsync(configService.GetDataFilePath(printJob), request.Data);
        printJob.State = PrintJobState.QUEUED;
        printJobService.NotifyPrintJobUpdated(printJob);

        var response = IppRequestHandler.StatusResponse(request, StatusCode.SuccessfulOk);
        // Fills the empty job group list of the status response; job-state is "pending" here,
        // because the job is QUEUED.
        response.JobAttributesGroups!.AddRange(ippService.GetJobAttributesGroups([printJob], ["job-id", "job-uri", "job-state", "job-state-reasons"]));
        return response;
    }
}

/// <summary>
/// Handler for Validate-Job in its plainest form: every request is valid.
/// </summary>
public class ValidateJobOperationHandler : IIppOperationHandler
{
    public bool Supports(Request request)
    {
        return request.Operation.Value == IppOperation.ValidateJob;
    }

    public Task<Response> Handle(Request request)
    {
        return Task.FromResult(IppRequestHandler.StatusResponse(request, StatusCode.SuccessfulOk));
    }
}

/// <summary>
/// Handler for Cancel-Job: cancels the requesting user's job of that job-id as the socket's
/// cancelPrintJob command does.
/// </summary>
public class CancelJobOperationHandler(IPrintJobService printJobService, IConnectionManager connectionManager, IServiceProvider serviceProvider, IIppService ippService) : IIppOperationHandler
{
    public bool Supports(Request request)
    {
        return request.Operation.Value == IppOperation.CancelJob;
    }

    public Task<Response> Handle(Request request)
    {
        // Without an authenticated connection for that user name, the request fails with 0x0403
        // not-authorized.
        var connection = connectionManager.GetAuthenticatedByUser(ippService.GetUserName(request))
            ?? throw new IppStatusException(StatusCode.ClientErrorNotAuthorized, "No signed-in user " + ippService.GetUserName(request));
        // The value is null when job-id is absent, and then no job matches, so the request ends in
        // not-found.
        int? jobId = request.OperationsAttributesGroup.FindAttribute("job-id")?.Types[0].GetValue();
        // Only the requesting user's own jobs are searched, so another user's job-id is reported
        // as not found.
        var printJob = printJobService.GetPrintJobsByUser(connection.Token.UserId).FirstOrDefault(job => job.IppId == jobId)
            ?? throw new IppStatusException(StatusCode.ClientErrorNotFound, $"No job {jobId}");
        try
        {
            // The socket Cancel command does the cancelling on the user's connection, and its
            // response object is discarded.
            serviceProvider.GetRequiredService<Cancel>().Execute(new Request<PrintJobRequest>("cancelPrintJob", new PrintJobRequest { PrintJobId = printJob.Id! }) { Connection = connection }, new Response<JObject>());
        }
        catch (CustomException e)
        {
            // A refusal by the command becomes 0x0404 not-possible.
            throw new IppStatusException(StatusCode.ClientErrorNotPossible, e.Message);
        }
        return Task.FromResult(IppRequestHandler.StatusResponse(request, StatusCode.SuccessfulOk));
    }
}
