/*
 * Supplies the job-level data the IPP handlers need: new job ids, the requesting user's name, and
 * job attribute groups built from PrintJob records for a list of requested attribute names. Only
 * the names known to the switch below produce attributes. Both URIs are built from PrinterUri, and
 * job-uri also uses the job's IppId.
 */
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types;
using PrintServer.Model;

namespace PrintServer.IPP;

/// <summary>
/// Job ids, the requesting user and the job attributes of the service's own IPP printer.
/// </summary>
public class IppService : IIppService
{
    public const string PrinterUri = "ipp://127.0.0.1:18499/ipp/print";

    // Seconds since 2020 at start, so ids keep increasing over restarts.
    private int _lastId = (int)(DateTime.UtcNow - new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

    public Task<int> CreateIppPrintJobId()
    {
        // Interlocked gives concurrent callers distinct ids; the first id handed out is the start
        // value plus one.
        return Task.FromResult(Interlocked.Increment(ref _lastId));
    }

    public string GetUserName(Request request)
    {
        // Returns the first requesting-user-name value, or an empty string when the request has
        // none.
        return request.OperationsAttributesGroup.FindAttribute("requesting-user-name")?.Types[0].GetValue() ?? "";
    }

    public List<JobAttributesGroup> GetJobAttributesGroups(List<PrintJob> printJobs, List<IType> requestedAttributes)
    {
        // Each requested value is cast to a string, as keyword values are, and the names are then
        // handled by the overload below.
        return GetJobAttributesGroups(printJobs, requestedAttributes.Select(type => (string)type.GetValue()).ToList());
    }

    public List<JobAttributesGroup> GetJobAttributesGroups(List<PrintJob> printJobs, List<string> requestedAttributes)
    {
        return printJobs.Select(printJob =>
        {
            var group = new JobAttributesGroup();
            // Distinct stops a repeated name from adding the same attribute twice.
            foreach (var name in requestedAttributes.Distinct())
            {
                // Unknown names give null and are left out of the group; for IppId 42, job-uri is
                // ".../ipp/print/42".
                object? value = name switch
                {
                    "job-id" => printJob.IppId,
                    "job-uri" => $"{PrinterUri}/{printJob.IppId}",
                    "job-printer-uri" => PrinterUri,
                    "job-name" => printJob.JobName,
                    "job-originating-user-name" => printJob.UserName,
                    "job-state" => JobState(printJob.State),
                    "job-state-reasons" => "none",
                    "job-impressions-completed" => printJob.State is PrintJobState.TRANSMITTED or PrintJobState.UPLOADED ? 1 : 0,
                    _ => null
                };
                if (value != null)
                {
                    group.AddAttribute(AttributeResolver.Resolve(name, value));
                }
            }
            return group;
        }).ToList();
    }

    /// <summary>
    /// Any state not listed, such as TRANSMITTED or UPLOADED, maps to "completed".
    /// </summary>
    private static string JobState(PrintJobState state) => state switch
    {
        PrintJobState.SPOOLING or PrintJobState.QUEUED => "pending",
        PrintJobState.UPLOADING or PrintJobState.TRANSMITTING => "processing",
        PrintJobState.CANCELED => "canceled",
        PrintJobState.FAILED => "aborted",
        _ => "completed"
    };
}
