/*
 * Answers a Get-Jobs request by listing the print jobs of the user who sent it. Handle echoes the
 * charset and language attributes and reads which-jobs and requested-attributes, filling in
 * defaults for either when missing. It then resolves the request's user name to a user id through
 * the print job service, filters and sorts that user's jobs, and passes them to the IPP service to
 * build the job attribute groups.
 */
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types;
using PrintServer.IPP.Model.Types.String;
using PrintServer.IPP.Model.Types.SignedShort;
using PrintServer.IPP.Model.Types.SignedInteger;
using PrintServer.Services;
using PrintServer.Model;

namespace PrintServer.IPP.OperationHandler;

/// <summary>
/// Handler for Get-Jobs operation
/// Retrieves the jobs of the requesting user
/// </summary>
public class GetJobsOperationHandler : IIppOperationHandler
{
    private readonly IPrintJobService _printJobService;
    private readonly IIppService _ippService;
    public GetJobsOperationHandler(IPrintJobService printJobService, IIppService ippService)
    {
        _printJobService = printJobService;
        _ippService = ippService;
    }

    public bool Supports(Request request)
    {
        // GetJobs operation
        return request.Operation.Value == IppOperation.GetJobs;
    }

    public Task<Response> Handle(Request request)
    {
        var responseOperations = new OperationsAttributesGroup()
            .AddAttribute(request.OperationsAttributesGroup.FindAttribute("attributes-charset")!)
            .AddAttribute(request.OperationsAttributesGroup.FindAttribute("attributes-natural-language")!);

        // Only the first value of which-jobs is used; when the attribute or its value is missing,
        // "completed" is used, so by default only finished jobs are listed.
        object whichJobsValue = request.OperationsAttributesGroup.FindAttribute("which-jobs")?.Types[0]?.GetValue() ??
                             "completed";

        // Without a requested-attributes attribute an empty list is used, which the switch below
        // fills with defaults.
        List<IType> requestedAttributes = request.OperationsAttributesGroup.FindAttribute("requested-attributes")
            ?.Types ?? new ();

        switch (requestedAttributes.Count)
        {
            // When no attributes are requested, each job is described by job-id and job-uri.
            case 0:
                requestedAttributes.AddRange(
                [
                    new Keyword("job-id"),
                    new Keyword("job-uri")
                ]);
                break;
            // When the first requested value is "all", the three state fields are appended after
            // the existing entries, so [all] becomes [all, job-state, job-state-reasons,
            // job-impressions-completed]; any other list stays as sent.
            case > 0 when requestedAttributes[0].GetValue() == "all":
                requestedAttributes.AddRange(
                [
                    new Keyword("job-state"),
                    new Keyword("job-state-reasons"),
                    new Keyword("job-impressions-completed")
                ]);
                break;
        }

        var userId = _printJobService.ResolveUserIdByName(_ippService.GetUserName(request));
        // An unknown user name yields no id and therefore an empty job list rather than an error.
        var jobs = userId.HasValue
            ? _printJobService.GetPrintJobsByUser(userId.Value)
            : new List<PrintJob>();

        // After the state filter, jobs with no IppId or an IppId that prints as empty are dropped,
        // and the rest are sorted by ascending IppId.
        jobs = jobs
            .Where(job =>
            {
                // TRANSMITTED, DELETED and UPLOADED count as completed and every other state as
                // not completed; a which-jobs value other than these two keywords keeps every job.
                var isCompletedState = job.State is PrintJobState.TRANSMITTED or PrintJobState.DELETED or PrintJobState.UPLOADED;
                return whichJobsValue switch
                {
                    "completed" => isCompletedState,
                    "not-completed" => !isCompletedState,
                    _ => true
                };
            })
            .Where(job => !string.IsNullOrEmpty(job.IppId?.ToString()))
            .OrderBy(job => job.IppId)
            .ToList();

        // The requested attribute keywords decide which attributes the IPP service writes for the
        // jobs.
        var jobAttributes = _ippService.GetJobAttributesGroups(jobs, requestedAttributes);

        return Task.FromResult(new Response(
            request.Version,
            new SignedShort { Value = StatusCode.SuccessfulOk },
            request.RequestId,
            responseOperations,
            jobAttributes));
    }
}
