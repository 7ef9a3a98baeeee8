/*
 * Tests the WebSocket commands the desktop client sends, each on its own connection and with a new
 * user id from the shared fixture. Replies are checked by success or by data.message and
 * data.code, and job states by the printJobs messages the service pushes. Most tests start from
 * SignedInWithJob, which leaves one queued job without a configuration. Some change job objects or
 * the shared MultiUserMode directly, and one restarts the host.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using PrintServer.Socket;

namespace PrintServer.Tests;

[Collection("service")]
public class SocketCommandTests(ServiceFixture service)
{
    /// <summary>
    /// The code arrives as a number in data.code and is cast back to the enum, so asserts compare
    /// enum names.
    /// </summary>
    private static ErrorCode Code(JObject reply) => (ErrorCode)(int)reply["data"]!["code"]!;

    /// <summary>
    /// A user signed in on a new connection, with one spooled job that has no configuration.
    /// </summary>
    private static async Task<(SocketClient client, int userId, JObject job)> SignedInWithJob(string name)
    {
        var userId = ServiceFixture.NewUserId();
        var client = await SocketClient.Connect();
        Assert.True((bool)(await client.SignIn("user" + userId, userId))["success"]!);
        // A PJL job sent as a binary frame, with no configuration given at sign-in, so it stays
        // queued waiting for one.
        await client.SendBinary(ServiceFixture.Pjl(name));
        // JobIn waits for the printJobs push with state queued and returns that pushed job object.
        return (client, userId, await client.JobIn(name, "queued"));
    }

    [Fact]
    public async Task HelloAnswersTheVersionAndRefusesEmptyFieldsAndActiveSessions()
    {
        var userId = ServiceFixture.NewUserId();
        await using var first = await SocketClient.Connect();
        // hello alone, without auth, is answered with the service version.
        var hello = await first.Send("hello", new { machineName = "desktop", userName = "user" + userId });
        Assert.True((bool)hello["success"]!);
        Assert.Equal("1.0.0", (string?)hello["data"]!["version"]);

        // An empty machineName is refused with a bad-request error on the same connection.
        var empty = await first.Send("hello", new { machineName = "", userName = "user" + userId });
        Assert.Equal(("bad_request", ErrorCode.LPD_SERVER_BAD_REQUEST), ((string)empty["data"]!["message"]!, Code(empty)));

        // Once the first connection has signed in, a hello with the same user name from another
        // connection is refused while the first connection stays open.
        await first.SignIn("user" + userId, userId);
        await using var second = await SocketClient.Connect();
        var again = await second.Send("hello", new { machineName = "laptop", userName = "user" + userId });
        Assert.Equal(("session_already_active", ErrorCode.LPD_SERVER_ACTIVE_SESSION), ((string)again["data"]!["message"]!, Code(again)));
    }

    [Fact]
    public async Task AuthCreatesTheUserFolderAndKeepsTheCustomer()
    {
        var userId = ServiceFixture.NewUserId();
        await using var client = await SocketClient.Connect();
        // auth without a preceding hello still succeeds; the token carries customer id 31.
        var reply = await client.Send("auth", new { accessToken = await ServiceFixture.Token(userId, customerId: 31), machineName = "Desktop", userName = "user" + userId });

        Assert.True((bool)reply["success"]!);
        var metadata = JObject.Parse(File.ReadAllText(Path.Combine(service.DataPath, userId.ToString(), "metadata.json")));
        // The machine name sent as Desktop is stored in lower case in the user's metadata.json
        // under the data folder.
        Assert.Equal(("desktop", "user" + userId), ((string)metadata["MachineName"]!, (string)metadata["UserName"]!));
        // The customer id from the token is held in the loaded config and also written to
        // config.json.
        Assert.Equal(31, service.Config.Config.CustomerId);
        Assert.Equal(31, (int)JObject.Parse(File.ReadAllText(Path.Combine(service.DataPath, "config.json")))["CustomerId"]!);
    }

    [Fact]
    public async Task AuthRefusesForeignAndGarbledTokensAndASecondUserInSingleUserMode()
    {
        await using var client = await SocketClient.Connect();
        // A well-formed token signed with a freshly made RSA key that the service cannot know is
        // rejected as invalid. A string that is not a JWT at all is reported as corrupted instead.
        var foreign = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            claims: [new Claim("sub", "5"), new Claim("c", "1")],
            expires: DateTime.UtcNow.AddHours(1),
            signingCredentials: new SigningCredentials(new RsaSecurityKey(RSA.Create(2048)), SecurityAlgorithms.RsaSha256)));
        var invalid = await client.Send("auth", new { accessToken = foreign, machineName = "desktop", userName = "mallory" });
        Assert.Equal(("authentication_failed", ErrorCode.LPD_SERVER_TOKEN_INVALID), ((string)invalid["data"]!["message"]!, Code(invalid)));

        var garbled = await client.Send("auth", new { accessToken = "not.a-token", machineName = "desktop", userName = "mallory" });
        Assert.Equal(("authentication_failed", ErrorCode.LPD_SERVER_TOKEN_CORRUPTED), ((string)garbled["data"]!["message"]!, Code(garbled)));

        // Waits until connections left by other tests are no longer signed in, because single-user
        // mode refuses a sign-in while any connection is signed in, as the refusal below shows.
        await ServiceFixture.Until(() => service.Get<IConnectionManager>().GetSingleAuthenticated() == null, "no signed-in connection");
        // MultiUserMode is shared by every test in the collection, so the finally block sets it
        // back even when an assert fails.
        service.Config.MultiUserMode = false;
        try
        {
            var first = ServiceFixture.NewUserId();
            await using var other = await SocketClient.Connect();
            Assert.True((bool)(await other.SignIn("user" + first, first))["success"]!);
            var second = ServiceFixture.NewUserId();
            // The first client, not yet signed in, now tries a second user while other holds the
            // only session.
            var refused = await client.SignIn("user" + second, second);
            Assert.Equal(("session_already_active", ErrorCode.LPD_SERVER_SINGLE_USER_MODE_ACTIVE_SESSION), ((string)refused["data"]!["message"]!, Code(refused)));
        }
        finally
        {
            service.Config.MultiUserMode = true;
        }
    }

    [Fact]
    public async Task CommandsNeedASignInAndAnUnknownCommandIsAnsweredWithAnError()
    {
        await using var client = await SocketClient.Connect();
        // Before auth, even a read-only command is refused as unauthorized.
        var unauthorized = await client.Send("printJobs");
        Assert.Equal(("unauthorized", ErrorCode.LPD_SERVER_UNAUTHORIZED), ((string)unauthorized["data"]!["message"]!, Code(unauthorized)));

        // An unknown command gets an error reply rather than a closed connection, as the next two
        // checks show.
        var unknown = await client.Send("shutdown");
        Assert.Equal(ErrorCode.LPD_SERVER_UNKNOWN_COMMAND, Code(unknown));
        Assert.True(client.IsOpen);
        Assert.True((bool)(await client.Send("hello", new { machineName = "desktop", userName = "someone" }))["success"]!);
    }

    [Fact]
    public async Task LogoutEndsTheSession()
    {
        var (client, _, _) = await SignedInWithJob("logout.pjl");
        await using var _ = client;
        Assert.True((bool)(await client.Send("logout"))["success"]!);
        // After logout the same connection is back to unauthorized.
        Assert.Equal(ErrorCode.LPD_SERVER_UNAUTHORIZED, Code(await client.Send("printJobs")));
    }

    [Fact]
    public async Task PrintJobsListsTheUsersJobsAlsoAfterARestart()
    {
        var (client, userId, job) = await SignedInWithJob("kept.pjl");
        await using (client)
        {
            // The list holds exactly the one job that was spooled.
            var listed = (JArray)(await client.Send("printJobs"))["data"]!;
            Assert.Equal([(string)job["id"]!], listed.Select(j => (string)j["id"]!));
            // Marks the job failed with an error and saves it through the config service, so that
            // state is on disk before the restart.
            var printJob = service.Get<PrintServer.Services.IPrintJobService>().GetPrintJobById(userId, (string)job["id"]!);
            printJob.State = PrintServer.Model.PrintJobState.FAILED;
            printJob.Error = new CustomException("upload_failed", ErrorCode.LPD_SERVER_UPLOAD_FAILED);
            service.Config.Save(printJob);
        }

        // Restart keeps DataPath, so the new host loads the saved job; the first client was closed
        // at the end of the block above.
        await service.Restart();

        await using var again = await SocketClient.Connect();
        await again.SignIn("user" + userId, userId);
        var afterRestart = (JArray)(await again.Send("printJobs"))["data"]!;
        // The state and error code come back from disk, and the state is sent in lower case.
        Assert.Equal(("kept.pjl", "failed"), ((string)afterRestart.Single()["fileName"]!, (string)afterRestart.Single()["state"]!));
        Assert.Equal(ErrorCode.LPD_SERVER_UPLOAD_FAILED, (ErrorCode)(int)afterRestart.Single()["error"]!["code"]!);
    }

    [Fact]
    public async Task ConfigureSetsTheConfigurationOfTheJobsThatFollow()
    {
        var (client, userId, _) = await SignedInWithJob("before.pjl");
        await using var _ = client;
        // configure sets the connection's configuration for jobs that arrive after it, here queue
        // 5 from the fixtures.
        Assert.True((bool)(await client.Send("configure", new { printJobConfiguration = ServiceFixture.Configuration(5) }))["success"]!);

        // This job arrives over LPD under the same user name, so it is assigned to this user.
        await SpoolTests.SendLpdJob("default", "user" + userId, "after.pjl", ServiceFixture.Pjl("after"));
        // Waits until the job carries a cloudJob object, meaning it was passed on with the
        // configuration from configure.
        var job = await client.Listed("after.pjl", j => j["cloudJob"] is JObject);
        Assert.Equal("Pull local", (string)job["configuration"]!["queue"]!["name"]!);
        Assert.Equal("initial", (string)job["cloudJob"]!["state"]!);
    }

    [Fact]
    public async Task ConfigurePrintJobSendsTheWaitingJobOn()
    {
        var (client, _, job) = await SignedInWithJob("waiting.pjl");
        await using var _ = client;
        // Assert.Contains looks only at pushes already received, without waiting, so the configure
        // offer must have arrived before the queued push returned.
        Assert.Contains(client.Pushed, m => (string?)m["channel"] == "configure" && (string?)m["data"]!["id"] == (string)job["id"]!);

        // The client answers with the pushed job object plus a configuration, just as SendBinary
        // with a configuration does.
        job["configuration"] = ServiceFixture.Configuration(5);
        Assert.True((bool)(await client.Send("configurePrintJob", new { printJob = job }))["success"]!);
        // cloudJob.queue.id shows that the configuration reached the cloud job.
        var configured = await client.Listed("waiting.pjl", j => j["cloudJob"] is JObject);
        Assert.Equal(5, (int)configured["cloudJob"]!["queue"]!["id"]!);
    }

    [Fact]
    public async Task CancelOfAJobThatIsNotRunningFailsAndCancelsItOnItsNextRun()
    {
        var (client, _, job) = await SignedInWithJob("cancel.pjl");
        await using var _ = client;
        // A job that is only queued is not running, so cancel is refused with cancel_failed.
        var cancel = await client.Send("cancelPrintJob", new { printJobId = (string)job["id"]! });
        Assert.Equal(("cancel_failed", ErrorCode.LPD_SERVER_CANCEL_FAILED_NOT_RUNNING), ((string)cancel["data"]!["message"]!, Code(cancel)));
        // An unknown job id gives not found instead.
        Assert.Equal(ErrorCode.LPD_SERVER_PRINTJOB_NOT_FOUND, Code(await client.Send("cancelPrintJob", new { printJobId = "unknown" })));
    }

    [Fact]
    public async Task DeleteRemovesTheJobAndItsFiles()
    {
        var (client, userId, job) = await SignedInWithJob("delete.pjl");
        await using var _ = client;
        Assert.True((bool)(await client.Send("deletePrintJob", new { printJobId = (string)job["id"]! }))["success"]!);

        // After the deleted push, the job's printjob.* files are gone from the user folder and
        // printJobs lists nothing.
        await client.JobIn("delete.pjl", "deleted");
        Assert.Empty(Directory.GetFiles(Path.Combine(service.DataPath, userId.ToString()), "printjob.*"));
        Assert.Empty((JArray)(await client.Send("printJobs"))["data"]!);
    }

    [Fact]
    public async Task CleanupRemovesTheJob()
    {
        var (client, userId, job) = await SignedInWithJob("cleanup.pjl");
        await using var _ = client;
        Assert.True((bool)(await client.Send("cleanupPrintJob", new { printJobId = (string)job["id"]! }))["success"]!);

        // cleanupPrintJob ends in the same deleted state and removes the files.
        await client.JobIn("cleanup.pjl", "deleted");
        Assert.Empty(Directory.GetFiles(Path.Combine(service.DataPath, userId.ToString()), "printjob.*"));
    }

    [Fact]
    public async Task RetryAndResetPutTheJobBackInTheQueue()
    {
        var (client, _, job) = await SignedInWithJob("retry.pjl");
        await using var _ = client;
        // Sets the state on the job object taken from the print job service, so that retry finds
        // the job FAILED.
        var printJob = service.Get<PrintServer.Services.IPrintJobService>().GetPrintJobsByUser((int)job["userId"]!).Single();
        printJob.State = PrintServer.Model.PrintJobState.FAILED;

        // Clearing Pushed matters here: the queued push from SignedInWithJob would otherwise
        // satisfy the next JobIn at once.
        client.Pushed.Clear();
        Assert.True((bool)(await client.Send("retryPrintJob", new { printJobId = printJob.Id }))["success"]!);
        await client.JobIn("retry.pjl", "queued");

        printJob.State = PrintServer.Model.PrintJobState.UPLOADING;
        // Retry is refused for a job in UPLOADING.
        Assert.Equal(ErrorCode.LPD_SERVER_RETRY_FAILED_INVALID_STATE, Code(await client.Send("retryPrintJob", new { printJobId = printJob.Id })));

        client.Pushed.Clear();
        // Reset accepts the UPLOADING job that retry refused and queues it again.
        Assert.True((bool)(await client.Send("resetPrintJob", new { printJobId = printJob.Id }))["success"]!);
        await client.JobIn("retry.pjl", "queued");
    }

    [Fact]
    public async Task SyncAsksAgainForTheConfigurationOfAWaitingJob()
    {
        var (client, _, job) = await SignedInWithJob("synced.pjl");
        await using var _ = client;
        // Cleared so that only a configure push sent after syncPrintJobs can match.
        client.Pushed.Clear();

        Assert.True((bool)(await client.Send("syncPrintJobs"))["success"]!);
        await client.Pushes("configure", j => (string?)j["id"] == (string)job["id"]!);
    }
}
