namespace PrintServer.Tus
{
    /// <summary>
    /// One request for TusHttpClient: its URL, method, headers and body, with progress events that
    /// the client raises while it sends the body and reads the answer.
    /// </summary>
    public class TusHttpRequest
    {
        public delegate void ProgressEvent(long bytesTransferred, long bytesTotal);

        public event ProgressEvent? Uploading;
        public event ProgressEvent? Downloading;

        public string URL { get; set; }
        public string Method { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new();
        public byte[] BodyBytes { get; set; } = [];
        public CancellationToken cancelToken { get; set; }

        public TusHttpRequest(string url, string method, CancellationToken cancelToken)
        {
            URL = url;
            Method = method;
            this.cancelToken = cancelToken;
        }

        public void FireUploading(long bytesTransferred, long bytesTotal) => Uploading?.Invoke(bytesTransferred, bytesTotal);

        public void FireDownloading(long bytesTransferred, long bytesTotal) => Downloading?.Invoke(bytesTransferred, bytesTotal);
    }
}
