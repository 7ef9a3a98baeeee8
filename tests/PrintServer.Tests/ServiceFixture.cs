using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrintServer.Services;

namespace PrintServer.Tests;

/// <summary>
/// Every test class marked [Collection("service")] shares this one ServiceFixture instance, and
/// xUnit runs those classes one after another rather than in parallel. That matters because tests
/// change shared settings such as MultiUserMode.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>;

/// <summary>
/// The service as Program and Startup join it, on its own ports, with a data folder of its own;
/// the cloud and device stand-ins (stubs/start.sh) must be up.
/// </summary>
public class ServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// Base address of the cloud stub that issues tokens and lists print jobs; it must already be
    /// running before the fixture starts.
    /// </summary>
    public const string Cloud = "http://127.0.0.1:18500";
    public const string Service = "http://127.0.0.1:18499";
    /// <summary>
    /// One client is shared by all tests, and the 30-second timeout bounds each call to the cloud
    /// stub or the service.
    /// </summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Seed for user ids, derived from the process id so separate test runs start in different
    /// ranges. For example, process 4321 gives 4321000 % 1000000 = 321000, and the first NewUserId
    /// returns 321001.
    /// </summary>
    private static int _lastUserId = Environment.ProcessId * 1000 % 1_000_000;

    public IHost Host { get; private set; } = null!;
    /// <summary>
    /// A new folder name under the temp path for each fixture instance, so users, jobs and
    /// config.json never come from an earlier run; Restart keeps the same folder.
    /// </summary>
    public string DataPath { get; } = Path.Combine(Path.GetTempPath(), "printserver-tests-" + Guid.NewGuid());
    /// <summary>
    /// Casts to the concrete ConfigService to reach State, ConfigSavePath, MultiUserMode and Save;
    /// this works only after Start has built Host.
    /// </summary>
    public ConfigService Config => (ConfigService)Host.Services.GetRequiredService<IConfigService>();
    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // Points the application configuration lookup at PrintServer.dll.config in the test output
        // folder before the host is built, so settings read through the app config come from the
        // service's file rather than the test runner's.
        AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(AppContext.BaseDirectory, "PrintServer.dll.config"));
        await Start();
    }

    public async Task Start()
    {
        // Builds the host the same way the program does, with no command-line arguments.
        Host = Program.CreateHostBuilder([]).Build();
        // Set between Build and StartAsync so the hosted services use DataPath from their first
        // run.
        Config.ConfigSavePath = DataPath;
        await Host.StartAsync();
        // Waits up to 30 seconds for the config to reach ONLINE, which needs the cloud stub to
        // answer; otherwise Start throws a TimeoutException.
        await Until(() => Config.State == ConfigService.ConfigState.ONLINE, "config loaded from the cloud stand-in");
    }

    public async Task Restart()
    {
        // Stops and disposes the old host before building a new one, so the ports are free again.
        // DataPath stays the same, which lets a test see what the first host saved.
        await Host.StopAsync();
        Host.Dispose();
        await Start();
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
    }

    /// <summary>
    /// Interlocked increment, so concurrent callers never get the same id; each call returns one
    /// more than the last.
    /// </summary>
    public static int NewUserId() => Interlocked.Increment(ref _lastUserId);

    /// <summary>
    /// A token of the cloud stand-in's sign-in endpoint.
    /// </summary>
    public static async Task<string> Token(int userId, int customerId = 1)
    {
        // The stub reads sub as the user id and c as the customer id, and answers with JSON that
        // has an accessToken field.
        var response = await Http.PostAsJsonAsync(Cloud + "/token", new { sub = userId, c = customerId });
        return JObject.Parse(await response.Content.ReadAsStringAsync())["accessToken"]!.ToString();
    }

    public static async Task<JArray> CloudPrintJobs(string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Cloud + "/stand-in/print-jobs");
        request.Headers.Authorization = new("Bearer", token);
        // Reads the whole body as a JSON array; a reply that is not an array makes JArray.Parse
        // throw.
        return JArray.Parse(await (await Http.SendAsync(request)).Content.ReadAsStringAsync());
    }

    public static async Task Until(Func<bool> condition, string what, int seconds = 30)
    {
        // The condition is checked before each wait, so a condition that is already true returns
        // at once. waited counts only the 100 ms delays, not the time the condition itself takes.
        // With seconds = 30 the loop throws once waited passes 30000, that is after 301 delays.
        for (var waited = 0; !condition(); waited += 100)
        {
            if (waited > seconds * 1000)
            {
                throw new TimeoutException("Waited in vain for " + what);
            }
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Each call reads and parses fixtures.json anew, so a caller can change the returned object
    /// without affecting later results. First throws if no queue has that id, and the queue's
    /// printPolicy id is replaced by the matching policy object.
    /// </summary>
    public static JObject Queue(int id) => JObject.Parse(File.ReadAllText(Fixtures))["queues"]!.First(q => (int)q["id"]! == id) is JObject queue ? Resolve(queue) : null!;

    /// <summary>
    /// Same lookup for devices, returned as found with nothing resolved.
    /// </summary>
    public static JObject Device(int id) => (JObject)JObject.Parse(File.ReadAllText(Fixtures))["devices"]!.First(d => (int)d["id"]! == id);

    /// <summary>
    /// A print job configuration of a stand-in queue and device, as the desktop client sends it.
    /// </summary>
    public static JObject Configuration(int queueId, int? deviceId = null) => new()
    {
        ["queue"] = Queue(queueId),
        ["device"] = deviceId == null ? null : Device(deviceId.Value)
    };

    private static JObject Resolve(JObject queue)
    {
        // printPolicy holds a policy id in the file. When present, it is replaced by the whole
        // policy with that id; when absent, the property is set to null.
        var policyId = queue["printPolicy"];
        queue["printPolicy"] = policyId == null ? null : JObject.Parse(File.ReadAllText(Fixtures))["policies"]!.First(p => (int)p["id"]! == (int)policyId);
        return queue;
    }

    /// <summary>
    /// The fixtures the cloud stub serves, located relative to the repository root.
    /// </summary>
    private static string Fixtures => Path.Combine(Root, "stubs", "cloud", "fixtures.json");

    public static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until it reaches a folder that contains
            // PrintServer.slnx, which is the root that holds stubs/.
            while (!File.Exists(Path.Combine(dir.FullName, "PrintServer.slnx")))
            {
                dir = dir.Parent!;
            }
            return dir.FullName;
        }
    }

    /// <summary>
    /// A PJL job as a driver writes it: UEL, PJL header, PCL XL body, UEL at the end.
    /// </summary>
    public static byte[] Pjl(string jobName, int size = 4096, string? idInClient = null, params string[] settings)
    {
        // The job starts with the UEL escape and @PJL JOB. JOBNAME and an optional IDINCLIENT
        // follow, then each raw setting as its own @PJL SET line, and finally ENTER LANGUAGE
        // switches to PCL XL.
        var header = new StringBuilder("\u001b%-12345X@PJL JOB\n");
        header.Append($"@PJL SET JOBNAME=\"{jobName}\"\n");
        if (idInClient != null)
        {
            header.Append($"@PJL SET IDINCLIENT=\"{idInClient}\"\n");
        }
        foreach (var setting in settings)
        {
            header.Append($"@PJL SET {setting}\n");
        }
        header.Append("@PJL ENTER LANGUAGE=PCLXL\n");
        // The header is ASCII, so each character becomes exactly one byte of the job.
        var bytes = new List<byte>(Encoding.ASCII.GetBytes(header.ToString()));
        var body = Encoding.ASCII.GetBytes(") HP-PCL XL;2;0\n");
        // Pads with the repeating body text until 9 bytes remain, which is the length of the
        // closing UEL, so the result is exactly size bytes. For example, size 4096 fills to 4087
        // and the UEL brings it to 4096. If the header alone is longer than size - 9, no body is
        // added and the result is longer than size.
        while (bytes.Count < size - 9)
        {
            // Indexing by the running byte count keeps the body pattern continuous from wherever
            // the header ended.
            bytes.Add(body[bytes.Count % body.Length]);
        }
        bytes.AddRange(Encoding.ASCII.GetBytes("\u001b%-12345X"));
        return bytes.ToArray();
    }
}

