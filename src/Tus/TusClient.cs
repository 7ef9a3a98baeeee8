using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using PrintServer.Cloud;
using PrintServer.Model;
using PrintServer.Services;
using PrintServer.Tus.Model;
using RestSharp;
using TusDotNetClient;

namespace PrintServer.Tus;

public class TusClient : ITusClient
{
    private readonly ILogger<TusClient> _logger;
    private readonly ICloudService _cloudService;
    private readonly IConfigService _configService;
    private bool _cancelled = false;
    
    public TusClient(ILogger<TusClient> logger, ICloudService cloudService, IConfigService configService) 
    {
        _logger = logger;
        _cloudService = cloudService;
        _configService = configService;
    }

    public async Task Upload(
        PrintJob job,
        string filename,
        CancellationTokenSource cancellationTokenSource,
        Action<int>? progressCallback = null,
        Action<Record>? recordCreatedCallback = null)
    {
        if (job.Token == null)
        {
            throw new CustomException("upload_failed_no_token", ErrorCode.LPD_SERVER_UPLOAD_FAILED_NO_TOKEN);
        }

        if (job.FileUrl == null)
        {
            throw new CustomException("upload_failed_no_fileurl", ErrorCode.LPD_SERVER_UPLOAD_FAILED_NO_FILEURL);
        }

        TusCreateResponse createResponse;
        try
        {
            if (job.ExistingRecord == null)
            {
                createResponse =
                    await _cloudService.TusCreate(filename, new FileInfo(filename).Length, job.FileUrl,
                        job.Token);
                job.ExistingRecord = createResponse.Record;
                _logger.LogDebug("Tuscreate response record: " + createResponse.Record?.ToJSONString(true));
                recordCreatedCallback?.Invoke(createResponse.Record!);
            }

            var url = job.ExistingRecord?.FileData?.TusURL!;

            await _cloudService.TusUploadFileChunk(url, filename, job.Token, progressCallback, cancellationTokenSource);
            _logger.LogDebug(_cancelled ? "Upload cancelled" : "Upload finished");
        }
        catch (RateLimitException)
        {
            // ignored
        }
        catch (Exception)
        {
            job.ExistingRecord = null;
            throw;
        }
    }
}
