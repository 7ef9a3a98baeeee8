/*
 * Talks to the cloud print service over HTTP for local print jobs. Every call goes through
 * Request, which caps how many requests run at once with a semaphore, retries failed attempts,
 * turns 401, 410 and 412 into CustomException and deserializes the JSON reply. The public methods
 * send the bearer token of the user who owns the local job. With it they create, load, move or
 * update the matching cloud print job, look up queues and devices, send a file header for settings
 * parsing, or report events. The local PrintJob holds the shared state: its cached CloudJob plus
 * the CloudJobLoading and ProgressUpdating tasks still running, so concurrent callers can share
 * one request instead of sending duplicates.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PrintServer.Cloud.Model;
using PrintServer.Model;
using PrintServer.Services;
using PrintServer.Socket;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;

namespace PrintServer.Cloud
{
    public class CloudService : ICloudService
    {
        private readonly ILogger<CloudService> _logger;
        private readonly IConfigService _configService;
        private readonly IConnectionManager _connectionManager;
        private readonly HttpClient _client;
        private readonly IPrintSettingsService _printSettingsService;

        /// <summary>
        /// Incremented atomically, since up to MaxParallelRequests holders of the semaphore take ids
        /// at once.
        /// </summary>
        private int sequence = 0;
        /// <summary>
        /// Starts with MaxParallelRequests free slots, which limits how many Request calls run at
        /// once; further callers wait in WaitAsync until a slot is released.
        /// </summary>
        private readonly SemaphoreSlim semaphore;

        public CloudService(ILogger<CloudService> logger, IConfigService configService, IConnectionManager connectionManager, HttpClient client, IPrintSettingsService printSettingsService)
        {
            _logger = logger;
            _configService = configService;
            _connectionManager = connectionManager;
            _client = client;
            _printSettingsService = printSettingsService;

            // Default headers and the timeout apply to every request sent through this client;
            // CloudTimeout is read as whole seconds, so 30 gives a 30 second timeout.
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _client.Timeout = new TimeSpan(0, 0, _configService.CloudTimeout);

            semaphore = new SemaphoreSlim(_configService.MaxParallelRequests);
        }


        /// <summary>
        /// Legacy endpoints run on another host
        /// </summary>
        private string V1BaseUrl()
        {
            // If the endpoint doesn't contain "/api/3.0", the string comes back unchanged and
            // legacy calls use the current base URL.
            return _configService.Config.ApiEndpoint.Replace("/api/3.0", "/api/1.0");
        }


        /// <summary>
        /// Sends one API call and returns the reply body deserialized as T, throwing rather than
        /// returning on any failure. The URL is the base (baseUrl, else ApiEndpoint) plus url by
        /// plain concatenation, so a base ending in "/api/3.0/" with "print-jobs" gives
        /// ".../api/3.0/print-jobs". The whole call, retries included, holds one semaphore slot.
        /// </summary>
        private async Task<T> Request<T>(string? token, HttpMethod method, string url, HttpContent? content = null, string? contentType = null, string? baseUrl = null)
        {
            // The wait comes before the try, so finally only releases a slot that was actually
            // taken.
            await semaphore.WaitAsync();
            try
            {
                // The id ties each request log line to its reply lines.
                var id = Interlocked.Increment(ref sequence);
                _logger.LogInformation("{id}: > {method} {url} {baseUrl}", id, method, url, baseUrl);
                if (content != null)
                {
                    // The content is read into a string before LogDebug is called, so this happens
                    // at every log level, not only when Debug is enabled.
                    _logger.LogDebug("{id}: > {content}", id, await content.ReadAsStringAsync());
                }

                // A local function rather than a single message, so each attempt gets a fresh
                // request built from the same content.
                HttpRequestMessage requestMessage() => new HttpRequestMessage(method, (baseUrl ?? _configService.Config.ApiEndpoint) + url)
                {
                    Content = content,
                    Headers =
                    {
                    Authorization = new AuthenticationHeaderValue("Bearer", token!),
                    Accept = { new MediaTypeWithQualityHeaderValue(contentType ?? "application/json") },
                },
                };

                // Every retry attempt sends a new HttpRequestMessage, because HttpClient refuses to
                // send one message twice. Server errors and 423, 425 and 429 fail the attempt.
                var response = await Retry.Do(
                    async () =>
                    {
                        var attempt = await _client.SendAsync(requestMessage());
                        if ((int)attempt.StatusCode >= 500 || attempt.StatusCode is HttpStatusCode.TooManyRequests or (HttpStatusCode)425 or HttpStatusCode.Locked)
                        {
                            // Throws HttpRequestException for these statuses so Retry counts the
                            // attempt as failed; other statuses, including errors such as 404,
                            // return normally and are handled below.
                            attempt.EnsureSuccessStatusCode();
                        }
                        return attempt;
                    },
                    exception =>
                    {
                        // Those statuses, requests without an answer and timeouts are left to
                        // Retry, while every other exception type stops it.
                        if (exception is not HttpRequestException and not TaskCanceledException)
                        {
                            throw exception;
                        }
                    },
                    _logger);

                _logger.LogInformation("{id}: < {status} {reason}", id, (int)response.StatusCode, response.ReasonPhrase);

                // The error body is logged before the status checks below throw.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("{id}: < {content}", id, await response.Content.ReadAsStringAsync());
                }

                // CreateCloudPrintJob matches the "gone" message text from the 410 branch, so
                // these messages must stay in step with it.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new CustomException("unauthorized", ErrorCode.LPD_CLOUD_SERVICE_UNAUTHORIZED);
                }
                if (response.StatusCode == HttpStatusCode.Gone)
                {
                    throw new CustomException("gone", ErrorCode.LPD_SERVER_GONE);
                }
                if (response.StatusCode == HttpStatusCode.PreconditionFailed)
                {
                    throw new CustomException("bad_request", ErrorCode.LPD_CLOUD_SERVICE_INVALID_STATE);
                }

                // Any other non-success status, such as 400 or 404, ends here as
                // HttpRequestException.
                response.EnsureSuccessStatusCode();
                var result = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());

                // A body of JSON null deserializes to null and is rejected here, so callers never
                // receive null from Request.
                if (result == null)
                {
                    throw new CustomException("invalid_response", ErrorCode.LPD_SERVER_INVALID_RESPONSE);
                }

                return result;
            }
            finally
            {
                // Runs on success and on every exception, so a failed call never keeps its slot.
                semaphore.Release();
            }
        }


        /// <summary>
        /// Takes the token of the user's authenticated connection; a missing connection or token
        /// throws before any request is made.
        /// </summary>
        private string GetToken(PrintJob printJob)
        {
            var token = _connectionManager.GetAuthenticatedByUser(printJob.UserName)?.Token?.Token;
            if (token == null)
            {
                throw new CustomException("unauthorized", ErrorCode.LPD_SERVER_NOTIFICATION_FAILED_UNAUTHORIZED);
            }

            return token;
        }

        /// <summary>
        /// Posts an event to the cloud job's transitions and returns the reply, or null when no
        /// cloud job resolves. The cloud job is created first if none exists yet, and progress
        /// defaults to the cloud job's last known value.
        /// </summary>
        public async Task<CloudPrintJobTransition?> HandleEvent(PrintJob printJob, CloudPrintJobEvent @event, string message, int? progress = null, Dictionary<string, object>? attributes = null)
        {
            attributes ??= new Dictionary<string, object>();

            // Fetched before resolving, so an unauthorized user fails without a cloud job being
            // created.
            var token = GetToken(printJob);

            var cloudPrintJob = await ResolveCloudPrintJob(printJob);
            if (cloudPrintJob is null)
            {
                return null;
            }

            _logger.LogInformation("Handle event for print job {id}: {event} - {message}", cloudPrintJob.Id, @event, message);
            var transition = await Request<CloudPrintJobTransition>(token, HttpMethod.Post, $"print-jobs/{cloudPrintJob.Id}/transitions", JsonContent.Create(new
            {
                @event = @event.GetEnumValue(),
                message,
                progress = progress ?? cloudPrintJob.Progress,
                attributes
            }));

            // Keeps the cached cloud job in step with the server, so the next event without a
            // progress sends the current value.
            cloudPrintJob.State = transition.State;
            cloudPrintJob.Progress = transition.Progress;

            return transition;
        }

        /// <summary>
        /// Sends the local progress to the cloud job with PUT and stores the returned job as
        /// CloudJob; returns null when no cloud job resolves.
        /// </summary>
        public async Task<CloudPrintJob> UpdateProgress(PrintJob printJob)
        {
            // While another update is running, this call awaits that one and returns its result
            // instead of sending its own, so a progress value set in the meantime isn't sent by
            // this call.
            if (printJob.ProgressUpdating != null)
            {
                _logger.LogInformation("Skip progress update for print job {id}: {progress}", printJob.CloudJob?.Id, printJob.Progress);
                return await printJob.ProgressUpdating;
            }

            var token = GetToken(printJob);

            var cloudPrintJob = await ResolveCloudPrintJob(printJob);
            if (cloudPrintJob is null)
            {
                return null!;
            }

            _logger.LogInformation("Update progress of print job {id}: {progress}", cloudPrintJob.Id, printJob.Progress);

            try
            {
                // The task is stored before it is awaited, so callers arriving during the request
                // find it and share it.
                printJob.ProgressUpdating = Request<CloudPrintJob>(token, HttpMethod.Put, $"print-jobs/{cloudPrintJob.Id}", JsonContent.Create(new
                {
                    progress = printJob.Progress,
                })!);

                printJob.CloudJob = await printJob.ProgressUpdating;
            }
            finally
            {
                // Cleared whether the request succeeded or threw, so the next call sends a fresh
                // update; callers sharing the task get the same exception.
                printJob.ProgressUpdating = null;
            }

            return printJob.CloudJob;
        }

        /// <summary>
        /// Load a new or existing cloud print job. If there is already a cloud print job and refresh
        /// is specified, it will be loaded from the cloud service.
        /// </summary>
        public async Task<CloudPrintJob?> ResolveCloudPrintJob(PrintJob printJob, bool refresh = false, CloudPrintAttributes? cloudPrintAttributes = null)
        {
            // The lock makes checking CloudJob and starting CloudJobLoading a single step, so
            // concurrent callers join one create or load instead of creating two cloud jobs. The
            // await happens after the lock because a lock can't span an await.
            lock (printJob)
            {
                // A caller finding a load already running joins it, whichever kind it is; refresh
                // without an existing CloudJob falls through to creation.
                if (refresh && printJob.CloudJob != null)
                {
                    printJob.CloudJobLoading ??= GetCloudPrintJob(printJob);
                }
                else
                {
                    if (printJob.CloudJob != null)
                    {
                        // Without refresh, an existing cloud job comes back without any request.
                        return printJob.CloudJob;
                    }
                    printJob.CloudJobLoading ??= CreateCloudPrintJob(printJob, cloudPrintAttributes);
                }
            }

            try
            {
                printJob.CloudJob = await printJob.CloudJobLoading;
                return printJob.CloudJob;
            }
            finally
            {
                // Cleared after any outcome, failure included, so the next call starts a new
                // create or load.
                printJob.CloudJobLoading = null;
            }
        }

        /// <summary>
        /// Builds the job body from the queue, the optional device, the file name and the local job
        /// id, posts it, and turns a 410 reply into the Deleted sentinel.
        /// </summary>
        private async Task<CloudPrintJob> CreateCloudPrintJob(PrintJob printJob, CloudPrintAttributes? cloudPrintAttributes = null)
        {
            var queue = printJob.PrintJobConfiguration.Queue;
            // Only PULL queues give pull jobs; every other type, including a missing one, gives
            // push.
            var type = queue.Type switch
            {
                QueueType.PULL => PrintJobType.Pull,
                _ => PrintJobType.Push,
            };
            // The device goes out as a resource path such as "/devices/7", or as null when the job
            // has no device.
            var deviceId = printJob.PrintJobConfiguration?.Device != null ? $"/devices/{printJob.PrintJobConfiguration.Device.Id}" : null;
            var routing = queue.Routing is QueueRouting.CLOUD or QueueRouting.HYBRID ? PrintJobRouting.Local.GetEnumValue() : PrintJobRouting.Cloud.GetEnumValue();

            // The attributes dictionary stays mutable inside the anonymous object, which lets the
            // settings be added below; trackingId carries the local job id to the cloud job.
            var body = new
            {
                type = type.GetEnumValue(),
                queue = $"/queues/{queue.Id}",
                device = deviceId,
                routing,
                files = new List<object> { new { name = printJob.FileName } },
                attributes = new Dictionary<string, object>(),
                trackingId = printJob.Id,
                source = "lpd_cloud_print",
            };

            // The three keys are sent only when settings were resolved; otherwise attributes goes
            // out as an empty object.
            if (cloudPrintAttributes != null)
            {
                body.attributes.Add("print.settings", cloudPrintAttributes.Settings);
                body.attributes.Add("print.settings_read_only", cloudPrintAttributes.ReadOnly);
                body.attributes.Add("print.settings_hidden", cloudPrintAttributes.Hidden);
            }


            // Newtonsoft writes the anonymous property names as they stand and writes a missing
            // device as null.
            StringContent httpContent = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            try
            {
                return await Request<CloudPrintJob>(GetToken(printJob), HttpMethod.Post, "print-jobs", httpContent);
            }
            catch (CustomException e)
            {
                // Matches the message Request sets for 410; any other CustomException, such as
                // unauthorized, is rethrown.
                if (e.Message == "gone")
                {
                    return CloudPrintJob.Deleted;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Reloads the cloud job by its id. ResolveCloudPrintJob only starts this when CloudJob is
        /// set; the check covers any other caller.
        /// </summary>
        private async Task<CloudPrintJob> GetCloudPrintJob(PrintJob printJob)
        {
            if (printJob.CloudJob == null)
            {
                throw new Exception("Cloud print job not loaded");
            }

            return await Request<CloudPrintJob>(GetToken(printJob), HttpMethod.Get, $"print-jobs/{printJob.CloudJob.Id}");
        }


        /// <summary>
        /// Returns the device only when one with that id belongs to the queue; an empty collection
        /// gives null. The JSON-LD Accept type asks for a reply read as a Hydra collection.
        /// </summary>
        public async Task<Device?> ResolveDeviceInQueue(PrintJob printJob, int deviceId, int queueId)
        {
            var query = await Request<HydraCollection<Device>>(GetToken(printJob), HttpMethod.Get, $"devices?id[]={deviceId}&queue.id={queueId}", null, contentType: "application/ld+json");
            return query.Member.FirstOrDefault();
        }

        public async Task<Queue> GetQueue(PrintJob printJob, int queueId)
        {
            return await Request<Queue>(GetToken(printJob), HttpMethod.Get, $"queues/{queueId}", null, contentType: "application/ld+json");
        }


        /// <summary>
        /// Posts the data file's leading lines as plain text to the parse endpoint itself (the url
        /// is empty) and returns the settings it answers with; the file is read synchronously
        /// before the request.
        /// </summary>
        public async Task<CloudPrintAttributes> GetPrintSettings(PrintJob printJob)
        {
            var header = GetHeader(_configService.GetDataFilePath(printJob));

            var contentText = string.Join("\n", header);
            return await Request<CloudPrintAttributes>(GetToken(printJob), HttpMethod.Post, "", new StringContent(contentText, Encoding.UTF8, "text/plain"), baseUrl: _configService.Config.ParseEndpoint);
        }

        /// <summary>
        /// Only errorMessage and errorCode are sent, to the legacy base URL; errorDebug is only
        /// logged, and token may be null.
        /// </summary>
        public async Task<Event?> CreateEvent(string errorMessage, ErrorCode errorCode, string? errorDebug = null, string? token = null)
        {
            _logger.LogInformation("Create event: {errorMessage} ({errorCode}) {errorDebug}", errorMessage, errorCode, errorDebug);
            var result = await Request<Event>(token, HttpMethod.Post, "events", JsonContent.Create(new { errorMessage, errorCode }), baseUrl: V1BaseUrl());
            _logger.LogDebug("Reported as event {eventId}", result.Id);
            return result;
        }

        private static IEnumerable<string> GetHeader(string path)
        {
            var list = new List<string>();
            using (var sw = new StreamReader(path))
            {
                while (true)
                {
                    var line = sw.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    if (line.StartsWith("@PJL ENTER LANGUAGE") && line.EndsWith("PCLXL"))
                    {
                        list.Add(line);
                        break;
                    }

                    if (line.Contains("%%EndSetup"))
                    {
                        list.Add(line);
                        break;
                    }

                    if (line.Contains("%PDF-"))
                    {
                        break;
                    }

                    list.Add(line);
                }

                sw.Close();

                return list;
            }
        }
    }
}
