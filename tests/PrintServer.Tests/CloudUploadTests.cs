/*
 * Drives cloud-queue uploads end to end through the socket client. The tests cover a chunked
 * upload with rising progress and local cleanup, resuming from the offset a tus server already
 * holds, cancelling while the first POST is held open, keeping the cancel source on a second
 * print, and mapping failing upload statuses to job errors. WithTusServer points the shared
 * config's TusioServer at a local HttpListener for one test and restores the previous value
 * afterwards. The chunked test sets UploadChunkSize to 0 again in finally for the same reason.
 * Uploaded bytes are compared with the files the cloud stub writes under its uploads folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using PrintServer.Services;

namespace PrintServer.Tests;

[Collection("service")]
public class CloudUploadTests(ServiceFixture service)
{
    /// <summary>
    /// The cloud job's upload field names the stored file, relative to the stub's uploads folder.
    /// </summary>
    private static string UploadFile(JObject cloudJob) => Path.Combine(ServiceFixture.Root, "stubs", "cloud", "data", "uploads", (string)cloudJob["upload"]!);

    [Fact]
    public async Task AJobOnACloudQueueIsUploadedInChunksAndRemovedLocally()
    {
        var (client, userId) = await SocketClient.NewUser();
        await using var _ = client;
        // At 1 MiB per chunk, the 3 MiB job below needs several chunks, so several uploading
        // pushes are expected.
        service.Config.UploadChunkSize = 1024 * 1024;
        try
        {
            var data = ServiceFixture.Pjl("cloud.pjl", 3 * 1024 * 1024);
            await client.SendBinary(data, "cloud.pjl", ServiceFixture.Configuration(1, 1));

            var uploaded = await client.JobIn("cloud.pjl", "uploaded");
            // Distinct merges repeated pushes of the same progress value. The remaining list must
            // already be ascending and must end at 100.
            var progress = client.Pushed.Where(m => (string?)m["data"]!["state"] == "uploading" && (string?)m["data"]!["fileName"] == "cloud.pjl")
                .Select(m => (int?)m["data"]!["progress"]).Distinct().ToList();
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(100, progress.Last());

            // The cloud job is found by a trackingId equal to the local job id.
            var cloudJob = (JObject)(await ServiceFixture.CloudPrintJobs(await ServiceFixture.Token(userId))).Single(j => (string?)j["trackingId"] == (string)uploaded["id"]!);
            Assert.Equal("ready_for_printing", (string)cloudJob["state"]!);
            Assert.Equal(data, File.ReadAllBytes(UploadFile(cloudJob)));
            // Until polls until no printjob.* file is left in the user's data folder, so the
            // removal may happen some time after the uploaded push.
            await ServiceFixture.Until(() => Directory.GetFiles(Path.Combine(service.DataPath, userId.ToString()), "printjob.*").Length == 0, "local files removed");
        }
        finally
        {
            // Set back to 0 so later tests in the shared collection don't upload in 1 MiB chunks.
            service.Config.UploadChunkSize = 0;
        }
    }

    [Fact]
    public async Task AnUploadThatWasCutOffResumesFromTheOffsetTheServerHolds()
    {
        var (client, userId) = await SocketClient.NewUser();
        await using var _ = client;
        var token = await ServiceFixture.Token(userId);
        var data = ServiceFixture.Pjl("resumed.pjl", 2 * 1024 * 1024);

        // the first megabyte went up before the upload was cut off
        using var create = new HttpRequestMessage(HttpMethod.Post, ServiceFixture.Cloud + "/files/");
        create.Headers.Authorization = new("Bearer", token);
        create.Headers.Add("Tus-Resumable", "1.0.0");
        // Upload-Length declares the full 2 MiB, so after the first PATCH the server holds an
        // incomplete upload.
        create.Headers.Add("Upload-Length", data.Length.ToString());
        var location = (await ServiceFixture.Http.SendAsync(create)).Headers.Location!;
        // Only the first half is sent, so the server's offset for this location becomes 1 MiB.
        using var patch = new HttpRequestMessage(HttpMethod.Patch, location) { Content = new ByteArrayContent(data[..(1024 * 1024)]) };
        patch.Headers.Authorization = new("Bearer", token);
        patch.Headers.Add("Tus-Resumable", "1.0.0");
        patch.Headers.Add("Upload-Offset", "0");
        patch.Content.Headers.ContentType = new MediaTypeHeaderValue("application/offset+octet-stream");
        (await ServiceFixture.Http.SendAsync(patch)).EnsureSuccessStatusCode();

        // the job waits on a pull queue, where it is given that location
        await client.SendBinary(data, "resumed.pjl", ServiceFixture.Configuration(6, 1));
        // Waits until the listed job carries a cloudJob object, which is when it is waiting on the
        // queue.
        var job = await client.Listed("resumed.pjl", j => j["cloudJob"] is JObject);
        var printJob = service.Get<IPrintJobService>().GetPrintJobById(userId, (string)job["id"]!)!;
        // Setting TusLocation on the service's own job object is what makes the upload continue
        // this tus upload instead of creating a new one.
        printJob.TusLocation = location.ToString();

        Assert.True((bool)(await client.Send("uploadPrintJob", new { printJobId = printJob.Id }))["success"]!);

        await client.JobIn("resumed.pjl", "uploaded");
        // The stored file is named by the location's last segment. It must equal all 2 MiB, so the
        // second megabyte was appended at the held offset.
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(ServiceFixture.Root, "stubs", "cloud", "data", "uploads", location.Segments.Last())));
    }

    /// <summary>
    /// Runs the test with uploads going to a tus server on 18510 that answers as given; without an
    /// answer nothing listens there.
    /// </summary>
    private async Task WithTusServer(Func<HttpListenerContext, Task>? answer, Func<Task> test)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18510/");
        // With a null answer the listener is never started, so connections to that port fail; the
        // status-0 case relies on this.
        if (answer != null)
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    await answer(context);
                    // Closed after every answer, including ones that set nothing, in which case
                    // the response goes out with HttpListener's default 200.
                    context.Response.Close();
                }
            });
        }
        var tusServer = service.Config.Config.TusioServer;
        service.Config.Config.TusioServer = "http://127.0.0.1:18510/files/";
        try
        {
            await test();
        }
        finally
        {
            service.Config.Config.TusioServer = tusServer;
        }
    }

    [Fact]
    public async Task ACancelBeforeTheFirstChunkCancelsTheUploadAndKeepsTheFile()
    {
        // the tus server holds its answer to the POST until the job is cancelled
        var created = new TaskCompletionSource();
        // Released only after the cancel, so the POST stays unanswered and the cancel lands before
        // any chunk is sent.
        var answer = new TaskCompletionSource();
        // Records every method the tus server receives, so the test can show that no PATCH
        // followed.
        var methods = new ConcurrentQueue<string>();
        await WithTusServer(async context =>
        {
            methods.Enqueue(context.Request.HttpMethod);
            if (context.Request.HttpMethod == "POST")
            {
                created.SetResult();
                await answer.Task;
                context.Response.StatusCode = 201;
                context.Response.Headers["Location"] = "/files/held";
            }
        }, async () =>
        {
            var (client, userId) = await SocketClient.NewUser();
            await using var _ = client;
            await client.SendBinary(ServiceFixture.Pjl("early.pjl"), "early.pjl", ServiceFixture.Configuration(1, 1));
            // Bounded wait, so a POST that never arrives fails the test instead of hanging it.
            await created.Task.WaitAsync(TimeSpan.FromSeconds(30));
            var job = await client.JobIn("early.pjl", "uploading");
            Assert.True((bool)(await client.Send("cancelPrintJob", new { printJobId = (string)job["id"]! }))["success"]!);
            answer.SetResult();

            // canceled, then queued again by the CANCELED branch; only jobs that ran carry a progress
            var end = await client.Pushes("printJobs", j => (string?)j["fileName"] == "early.pjl" && j["progress"]!.Type != JTokenType.Null && (string?)j["state"] is "queued" or "uploaded");
            Assert.Equal("queued", (string)end["state"]!);
            // Only the creating POST reached the server, so no chunk was sent.
            Assert.Equal(["POST"], methods);
            // The job's data file is kept, which lets the job be queued again.
            Assert.True(File.Exists(Path.Combine(service.DataPath, userId.ToString(), $"printjob.{job["id"]}.data")));
        });
    }

    /// <summary>
    /// Assert.Same shows that Print on a job already in UPLOADING leaves the job's existing
    /// CancellationTokenSource in place rather than assigning a new one.
    /// </summary>
    [Fact]
    public async Task ASecondPrintOfAJobThatIsUploadingLeavesItsCancelSource()
    {
        var (client, userId) = await SocketClient.NewUser();
        await using var _ = client;
        using var cancelSource = new CancellationTokenSource();
        var printJob = new PrintServer.Model.PrintJob { UserName = "user" + userId, State = PrintServer.Model.PrintJobState.UPLOADING, CancellationTokenSource = cancelSource };

        await service.Get<PrintServer.Cloud.ICloudPrintClient>().Print(printJob);

        Assert.Same(cancelSource, printJob.CancellationTokenSource);
    }

    /// <summary>
    /// Status 0 means nothing listens at all. 404 reports a tus error and 500 a general failure,
    /// and both carry the message upload_failed.
    /// </summary>
    [Theory]
    [InlineData(401, ErrorCode.LPD_SERVER_UPLOAD_FAILED_UNAUTHORIZED, "unauthorized")]
    [InlineData(402, ErrorCode.LPD_SERVER_UPLOAD_FAILED_LICENSE_REQUIRED, "license_required")]
    [InlineData(404, ErrorCode.LPD_SERVER_UPLOAD_TUS_ERROR, "upload_failed")]
    [InlineData(500, ErrorCode.LPD_SERVER_UPLOAD_FAILED, "upload_failed")]
    [InlineData(0, ErrorCode.LPD_SERVER_UPLOAD_FAILED_NO_CONNECTION, "connection_error")]
    public async Task AFailingUploadFailsTheJobWithTheErrorOfItsStatus(int status, ErrorCode code, string message)
    {
        await WithTusServer(status == 0 ? null : context =>
        {
            context.Response.StatusCode = status;
            return Task.CompletedTask;
        }, async () =>
        {
            var (client, _) = await SocketClient.NewUser();
            await using var _ = client;
            await client.SendBinary(ServiceFixture.Pjl("refused.pjl"), "refused.pjl", ServiceFixture.Configuration(1, 1));

            var failed = await client.JobIn("refused.pjl", "failed");
            // The error code is read as a JSON number and cast through int to the enum before
            // comparing.
            Assert.Equal((code, message), ((ErrorCode)(int)failed["error"]!["code"]!, (string)failed["error"]!["message"]!));
        });
    }
}
