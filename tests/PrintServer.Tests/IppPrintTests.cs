/*
 * Checks jobs sent to a device over IPP, using an ippeveprinter instance whose job attributes are
 * read with ipptool and whose kept documents are read from its data folder. Jobs go in as PJL
 * through the socket client with Configuration(queue, device). The tests follow the pushed states
 * to transmitted or failed and then compare what the device received. They cover a push queue, an
 * unreachable device behind a hybrid queue and a local queue, a pull queue released by
 * transmitPrintJob, device validation, and the queue's print policy overriding the job's own
 * settings.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace PrintServer.Tests;

[Collection("service")]
public class IppPrintTests(ServiceFixture service)
{
    /// <summary>
    /// The job attributes the device (ippeveprinter) holds, as ipptool prints them.
    /// </summary>
    private static async Task<string> DeviceJobAttributes(int nativeJobId)
    {
        // -tv makes ipptool print the attribute values. The output is read to its end before
        // waiting for exit, so a full pipe cannot stall the process.
        var ipptool = Process.Start(new ProcessStartInfo("ipptool", $"-tv ipp://127.0.0.1:8631/ipp/print/{nativeJobId} get-job-attributes.test") { RedirectStandardOutput = true })!;
        var output = await ipptool.StandardOutput.ReadToEndAsync();
        await ipptool.WaitForExitAsync();
        return output;
    }

    /// <summary>
    /// The document the device keeps for its job (ippeveprinter -k).
    /// </summary>
    private static string DeviceDocument(int nativeJobId) =>
        File.ReadAllText(Directory.GetFiles(Path.Combine(ServiceFixture.Root, "stubs", "cloud", "data", "ippeveprinter"), $"{nativeJobId}-*.dat").Single());

    /// <summary>
    /// The cloud's copy of a job is matched by a trackingId equal to the local job id.
    /// </summary>
    private static async Task<JObject> CloudJob(int userId, JObject job) =>
        (JObject)(await ServiceFixture.CloudPrintJobs(await ServiceFixture.Token(userId))).Single(j => (string?)j["trackingId"] == (string)job["id"]!);

    [Fact]
    public async Task AJobOnALocalPushQueueIsTransmittedToTheDevice()
    {
        var (client, userId) = await SocketClient.NewUser();
        await using var _ = client;

        await client.SendBinary(ServiceFixture.Pjl("local.pjl", settings: ["QTY=3", "DUPLEX=OFF"]), "local.pjl", ServiceFixture.Configuration(2, 1));

        await client.JobIn("local.pjl", "transmitting");
        var job = await client.JobIn("local.pjl", "transmitted");
        var nativeJobId = (int)job["nativeJobId"]!;
        Assert.Contains("@PJL SET JOBNAME=\"local.pjl\"", DeviceDocument(nativeJobId));
        // The device's job-name is a fixed value rather than the file name, which shows only in
        // the PJL header.
        Assert.Contains("job-name (nameWithoutLanguage) = Workplace Pure", await DeviceJobAttributes(nativeJobId));
        // The cloud learns of the transmission separately, so Until polls until the cloud job's
        // attributes carry the same nativeJobId.
        await ServiceFixture.Until(() => CloudJob(userId, job).Result["attributes"]!["nativeJobId"]?.ToObject<int>() == nativeJobId, "transmit_success told to the cloud");
        Assert.Equal("transmitted", (string)(await CloudJob(userId, job))["state"]!);
    }

    [Fact]
    public async Task AnUnreachableDeviceFallsBackToTheCloudOnAHybridQueueAndFailsTheJobOnALocalOne()
    {
        // Device 2 cannot be reached. On hybrid queue 3 the job falls back to a cloud upload,
        // while on local queue 2 the same device fails the job.
        var (hybrid, _) = await SocketClient.NewUser();
        await using (hybrid)
        {
            await hybrid.SendBinary(ServiceFixture.Pjl("hybrid.pjl"), "hybrid.pjl", ServiceFixture.Configuration(3, 2));
            await hybrid.JobIn("hybrid.pjl", "uploaded");
        }

        var (local, _) = await SocketClient.NewUser();
        await using (local)
        {
            await local.SendBinary(ServiceFixture.Pjl("unreachable.pjl"), "unreachable.pjl", ServiceFixture.Configuration(2, 2));
            var failed = await local.JobIn("unreachable.pjl", "failed");
            Assert.Equal((int)ErrorCode.LPD_SERVER_IPP_CLIENT_ERROR, (int)failed["error"]!["code"]!);
            // The error message names the device endpoint that could not be reached.
            Assert.Contains("127.0.0.1:8632", (string)failed["error"]!["message"]!);
        }
    }

    [Fact]
    public async Task AJobOnALocalPullQueueWaitsForTransmitPrintJob()
    {
        var (client, userId) = await SocketClient.NewUser();
        await using var _ = client;
        await client.SendBinary(ServiceFixture.Pjl("pull.pjl"), "pull.pjl", ServiceFixture.Configuration(5, 1));
        var waiting = await client.Listed("pull.pjl", j => j["cloudJob"] is JObject);
        // On pull queue 5 the job stays queued until transmitPrintJob releases it.
        Assert.Equal("queued", (string)waiting["state"]!);

        Assert.True((bool)(await client.Send("transmitPrintJob", new { printJobId = (string)waiting["id"]! }))["success"]!);

        var job = await client.JobIn("pull.pjl", "transmitted");
        Assert.Contains("@PJL SET JOBNAME=\"pull.pjl\"", DeviceDocument((int)job["nativeJobId"]!));
    }

    [Fact]
    public async Task ValidateDeviceAnswersWhetherTheDeviceCanBeReachedOverIpp()
    {
        // validateDevice needs only a signed-in session, not a job.
        var userId = ServiceFixture.NewUserId();
        await using var client = await SocketClient.Connect();
        await client.SignIn("user" + userId, userId);

        Assert.True((bool)(await client.Send("validateDevice", new { device = ServiceFixture.Device(1) }))["success"]!);

        var unreachable = await client.Send("validateDevice", new { device = ServiceFixture.Device(2) });
        Assert.Equal((int)ErrorCode.LPD_SERVER_IPP_VALIDATION_FAILED, (int)unreachable["data"]!["code"]!);
        Assert.Contains("127.0.0.1:8632", (string)unreachable["data"]!["message"]!);

        // With ippEnabled off, validation is refused with its own message even though device 1 is
        // reachable.
        var disabled = ServiceFixture.Device(1);
        disabled["ippEnabled"] = false;
        var refused = await client.Send("validateDevice", new { device = disabled });
        Assert.Equal(((int)ErrorCode.LPD_SERVER_IPP_VALIDATION_FAILED, "Print via IPP is not enabled for this device"), ((int)refused["data"]!["code"]!, (string)refused["data"]!["message"]!));

        // an endpoint that answers, but not in IPP
        var notIpp = ServiceFixture.Device(1);
        notIpp["ippPrinter"]!["endpoint"] = ServiceFixture.Cloud + "/api/1.0/events";
        // An HTTP endpoint that answers but does not speak IPP still fails validation.
        Assert.False((bool)(await client.Send("validateDevice", new { device = notIpp }))["success"]!);
    }

    [Fact]
    public async Task TheQueuesPrintPolicyShowsInWhatReachesTheDevice()
    {
        var (client, _) = await SocketClient.NewUser();
        await using var _ = client;

        // The job asks for 3 and then 5 copies, no duplex and colour. Queue 7's policy overrides
        // all of these.
        await client.SendBinary(ServiceFixture.Pjl("policy.pjl", settings: ["QTY=3", "QTY=5", "DUPLEX=OFF", "DRIVERCOLORSELECT=COLOR"]), "policy.pjl", ServiceFixture.Configuration(7, 1));

        var job = await client.JobIn("policy.pjl", "transmitted");
        var attributes = await DeviceJobAttributes((int)job["nativeJobId"]!);
        Assert.Contains("copies (integer) = 2", attributes);
        Assert.Contains("print-color-mode (keyword) = monochrome", attributes);
        Assert.Contains("sides (keyword) = two-sided-long-edge", attributes);
        // media-source is a member of media-col, so ipptool prints it in the member form.
        Assert.Contains("media-source=by-pass-tray", attributes);
        var document = DeviceDocument((int)job["nativeJobId"]!);
        // The PJL header is rewritten as well: DUPLEX = ON replaces the job's own DUPLEX=OFF line.
        Assert.Contains("@PJL SET DUPLEX = ON", document);
        Assert.DoesNotContain("DUPLEX=OFF", document);
    }
}
