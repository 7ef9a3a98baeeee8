/*
 * Tests job intake over LPD on port 515 and over WebSocket binary frames. Results are checked
 * through the pushes and printJobs answers of a signed-in SocketClient and through the files under
 * the fixture's data folder. SendLpdJob acts as the LPD client for a full receive-job exchange,
 * while other tests write raw bytes to probe truncated jobs, routed queues and other LPD commands.
 * One test switches the shared service to single-user mode and restores it in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using PrintServer.Socket;

namespace PrintServer.Tests;

[Collection("service")]
public class SpoolTests(ServiceFixture service)
{
    /// <summary>
    /// An LPD client (RFC 1179): receive-job with the control file first, then the data file, or
    /// in the other order.
    /// </summary>
    internal static async Task SendLpdJob(string queue, string user, string fileName, byte[] data, bool dataFirst = false)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, 515);
        var stream = client.GetStream();
        // Each write is answered by one acknowledgement byte, which must be 0; any other byte
        // fails the assertion and makes SendLpdJob throw.
        async Task Send(byte[] bytes)
        {
            await stream.WriteAsync(bytes);
            var ack = new byte[1];
            Assert.Equal(1, await stream.ReadAsync(ack));
            Assert.Equal(0, ack[0]);
        }
        // Control file lines: H host, P user, J job title, N file name, l print the data file
        // dfA001desktop, U unlink it afterwards.
        var control = Encoding.ASCII.GetBytes($"Hdesktop\nP{user}\nJTitle of {fileName}\nN{fileName}\nldfA001desktop\nUdfA001desktop\n");
        // Receive-job command (byte 2) naming the queue; everything after it is a subcommand of
        // this job.
        await Send(Encoding.ASCII.GetBytes($"\u0002{queue}\n"));
        if (!dataFirst)
        {
            // Subcommand 2 announces the control file with its byte count and name. The file bytes
            // follow with a trailing 0 byte that the count does not include.
            await Send(Encoding.ASCII.GetBytes($"\u0002{control.Length} cfA001desktop\n"));
            await Send([.. control, 0]);
        }
        // Subcommand 3 does the same for the data file, again with a trailing 0 outside the count.
        await Send(Encoding.ASCII.GetBytes($"\u0003{data.Length} dfA001desktop\n"));
        await Send([.. data, 0]);
        if (dataFirst)
        {
            await Send(Encoding.ASCII.GetBytes($"\u0002{control.Length} cfA001desktop\n"));
            await Send([.. control, 0]);
        }
    }

    [Fact]
    public async Task LpdSpoolsTheJobOfTheSignedInUser()
    {
        var (client, userId) = await SocketClient.NewUser();
        await using var _ = client;

        // a job shorter than the 1024 bytes whose end is searched for the UEL
        await SendLpdJob("default", "USER" + userId, "report.pjl", ServiceFixture.Pjl("ignored", 600));

        // The upper-case user name in the control file still reaches the user signed in as
        // user<id>, and jobName comes from the J line rather than from the PJL JOBNAME.
        var job = await client.JobIn("report.pjl", "queued");
        Assert.Equal(("Title of report.pjl", "desktop", "user" + userId, userId), ((string)job["jobName"]!, (string)job["machineName"]!, (string)job["userName"]!, (int)job["userId"]!));
        // The data file is kept byte for byte as printjob.<id>.data in the user's folder.
        Assert.Equal(ServiceFixture.Pjl("ignored", 600), File.ReadAllBytes(Path.Combine(service.DataPath, userId.ToString(), $"printjob.{job["id"]}.data")));
        Assert.Contains(client.Pushed, m => (string?)m["channel"] == "configure" && (string?)m["data"]!["id"] == (string)job["id"]!);

        // The same kind of job with the data file sent before the control file is spooled as well.
        await SendLpdJob("default", "user" + userId, "first.pjl", ServiceFixture.Pjl("first"), dataFirst: true);
        var first = await client.JobIn("first.pjl", "queued");
        Assert.Equal(ServiceFixture.Pjl("first"), File.ReadAllBytes(Path.Combine(service.DataPath, userId.ToString(), $"printjob.{first["id"]}.data")));
        // No job files end up in the common folder for a user who is signed in.
        Assert.Empty(Directory.GetFiles(Path.Combine(service.DataPath, "common"), "printjob.*"));
    }

    [Fact]
    public async Task LpdDeletesADataFileThatDoesNotEndWithTheUel()
    {
        var (client, userId) = await SocketClient.NewUser();
        await using var _ = client;

        // Cutting the job to its first 2000 bytes drops the closing UEL, so the job goes to
        // deleted and leaves no files.
        await SendLpdJob("default", "user" + userId, "cut.pjl", ServiceFixture.Pjl("cut")[..2000]);

        await client.JobIn("cut.pjl", "deleted");
        Assert.Empty(Directory.GetFiles(Path.Combine(service.DataPath, userId.ToString()), "printjob.*"));

        // the client goes away before it sent all the bytes it announced
        using (var lpd = new TcpClient())
        {
            await lpd.ConnectAsync(IPAddress.Loopback, 515);
            var control = Encoding.ASCII.GetBytes($"Hdesktop\nPuser{userId}\nNgone.pjl\n");
            // Three writes: the receive-job command together with the control-file command, then
            // the control file with its 0 byte, then the announcement of a 5000-byte data file.
            foreach (var part in new[] { Encoding.ASCII.GetBytes($"\u0002default\n\u0002{control.Length} cfA002desktop\n"), control.Append((byte)0).ToArray(), Encoding.ASCII.GetBytes("\u00035000 dfA002desktop\n") })
            {
                await lpd.GetStream().WriteAsync(part);
                // The first part holds two commands and so waits for two acknowledgements. The
                // control file starts with H and the data command with byte 3, so each of those
                // waits for one.
                await lpd.GetStream().ReadExactlyAsync(new byte[part[0] == 2 ? 2 : 1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            }
            // Only 100 of the announced 5000 bytes are sent before the using block closes the
            // connection.
            await lpd.GetStream().WriteAsync(ServiceFixture.Pjl("gone")[..100]);
        }
        // The partial job also ends in deleted.
        await client.JobIn("gone.pjl", "deleted");
    }

    [Fact]
    public async Task InSingleUserModeLpdJobsGoToTheOneSignedInUser()
    {
        // No other connection may still be signed in when single-user mode starts.
        await ServiceFixture.Until(() => service.Get<IConnectionManager>().GetSingleAuthenticated() == null, "no signed-in connection");
        service.Config.MultiUserMode = false;
        try
        {
            var (client, userId) = await SocketClient.NewUser();
            await using var _ = client;

            // The LPD user name matches nobody, yet the job goes to the one signed-in user.
            await SendLpdJob("default", "somebody-else", "single.pjl", ServiceFixture.Pjl("single"));

            var job = await client.JobIn("single.pjl", "queued");
            Assert.Equal(("user" + userId, userId), ((string)job["userName"]!, (int)job["userId"]!));
        }
        finally
        {
            service.Config.MultiUserMode = true;
        }
    }

    [Fact]
    public async Task AJobOfAUserNobodySignedInAsIsRemovedAndThatUserIsTold()
    {
        var userName = "ghost" + ServiceFixture.NewUserId();
        await using var client = await SocketClient.Connect();
        // hello registers the user name on this connection, but without auth nobody is signed in
        // under that name.
        await client.Send("hello", new { machineName = "desktop", userName });

        await SendLpdJob("default", userName, "ghost.pjl", ServiceFixture.Pjl("ghost"));

        // The connection that said hello for that user name receives the error on the errors
        // channel.
        var error = await client.Pushes("errors", e => true);
        Assert.Equal(("authentication_required", (int)ErrorCode.LPD_SERVER_AUTHORIZATION_REQUIRED), ((string)error["message"]!, (int)error["code"]!));
        // The job is not kept in the common folder either.
        Assert.Empty(Directory.GetFiles(Path.Combine(service.DataPath, "common"), "printjob.*"));
    }

    [Fact]
    public async Task AQueueNamedAfterQueueAndDeviceTakesThemFromTheCloud()
    {
        var (client, userId) = await SocketClient.NewUser();
        await using var _ = client;

        // A queue name of the form Q<queue>-D<device> takes queue 5 and device 1 from the cloud's
        // data instead of from a client configuration.
        await SendLpdJob("Q5-D1", "user" + userId, "routed.pjl", ServiceFixture.Pjl("routed"));
        var job = await client.Listed("routed.pjl", j => j["cloudJob"] is JObject);
        Assert.Equal(("Pull local", "Stand-in device"), ((string)job["configuration"]!["queue"]!["name"]!, (string)job["configuration"]!["device"]!["name"]!));

        // For device 2 the LPD exchange itself fails on the client side, and the job is marked
        // failed with the target-forbidden code.
        await Assert.ThrowsAnyAsync<Exception>(() => SendLpdJob("Q5-D2", "user" + userId, "forbidden.pjl", ServiceFixture.Pjl("forbidden")));
        var failed = await client.JobIn("forbidden.pjl", "failed");
        Assert.Equal((int)ErrorCode.LPD_SERVER_UPLOAD_FAILED_TARGET_FORBIDDEN, (int)failed["error"]!["code"]!);
    }

    [Fact]
    public async Task BinaryFrameSpoolsAJobNamedByItsPjlHeaderThatTheClientConfigures()
    {
        // Signs in with queue 2 and device 1 as the connection's configuration.
        var (client, userId) = await SocketClient.NewUser(ServiceFixture.Configuration(2, 1));
        await using var _ = client;

        // A frame has no file name from LPD, so the job is named by its PJL JOBNAME, and
        // IDINCLIENT is kept as idInClient.
        await client.SendBinary(ServiceFixture.Pjl("frame.pjl", idInClient: "client-7"));

        // Both the spooling and the queued push are awaited; Pushes scans all kept messages, so
        // their order is not checked.
        await client.JobIn("frame.pjl", "spooling");
        var job = await client.JobIn("frame.pjl", "queued");
        Assert.Equal(("client-7", userId), ((string)job["idInClient"]!, (int)job["userId"]!));
        Assert.Equal(JTokenType.Null, job["configuration"]!.Type);
        Assert.True(File.Exists(Path.Combine(service.DataPath, userId.ToString(), $"printjob.{job["id"]}.data")));

        // the connection's configuration is not taken: the job is offered to the client, which answers
        var offered = await client.Pushes("configure", j => (string?)j["id"] == (string)job["id"]!);
        offered["configuration"] = ServiceFixture.Configuration(2, 1);
        Assert.True((bool)(await client.Send("configurePrintJob", new { printJob = offered }))["success"]!);
        // Once configured, the job reaches transmitted and carries a nativeJobId.
        Assert.NotNull((int?)(await client.JobIn("frame.pjl", "transmitted"))["nativeJobId"]);
    }

    [Fact]
    public async Task TheOtherLpdCommandsAnswerAsTheirCodeSays()
    {
        // Sends one raw command on a fresh connection and collects every byte until the service
        // closes it, waiting up to 10 seconds.
        async Task<byte[]> Command(string command)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, 515);
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(command));
            using var answer = new MemoryStream();
            await client.GetStream().CopyToAsync(answer).WaitAsync(TimeSpan.FromSeconds(10));
            return answer.ToArray();
        }

        // Short (3) and long (4) queue-state requests, with or without a space before the newline,
        // get no answer bytes.
        Assert.Empty(await Command("\u0003default \n"));
        Assert.Empty(await Command("\u0004default \n"));
        Assert.Empty(await Command("\u0003default\n"));
        Assert.Empty(await Command("\u0004default\n"));
        // a control file whose size cannot be read is refused
        Assert.Equal([0, 0, 3], await Command("\u0002default\n\u0002many cfA001desktop\n"));
        // Remove-jobs (5) and print-waiting-jobs (1) are each answered with a single 0 byte.
        Assert.Equal([0], await Command("\u0005default root 12\n"));
        Assert.Equal([0], await Command("\u0001default\n"));
    }
}
