/*
 * A client for tus resumable uploads: it creates, inspects, downloads, deletes and uploads
 * resources, with a proxy, access token and cancellation.
 */
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace PrintServer.Tus
{

  public interface ITusClient
  {

    CancellationTokenSource CancelSource { get; set; }

    string LocationHeader { get; set; }

    string AccessToken { get; set; }

    IWebProxy Proxy { get; set; }

    event TusClient.UploadingEvent Uploading;

    void Cancel();

    /// <summary>
    /// Create takes either a file or an explicit upload length.
    /// </summary>
    Task<string> Create(string URL, FileInfo file, System.Collections.Generic.Dictionary<string, string> metadata = null);

    Task<string> Create(string URL, long UploadLength, System.Collections.Generic.Dictionary<string, string> metadata = null);

    Task<bool> Delete(string URL);

    Task<TusHttpResponse> Download(string URL);

    Task<TusClient.TusServerInfo> GetServerInfo(string URL);

    Task<TusHttpResponse> Head(string URL);

    /// <summary>
    /// Upload reads a file or any Stream in chunks of chunkSize; IConfigService.UploadChunkSize is
    /// one int that fits this parameter.
    /// </summary>
    Task Upload(string URL, FileInfo file, int chunkSize);

    Task Upload(string URL, Stream fs, int chunkSize);
  }
}
