/*
 * Exercises the service's IPP endpoint over HTTP. Ipp builds a request with the four operation
 * attributes every request carries plus any extras, posts it as application/ipp followed by the
 * document bytes, and parses the answer. PrintPdf sends a small PDF as Print-Job and returns the
 * job-id, which the other tests look up through Get-Jobs, Get-Job-Attributes and Cancel-Job. The
 * socket client signs in the user whose name "user" plus id becomes requesting-user-name, and it
 * shows the spooled job with the queue's settings. The error cases are an unreadable body, a
 * missing document-format and an unsupported operation.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using PrintServer.IPP;
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types;
using PrintServer.IPP.Model.Types.SignedInteger;
using PrintServer.IPP.Model.Types.SignedShort;
using PrintServer.IPP.Model.Types.String;
using Attribute = PrintServer.IPP.Model.Attributes.Attribute;
using Uri = PrintServer.IPP.Model.Types.String.Uri;
using Version = PrintServer.IPP.Model.Types.Version;

namespace PrintServer.Tests;

[Xunit.Collection("service")]
public class IppEndpointTests(ServiceFixture service)
{
    /// <summary>
    /// A minimal PDF body, sent after the encoded request and declared as application/pdf by
    /// PrintPdf.
    /// </summary>
    private static readonly byte[] Pdf = "%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n"u8.ToArray();

    private static async Task<HttpResponseMessage> Post(byte[] body)
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
        return await ServiceFixture.Http.PostAsync(ServiceFixture.Service + "/ipp/print", content);
    }

    /// <summary>
    /// Sends one operation as an IPP client does and parses the answer.
    /// </summary>
    private static async Task<Response> Ipp(short operation, string userName, IAttribute[]? operationAttributes = null, IAttribute[]? jobAttributes = null, byte[]? document = null)
    {
        var operations = new OperationsAttributesGroup();
        operations.AddAttribute(new Attribute("attributes-charset", [new Charset("utf-8")]))
            .AddAttribute(new Attribute("attributes-natural-language", [new NaturalLanguage("en")]))
            .AddAttribute(new Attribute("printer-uri", [new Uri("ipp://127.0.0.1:18499/ipp/print")]))
            .AddAttribute(new Attribute("requesting-user-name", [new NameWithoutLanguage(userName)]));
        foreach (var attribute in operationAttributes ?? [])
        {
            operations.AddAttribute(attribute);
        }
        var job = new JobAttributesGroup();
        foreach (var attribute in jobAttributes ?? [])
        {
            job.AddAttribute(attribute);
        }
        // The request id is fixed at 9. One job group is always sent, and it stays empty unless
        // jobAttributes are given.
        var request = new Request(new Version("2.0"), new Operation(operation), new RequestId(9), operations) { JobAttributesGroups = [job] };
        // The document bytes follow the encoded attributes directly in the HTTP body.
        var response = await Post([.. request.Encode(), .. document ?? []]);
        // Checked before parsing, so a non-IPP HTTP answer fails here rather than inside the
        // parser.
        Assert.Equal("application/ipp", response.Content.Headers.ContentType!.MediaType);
        return new IppResponseParser().Parse(await response.Content.ReadAsByteArrayAsync());
    }

    private static async Task<int> PrintPdf(string userName, int copies = 2)
    {
        var response = await Ipp(IppOperation.PrintJob, userName,
            [new Attribute("document-format", [new MimeMediaType("application/pdf")]), new Attribute("job-name", [new NameWithoutLanguage("from-ipp.pdf")])],
            [new Attribute("copies", [new Integer(copies)]), new Attribute("sides", [new Keyword("two-sided-long-edge")])],
            Pdf);
        Assert.Equal(StatusCode.SuccessfulOk, response.StatusCode!.Value);
        var job = response.JobAttributesGroups!.Single();
        // job-uri must be the printer URI, a slash and the job-id.
        Assert.Equal($"ipp://127.0.0.1:18499/ipp/print/{job.FindAttribute("job-id").Types[0].GetValue()}", job.FindAttribute("job-uri").Types[0].GetValue());
        Assert.NotNull(job.FindAttribute("job-state"));
        // The returned job-id is the IPP id the other tests use to find the job.
        return job.FindAttribute("job-id").Types[0].GetValue();
    }

    [Fact]
    public async Task GetPrinterAttributesAnswersWhatIppClientsExpect()
    {
        // ipptool runs the checks in get-printer-attributes.test against the endpoint, and exit
        // code 0 means they all passed.
        var ipptool = Process.Start("ipptool", "-t ipp://127.0.0.1:18499/ipp/print get-printer-attributes.test")!;
        await ipptool.WaitForExitAsync();
        Assert.Equal(0, ipptool.ExitCode);

        // Asks for one real attribute, one unknown name and two group names, so the answer mixes
        // direct, expanded and rejected requests.
        var response = await Ipp(IppOperation.GetPrinterAttributes, "anyone", [new Attribute("requested-attributes",
            [new Keyword("printer-name"), new Keyword("no-such-attribute"), new Keyword("printer-description"), new Keyword("job-template")])]);
        // The unknown keyword changes the status to ignored-or-substituted and is echoed back in
        // the unsupported group.
        Assert.Equal(StatusCode.SuccessfulOkIgnoredOrSubstitutedAttributes, response.StatusCode!.Value);
        Assert.Equal("no-such-attribute", response.UnsupportedAttributesGroup!.FindAttribute("requested-attributes").Types.Single().GetValue());
        Assert.Equal("VelveLia", response.PrinterAttributesGroup!.FindAttribute("printer-name").Types.Single().GetValue());
        var names = response.PrinterAttributesGroup.Attributes.Select(attribute => attribute.Name).ToList();
        Assert.Contains("multiple-document-handling-supported", names);
        // The two groups expand to overlapping sets of names, yet each name must appear only once.
        Assert.Equal(names.Distinct(), names);
    }

    [Fact]
    public async Task PrintJobSpoolsTheDocumentAsAJobOfTheRequestingUserWithItsSettings()
    {
        // Queue 7 carries the print policy described below.
        var (client, userId) = await SocketClient.NewUser(ServiceFixture.Configuration(7, 1));
        var userName = "user" + userId;
        await using var _ = client;

        // Asks for 5 copies so the policy's cap of two shows in the settings.
        var jobId = await PrintPdf(userName, copies: 5);

        var job = await client.Listed("from-ipp.pdf", j => j["cloudJob"] is JObject);
        Assert.Equal(jobId, (int)job["ippId"]!);
        var settings = job["cloudJob"]!["settings"]!;
        // the IPP settings with the queue's print policy on top: at most two copies, the by-pass tray
        Assert.Equal((2, true, 2), ((int)settings["num_of_set"]!, (bool)settings["duplex"]!, (int)settings["paper_tray"]!));
    }

    [Fact]
    public async Task GetJobsListsTheWaitingJobsOfTheUserAndGetJobAttributesAnswers()
    {
        var (client, userId) = await SocketClient.NewUser(ServiceFixture.Configuration(5, 1));
        var userName = "user" + userId;
        await using var _ = client;
        var jobId = await PrintPdf(userName);
        await client.Listed("from-ipp.pdf", j => j["cloudJob"] is JObject);

        // which-jobs not-completed lists the waiting job. The next call, without which-jobs, must
        // return no job groups at all.
        var jobs = await Ipp(IppOperation.GetJobs, userName, [new Attribute("which-jobs", [new Keyword("not-completed")])]);
        Assert.Equal(StatusCode.SuccessfulOk, jobs.StatusCode!.Value);
        Assert.Equal([jobId], jobs.JobAttributesGroups!.Select(group => (int)group.FindAttribute("job-id").Types[0].GetValue()));
        Assert.Empty((await Ipp(IppOperation.GetJobs, userName)).JobAttributesGroups!);
        // With requested-attributes all, job-state is part of each returned group.
        var all = await Ipp(IppOperation.GetJobs, userName, [new Attribute("which-jobs", [new Keyword("not-completed")]), new Attribute("requested-attributes", [new Keyword("all")])]);
        Assert.NotNull(all.JobAttributesGroups!.Single().FindAttribute("job-state"));

        var attributes = await Ipp(IppOperation.GetJobAttributes, userName, [new Attribute("job-id", [new Integer(jobId)])]);
        Assert.Equal(StatusCode.SuccessfulOk, attributes.StatusCode!.Value);
        // ResolveEnum maps the job-state number back to its keyword for the comparison.
        Assert.Equal("completed", AttributeResolver.ResolveEnum("job-state", attributes.JobAttributesGroups!.Single().FindAttribute("job-state").Types[0].GetValue()));
    }

    [Fact]
    public async Task CancelJobCancelsAsTheSocketDoesAndValidateJobAccepts()
    {
        var (client, userId) = await SocketClient.NewUser(ServiceFixture.Configuration(5, 1));
        var userName = "user" + userId;
        await using var _ = client;
        var jobId = await PrintPdf(userName);
        await client.Listed("from-ipp.pdf", j => j["cloudJob"] is JObject);

        // Validate-Job with only the standard operation attributes is accepted.
        Assert.Equal(StatusCode.SuccessfulOk, (await Ipp(IppOperation.ValidateJob, userName)).StatusCode!.Value);
        // not running, so it is canceled when it next runs, as the socket's cancelPrintJob answers
        Assert.Equal(StatusCode.ClientErrorNotPossible, (await Ipp(IppOperation.CancelJob, userName, [new Attribute("job-id", [new Integer(jobId)])])).StatusCode!.Value);
        // The service's own job is looked up through the userId in the socket's printJobs answer.
        var printJob = service.Get<PrintServer.Services.IPrintJobService>().GetPrintJobsByUser((int)(await client.Send("printJobs"))["data"]![0]!["userId"]!).Single();
        Assert.True(printJob.MarkedForCancel);
        // An id 1000 past the real one matches no job, while a user who never signed in is refused
        // even for a real id.
        Assert.Equal(StatusCode.ClientErrorNotFound, (await Ipp(IppOperation.CancelJob, userName, [new Attribute("job-id", [new Integer(jobId + 1000)])])).StatusCode!.Value);
        Assert.Equal(StatusCode.ClientErrorNotAuthorized, (await Ipp(IppOperation.CancelJob, "nobody-signed-in", [new Attribute("job-id", [new Integer(jobId)])])).StatusCode!.Value);
    }

    [Fact]
    public async Task RequestsThatCannotBeServedGetTheirErrors()
    {
        // Three bytes are shorter than the 8-byte IPP header, so the answer is HTTP 400 rather
        // than an IPP message.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post([0x02, 0x00, 0x00])).StatusCode);

        // Print-Job without document-format is refused with client-error-bad-request.
        var noFormat = await Ipp(IppOperation.PrintJob, "anyone", document: Pdf);
        Assert.Equal(StatusCode.ClientErrorBadRequest, noFormat.StatusCode!.Value);

        // 0x0005 is Create-Job, which the endpoint does not support. The error answer still
        // carries the request's charset.
        var createJob = await Ipp(0x0005, "anyone");
        Assert.Equal(StatusCode.ServerErrorOperationNotSupported, createJob.StatusCode!.Value);
        Assert.Equal("utf-8", createJob.OperationsAttributesGroup.FindAttribute("attributes-charset").Types[0].GetValue());
    }
}
