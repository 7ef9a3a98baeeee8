using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using PrintServer.Cloud;
using PrintServer.Model;
using PrintServer.Services;
using RestSharp;
using System.Net;
using System.Text;

namespace PrintServer.Tus;

public class TusClient : ITusClient
{
    private readonly ILogger<TusClient> _logger;
    private readonly ICloudService _cloudService;
    private readonly IConfigService _configService;
    /// <summary>
    /// This flag only changes the final log line of Upload.
    /// </summary>
    private bool _cancelled = false;
    
    public TusClient(ILogger<TusClient> logger, ICloudService cloudService, IConfigService configService) 
    {
        _logger = logger;
        _cloudService = cloudService;
        _configService = configService;
    }

    public delegate void UploadingEvent(long bytesTransferred, long bytesTotal);

    public event UploadingEvent? Uploading;

    /// <summary>
    /// Every request of this instance uses this source. After Cancel, all later requests are
    /// cancelled unless a new source is assigned.
    /// </summary>
    public CancellationTokenSource CancelSource { get; set; } = new();
    public string LocationHeader { get; set; } = null!;
    public string AccessToken { get; set; } = null!;
    public IWebProxy Proxy { get; set; } = null!;

    public void Cancel()
    {
        _cancelled = true;
        CancelSource.Cancel();
    }

    public Task<string> Create(string URL, FileInfo file, Dictionary<string, string>? metadata = null)
    {
        return Create(URL, file.Length, metadata);
    }

    /// <summary>
    /// POST to the upload endpoint; the answer's Location, made absolute, is the upload's URL.
    /// </summary>
    public async Task<string> Create(string URL, long UploadLength, Dictionary<string, string>? metadata = null)
    {
        var request = NewRequest(URL, "POST");
        // The length is in bytes, for example "1048576" for a 1 MiB file.
        request.Headers["Upload-Length"] = UploadLength.ToString();
        // For example, {filename: "a.pdf", x: null} gives "filename YS5wZGY=,x".
        if (metadata != null)
        {
            // key and base64 value pairs, a key alone where the value is null
            request.Headers["Upload-Metadata"] = string.Join(",", metadata.Select(pair =>
                pair.Value == null ? pair.Key : pair.Key + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value))));
        }
        var response = await Send(request);
        LocationHeader = new System.Uri(new System.Uri(URL), Header(response, "Location")).ToString();
        return LocationHeader;
    }

    public async Task<bool> Delete(string URL)
    {
        var response = await Send(NewRequest(URL, "DELETE"));
        // Only 204 counts as deleted, and any other success code returns false.
        return response.StatusCode == HttpStatusCode.NoContent;
    }

    public Task<TusHttpResponse> Download(string URL)
    {
        return Send(NewRequest(URL, "GET"));
    }

    public async Task<TusServerInfo> GetServerInfo(string URL)
    {
        var response = await Send(NewRequest(URL, "OPTIONS"));
        return new TusServerInfo
        {
            Version = Header(response, "Tus-Version")?.Split(',').FirstOrDefault() ?? "",
            SupportedVersions = Header(response, "Tus-Version")?.Split(',') ?? [],
            Extensions = Header(response, "Tus-Extension")?.Split(',') ?? [],
            MaxSize = long.TryParse(Header(response, "Tus-Max-Size"), out var maxSize) ? maxSize : 0,
        };
    }

    public Task<TusHttpResponse> Head(string URL)
    {
        return Send(NewRequest(URL, "HEAD"));
    }

    /// <summary>
    /// A cancelled upload ends Faulted with its OperationCanceledException, not Canceled, since
    /// CloudPrintClient takes a completed task without an exception for a finished upload.
    /// </summary>
    public Task Upload(string URL, FileInfo file, int chunkSize)
    {
        async Task UploadFile()
        {
            using var stream = file.OpenRead();
            await Upload(URL, stream, chunkSize);
        }
        // Only a Canceled outcome is turned into a fault. Success and other faults pass through
        // unchanged.
        return UploadFile().ContinueWith(task => task.IsCanceled ? Task.FromException(new OperationCanceledException(CancelSource.Token)) : task).Unwrap();
    }

    /// <summary>
    /// Asks the server for the offset it holds (HEAD), then sends the rest in PATCH requests of at
    /// most chunkSize bytes, raising Uploading with the bytes of the whole file sent so far.
    /// </summary>
    public async Task Upload(string URL, Stream fs, int chunkSize)
    {
        // Starting at the server's offset lets an interrupted upload resume. A missing
        // Upload-Offset header makes long.Parse throw.
        var offset = long.Parse(Header(await Head(URL), "Upload-Offset")!);
        var total = fs.Length;
        var buffer = new byte[chunkSize];
        _logger.LogDebug("Upload {url} from offset {offset} of {total}", URL, offset, total);
        while (offset < total)
        {
            // Cancellation is checked once per chunk. A request already in flight is stopped
            // through its own token.
            CancelSource.Token.ThrowIfCancellationRequested();
            // Each round seeks to the offset the server last reported, not to the previous offset
            // plus the bytes read.
            fs.Seek(offset, SeekOrigin.Begin);
            var read = await fs.ReadAsync(buffer, 0, chunkSize);
            var request = NewRequest(URL, "PATCH");
            request.Headers["Upload-Offset"] = offset.ToString();
            request.Headers["Content-Type"] = "application/offset+octet-stream";
            // The last chunk is shorter. A total of 10 with chunkSize 4 is sent as 4, 4 and 2
            // bytes.
            request.BodyBytes = buffer[..read];
            // Each handler captures its own chunk's start, so 3 bytes into the second 4-byte chunk
            // reports 7 of 10.
            var chunkOffset = offset;
            request.Uploading += (bytesTransferred, _) => Uploading?.Invoke(chunkOffset + bytesTransferred, total);
            offset = long.Parse(Header(await Send(request), "Upload-Offset")!);
        }
        _logger.LogDebug(_cancelled ? "Upload cancelled" : "Upload finished");
    }

    private TusHttpRequest NewRequest(string url, string method)
    {
        var request = new TusHttpRequest(url, method, CancelSource.Token);
        request.Headers["Tus-Resumable"] = "1.0.0";
        // The token is read when a request is built, so a change affects later requests only.
        request.Headers["Authorization"] = "Bearer " + AccessToken;
        return request;
    }

    /// <summary>
    /// Runs the request off the caller's thread, since TusHttpClient waits for the answer.
    /// Failures are WebExceptions, with the HttpWebResponse where the server answered.
    /// </summary>
    private async Task<TusHttpResponse> Send(TusHttpRequest request)
    {
        try
        {
            // If the token is already cancelled, the task is canceled without sending the request.
            return await Task.Run(() => new TusHttpClient(_logger) { Proxy = Proxy }.PerformRequest(request), request.cancelToken);
        }
        catch (WebException e) when (e.Response == null)
        {
            // CloudPrintClient looks at the inner exception first, so a request that got no answer
            // fails with a WebException of its own.
            throw new WebException(e.Message, e.Status);
        }
    }

    private static string? Header(TusHttpResponse response, string name)
    {
        // Names are compared ignoring case, the first match wins, and the result is null when the
        // header is absent.
        return response.Headers.FirstOrDefault(header => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    public class TusServerInfo
    {
        public string Version { get; set; } = "";
        public string[] SupportedVersions { get; set; } = [];
        public string[] Extensions { get; set; } = [];
        public long MaxSize { get; set; }
    }
}
