/*
 * Sends one HTTP request described by a TusHttpRequest through HttpWebRequest, streaming the body
 * out and the response in through fixed-size buffers. After each chunk, progress goes to the
 * request object through FireUploading and FireDownloading, and its cancellation token is checked.
 * Body, status and headers come back in a TusHttpResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using System.IO;

namespace PrintServer.Tus
{
    public class TusHttpClient
    {
        private readonly ILogger _logger;
        public IWebProxy Proxy { get; set; }

        public TusHttpClient(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<TusHttpResponse> PerformRequest(TusHttpRequest req, int bufferSize = 16384)
        {
            // BodyBytes must be non-null. An empty array opens no request stream, though
            // ContentLength is still set to 0.
            MemoryStream instream = new MemoryStream(req.BodyBytes);
            HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(req.URL);
            request.AutomaticDecompression = DecompressionMethods.GZip;
            request.Method = req.Method;
            request.KeepAlive = false;
            if (Proxy != null)
            {
                request.Proxy = Proxy;
            }
            try
            {
                request.ServicePoint.Expect100Continue = false;
            }
            catch (PlatformNotSupportedException)
            {
                //If this method is not supported it doesn't matter. ASP.NET CORE don't support this setting
            }
            // Reports zero progress before any bytes move, so listeners see the upload start even
            // for an empty body.
            req.FireUploading(0, 0);
            byte[] buffer = new byte[bufferSize];
            long contentlength = 0L;
            int bytesread = 0;
            long totalbyteswritten = 0L;
            if (instream.Length > 0)
            {
                contentlength = instream.Length;
            }
            // Unbuffered writes need ContentLength fixed before GetRequestStream. A Content-Length
            // header below overrides the body length, so it has to match the bytes actually sent.
            request.AllowWriteStreamBuffering = false;
            request.ContentLength = instream.Length;
            request.UserAgent = Info.GetUserAgent();
            request.Timeout = -1;
            foreach (KeyValuePair<string, string> pair in req.Headers)
            {
                // Content-Length and Content-Type go through typed properties because
                // HttpWebRequest rejects them as restricted headers. Other headers are added as
                // given, and adding a key twice combines the values.
                switch (pair.Key)
                {
                    case "Content-Length":
                        request.ContentLength = long.Parse(pair.Value);
                        break;
                    case "Content-Type":
                        request.ContentType = pair.Value;
                        break;
                    default:
                        request.Headers.Add(pair.Key, pair.Value);
                        break;
                }
            }
            if (req.BodyBytes.Length > 0)
            {
                using (Stream requestStream = request.GetRequestStream())
                {
                    instream.Seek(0, SeekOrigin.Begin);
                    bytesread = await instream.ReadAsync(buffer, 0, buffer.Length);
                    while (bytesread > 0)
                    {
                        // Progress is reported before each chunk is written, with the body length
                        // as the total. For example, a 40000-byte body with the default 16384
                        // buffer reports 16384, 32768, then 40000.
                        totalbyteswritten += bytesread;
                        req.FireUploading(totalbyteswritten, contentlength);
                        await requestStream.WriteAsync(buffer, 0, bytesread);
                        bytesread = await instream.ReadAsync(buffer, 0, buffer.Length);
                        // Checked only after a chunk, so the first chunk is sent even if the token
                        // is already cancelled. Cancelling throws OperationCanceledException, and
                        // the response is then never read.
                        req.cancelToken.ThrowIfCancellationRequested();
                    }
                }
            }
            req.FireDownloading(0, 0);
            // GetResponse is synchronous. For HttpWebRequest it throws WebException on error
            // status codes, so those reach the caller as exceptions rather than in StatusCode.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            byte[] responsebytes;
            using (Stream responseStream = response.GetResponseStream())
            {
                // This is -1 when the server sends no length, so download totals can be -1. The
                // read buffer is 16384 bytes whatever bufferSize says.
                contentlength = response.ContentLength;
                buffer = new byte[16384];
                MemoryStream outstream = new MemoryStream();
                int bytesRead = 0;
                long totalbytesread = 0L;
                bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length);
                while (bytesRead > 0)
                {
                    totalbytesread += bytesRead;
                    req.FireDownloading(totalbytesread, contentlength);
                    await outstream.WriteAsync(buffer, 0, bytesRead);
                    bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length);
                    req.cancelToken.ThrowIfCancellationRequested();
                }
                responsebytes = outstream.ToArray();
            }
            TusHttpResponse output = new TusHttpResponse();
            output.ResponseBytes = responsebytes;
            output.StatusCode = response.StatusCode;
            // A header with several values arrives as one comma-joined string per key.
            foreach (string key in response.Headers.Keys)
            {
                output.Headers[key] = response.Headers[key];
            }
            return output;
        }
    }

    public class TusHttpResponse
    {
        /// <summary>
        /// Gets or sets the response bytes.
        /// </summary>
        public byte[] ResponseBytes { get; set; }

        /// <summary>
        /// Gets the response string based on UTF8 conversion from the ResponseBytes.
        /// </summary>
        public string ResponseString
        {
            get
            {
                // Throws if ResponseBytes is null, as it is on a freshly constructed instance.
                return Encoding.UTF8.GetString(ResponseBytes);
            }
        }

        /// <summary>
        /// Gets or sets the HTTP status code.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the headers.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TusHttpResponse"/> class.
        /// </summary>
        public TusHttpResponse()
        {
            Headers = new Dictionary<string, string>();
        }
    }
}