/// <summary>
/// The desktop client's side of ws://127.0.0.1:18499/socket: commands with their replies, and the
/// messages the service pushes.
/// </summary>
public sealed class SocketClient : IAsyncDisposable
{
    /// <summary>
    /// One socket per client, so a new SocketClient is also a new connection to the service.
    /// </summary>
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Pending replies keyed by requestId: Send adds an entry, and the receive loop removes it and
    /// completes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> _replies = new();
    /// <summary>
    /// Holds every message that does not answer a pending Send, in arrival order. Nothing removes
    /// them except a test calling Clear, so Pushes also matches messages that arrived before it was
    /// called.
    /// </summary>
    public ConcurrentQueue<JObject> Pushed { get; } = new();
    /// <summary>
    /// Already completed until Connect starts the loop, so DisposeAsync can await it in either
    /// case.
    /// </summary>
    private Task _receiving = Task.CompletedTask;

    public static async Task<SocketClient> Connect()
    {
        var client = new SocketClient();
        await client._socket.ConnectAsync(new System.Uri("ws://127.0.0.1:18499/socket"), CancellationToken.None);
        // The receive loop starts only after the socket is open and runs until a close frame or an
        // error.
        client._receiving = client.Receive();
        return client;
    }

    public bool IsOpen => _socket.State == WebSocketState.Open;

    private async Task Receive()
    {
        // Reads 64 KiB at a time; longer messages arrive over several reads and are joined in the
        // MemoryStream until EndOfMessage.
        var buffer = new byte[1 << 16];
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // A close frame ends the loop without parsing anything.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }
                var json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                // Only a string requestId with a pending entry counts as a reply. A message
                // without a string requestId, or with one nobody is waiting for, goes to Pushed. A
                // WebSocketException from the service dropping the connection just ends the loop,
                // so awaiting _receiving does not throw it.
                if (json["requestId"] is { Type: JTokenType.String } id && _replies.TryRemove(id.ToString(), out var reply))
                {
                    reply.SetResult(json);
                }
                else
                {
                    Pushed.Enqueue(json);
                }
            }
        }
        catch (WebSocketException)
        {
        }
    }

    public async Task<JObject> Send(string command, object? data = null)
    {
        var requestId = Guid.NewGuid().ToString();
        // The entry is registered before sending so a fast reply cannot arrive unmatched.
        // RunContinuationsAsynchronously keeps the test's continuation from running on the receive
        // loop, which would otherwise stall it.
        var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _replies[requestId] = reply;
        // data defaults to an empty object, so every command carries a data field.
        var json = JsonConvert.SerializeObject(new { requestId, command, data = data ?? new { } });
        await _socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        // Throws a TimeoutException after 60 seconds without a reply.
        return await reply.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// The raw job bytes go out as one binary message.
    /// </summary>
    public Task SendBinary(byte[] bytes) => _socket.SendAsync(bytes, WebSocketMessageType.Binary, true, CancellationToken.None);

    /// <summary>
    /// A job as a binary frame, given that configuration with configurePrintJob once the service
    /// offers it on "configure", as the desktop client does.
    /// </summary>
    public async Task SendBinary(byte[] bytes, string fileName, JObject configuration)
    {
        await SendBinary(bytes);
        // Matches on fileName because the job id is first learned from this push; the pushed job
        // object is then sent back with the configuration attached.
        var job = await Pushes("configure", j => (string?)j["fileName"] == fileName);
        job["configuration"] = configuration;
        Assert.True((bool)(await Send("configurePrintJob", new { printJob = job }))["success"]!);
    }

    /// <summary>
    /// A new user "user&lt;id&gt;" signed in on a new connection, with that configuration.
    /// </summary>
    public static async Task<(SocketClient client, int userId)> NewUser(JObject? printJobConfiguration = null)
    {
        var userId = ServiceFixture.NewUserId();
        var client = await Connect();
        // Fails the test when auth does not report success.
        Assert.True((bool)(await client.SignIn("user" + userId, userId, printJobConfiguration))["success"]!);
        return (client, userId);
    }

    /// <summary>
    /// hello, then auth with a token of the stand-in for that user id.
    /// </summary>
    public async Task<JObject> SignIn(string userName, int userId, JObject? printJobConfiguration = null)
    {
        // hello comes before auth, and only the auth reply is returned, so a refused hello is not
        // checked here.
        await Send("hello", new { machineName = "desktop", userName });
        return await Send("auth", new { accessToken = await ServiceFixture.Token(userId), machineName = "desktop", userName, printJobConfiguration });
    }

    /// <summary>
    /// Waits for a pushed message on the channel that matches.
    /// </summary>
    public async Task<JObject> Pushes(string channel, Func<JObject, bool> match, int seconds = 60)
    {
        JObject? found = null;
        // Scans the whole Pushed queue on each 100 ms poll and keeps the first match in found; the
        // match function sees only the data part of each message.
        await ServiceFixture.Until(() => (found = Pushed.FirstOrDefault(m => (string?)m["channel"] == channel && match((JObject)m["data"]!))) != null, $"a '{channel}' message", seconds);
        return (JObject)found!["data"]!;
    }

    /// <summary>
    /// Asks for printJobs until the job named so matches.
    /// </summary>
    public async Task<JObject> Listed(string fileName, Func<JObject, bool> match, int seconds = 60)
    {
        // Polls every 200 ms, so the default 60 seconds allows 300 printJobs requests; a job that
        // exists but does not match yet is requested again.
        for (var waited = 0; waited < seconds * 1000; waited += 200)
        {
            var job = ((JArray)(await Send("printJobs"))["data"]!).OfType<JObject>().FirstOrDefault(j => (string?)j["fileName"] == fileName);
            if (job != null && match(job))
            {
                return job;
            }
            await Task.Delay(200);
        }
        throw new TimeoutException("Waited in vain for " + fileName);
    }

    /// <summary>
    /// Waits for a pushed printJobs message of the job named so in that state.
    /// </summary>
    public Task<JObject> JobIn(string fileName, string state, int seconds = 60) =>
        Pushes("printJobs", job => (string?)job["fileName"] == fileName && (string?)job["state"] == state, seconds);

    public async ValueTask DisposeAsync()
    {
        // Closes the socket only if it is open, then awaits the receive loop, which ends on the
        // close reply or an error, before disposing the socket underneath it.
        if (_socket.State == WebSocketState.Open)
        {
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        }
        await _receiving;
        _socket.Dispose();
    }
}
