/*
 * Uploads print jobs to a tus server and caps concurrent uploads with a semaphore sized from
 * configuration. Print finds the authenticated connection of the job's user and waits for a slot.
 * Under a lock on the job it claims the job by moving it from QUEUED to UPLOADING, then runs
 * Upload through Retry.Do with an exception filter. Upload builds the tus metadata, creates or
 * reuses an upload location, and polls the running upload to publish progress. Print maps the
 * final outcome to UPLOADED, CANCELED or FAILED with an error code, and PrintJobUpdated reports
 * these changes to subscribers.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using CloudModel = PrintServer.Cloud.Model;
using PrintServer.Tus;
using PrintServer.Services;
using PrintServer.IPP;
using PrintServer.Model;

namespace PrintServer.Cloud;

public class CloudPrintClient : ICloudPrintClient, IPrinter
{
    public event EventHandler<PrintJobEventArgs>? PrintJobUpdated;

    /// <summary>
    /// Does nothing when no handler is subscribed.
    /// </summary>
    void NotifyPrintJobUpdated(PrintJob printJob)
    {
        PrintJobUpdated?.Invoke(this, new PrintJobEventArgs(printJob));
    }



    public CloudPrintClient(ILogger<CloudPrintClient> logger, IConfigService configService, Socket.IConnectionManager connectionManager)
    {
        this._logger = logger;
        this._configService = configService;
        this._connectionManager = connectionManager;
        // The initial count is how many jobs can be between WaitAsync and Release at once; with
        // MaxParallelUploads of 2, a third Print call waits until one of the first two releases
        // its slot.
        semaphore = new SemaphoreSlim(this._configService.MaxParallelUploads);
    }



    private readonly SemaphoreSlim semaphore;
    private readonly ILogger<CloudPrintClient> _logger;
    private readonly IConfigService _configService;
    private readonly Socket.IConnectionManager _connectionManager;

    /// <summary>
    /// Runs one upload attempt, which Print may repeat through Retry.Do. It therefore clears the
    /// last error, keeps any earlier progress, and reuses a stored, unexpired tus location instead
    /// of creating a new one.
    /// </summary>
    private async Task Upload(PrintJob printJob, Socket.IConnection connection)
    {
        printJob.Error = null;

        if (printJob.Progress == null)
        {
            printJob.Progress = 0;
        }
        NotifyPrintJobUpdated(printJob);

        _logger.LogDebug("Upload print job {printJob} to {server}", printJob.Id, _configService.Config.TusioServer);

        // The client gets the connection's token, and its CancelSource is stored on the job so
        // that cancelling that source also ends the wait loop below.
        var client = _configService.ServiceProvider().GetService<ITusClient>()!;
        client.AccessToken = connection.Token.Token!;
        printJob.CancellationTokenSource = client.CancelSource;

        // Turns byte counts into a rounded percentage: 1500 of 4000 bytes is 37.5, which rounds to
        // 38. A total of zero or less is skipped because the decimal division would throw.
        void progressChanged(long bytesTransferred, long bytesTotal)
        {
            if (bytesTotal <= 0)
            {
                return;
            }

            printJob.Progress = (int)Math.Round(bytesTransferred / (decimal)bytesTotal * 100);
        }


        // Prepare upload
        _logger.LogDebug("Verify token of {UserId}", printJob.UserId);

        // The queue id is null when the job has no configuration; ippId and ippPrintMetadata are
        // added only when present, the metadata serialized as JSON.
        var metadata = new Dictionary<string, string>
        {
            { "trackingId", printJob.Id },
            { "queueId", printJob.PrintJobConfiguration?.Queue.Id.ToString() }
        };
        if (printJob.IppId.HasValue)
        {
            metadata.Add("ippId", printJob.IppId.Value.ToString());
        }

        if (printJob.IppPrintMetadata != null)
        {
            metadata.Add("ippPrintMetadata", JsonConvert.SerializeObject(printJob.IppPrintMetadata));
        }

        // A device id is sent only for PUSH queues that have a device set.
        if (printJob.PrintJobConfiguration?.Queue.Type == CloudModel.QueueType.PUSH
            && printJob.PrintJobConfiguration.Device != null)
        {
            metadata.Add("deviceId", printJob.PrintJobConfiguration.Device.Id.ToString());
        }

        var file = new FileInfo(_configService.GetDataFilePath(printJob));

        // A new location is created when none is stored or the stored one has expired; its expiry
        // is then set one local day ahead.
        if (string.IsNullOrEmpty(printJob.TusLocation) || printJob.TusLocationExpired())
        {
            printJob.TusLocation = await client.Create(
                _configService.Config.TusioServer!,
                file,
                metadata
            );
            printJob.TusLocationExpiresAt = DateTime.Now.AddDays(1);
            _logger.LogDebug("Created new location : " + printJob.TusLocation);
        }
        else
        {
            _logger.LogDebug("Found location, reusing it: " + printJob.TusLocation);
        }

        // The handler only updates Progress; notifications come from the polling loop below.
        client.Uploading += progressChanged;

        // Continue or start upload
        var task = client.Upload(
            printJob.TusLocation,
            file,
            _configService.UploadChunkSize
        );

        // Waits on the upload in 100 ms steps and notifies only when Progress differs from the
        // previous poll. Cancelling the job's token makes the wait throw
        // OperationCanceledException, which Print turns into CANCELED.
        int? lastProgress = null;

        while (!task.IsCompleted)
        {
            task.Wait(100, printJob.CancellationTokenSource.Token);
            if (printJob.Progress != lastProgress)
            {
                NotifyPrintJobUpdated(printJob);
            }

            lastProgress = printJob.Progress;
        }

        // Rethrows the inner exception of a faulted upload, so callers see the underlying error
        // instead of its wrapper.
        if (task.Exception != null)
        {
            throw task.Exception.InnerException!;
        }

        // Done

        printJob.Progress = 100;
        printJob.State = PrintJobState.UPLOADED;
        NotifyPrintJobUpdated(printJob);
        _logger.LogDebug("Print job " + printJob.Id + ": Upload completed");
    }

    /// <summary>
    /// Runs one job to its final state. Without an authenticated connection the job fails at once,
    /// before any upload slot is taken.
    /// </summary>
    public async Task Print(PrintJob printJob)
    {
        var connection = _connectionManager.GetAuthenticatedByUser(printJob.UserName, true);
        if (connection == null)
        {
            lock (printJob)
            {
                _logger.LogWarning("Cannot upload print job {id}, no active connection found", printJob.Id);
            }

            printJob.State = PrintJobState.FAILED;
            printJob.Error = new CustomException("upload_failed", ErrorCode.LPD_SERVER_UPLOAD_FAILED_NO_CONNECTION);
            printJob.Progress = 0;
            NotifyPrintJobUpdated(printJob);

            return;
        }

        lock (printJob)
        {
            _logger.LogDebug("Waiting for upload slot for print job {id} (state={state})", printJob.Id, printJob.State.ToString());
        }
        // taken turns true only when this call claims the job, and the finally block relies on it.
        await semaphore.WaitAsync();
        var taken = false;

        try
        {
            lock (printJob)
            {
                _logger.LogDebug("Upload slot granted");

                // While waiting the print job might have been configured
                // When there is an active configuration, then this print job will be
                // processed by that configuration, we should skip this

                if (printJob.State != PrintJobState.QUEUED)
                {
                    _logger.LogDebug("Skip print job {id} (state={state})", printJob.Id, printJob.State.ToString());
                    return;
                }

                printJob.State = PrintJobState.UPLOADING;
                taken = true;
            }

            // The filter unwraps one level of InnerException. It returns normally for 423, 425 and
            // 429, for 5xx statuses, and for web errors that carry no HTTP response; it rethrows
            // every other exception. For example, 503 falls to default, 404 matches the below-500
            // case and is rethrown, and 423 is taken by its own case first.
            await Retry.Do(
                () => Upload(printJob, connection),
                exception =>
                {
                    exception = exception.InnerException ?? exception;

                    if (exception is WebException webException)
                    {
                        if (webException.Response is HttpWebResponse response)
                        {
                            switch (response.StatusCode)
                            {
                                case HttpStatusCode.TooManyRequests: // 429 TooManyRequests
                                case (HttpStatusCode)425: // 425 TooEarly
                                case HttpStatusCode.Locked: // 423 Locked
                                    break;

                                // The constant cases above are checked first; every other status
                                // below 500 is rethrown.
                                case < HttpStatusCode.InternalServerError:
                                    throw exception;

                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        throw exception;
                    }
                },
                _logger,
                30,
                3
            );
        }
        catch (OperationCanceledException)
        {
            // A cancelled upload keeps its Progress and TusLocation.
            _logger.LogInformation("Print job " + printJob.Id + ": Upload canceled");
            printJob.State = PrintJobState.CANCELED;
            NotifyPrintJobUpdated(printJob);
        }
        catch (WebException exception)
        {
            _logger.LogError(exception, "Print job " + printJob.Id + ": Upload failed ");

            // Maps the final HTTP status to an error. 402 and 401 get their own codes. 404 and 422
            // also drop TusLocation and reset Progress, so the next Upload creates a new location.
            // Any other response is a generic upload failure, and a WebException without an HTTP
            // response counts as a lost connection.
            switch ((exception.Response as HttpWebResponse)?.StatusCode)
            {
                case HttpStatusCode.PaymentRequired:
                    printJob.State = PrintJobState.FAILED;
                    printJob.Error = new CustomException("license_required", ErrorCode.LPD_SERVER_UPLOAD_FAILED_LICENSE_REQUIRED, exception);
                    NotifyPrintJobUpdated(printJob);
                    break;

                case HttpStatusCode.Unauthorized:
                    printJob.State = PrintJobState.FAILED;
                    printJob.Error = new CustomException("unauthorized", ErrorCode.LPD_SERVER_UPLOAD_FAILED_UNAUTHORIZED, exception);
                    NotifyPrintJobUpdated(printJob);
                    break;

                case HttpStatusCode.NotFound: // 404
                case HttpStatusCode.UnprocessableEntity: // 422
                    // Delete invalid tus-urls
                    printJob.TusLocation = null;
                    printJob.Progress = 0;
                    printJob.State = PrintJobState.FAILED;
                    printJob.Error = new CustomException("upload_failed", ErrorCode.LPD_SERVER_UPLOAD_TUS_ERROR, exception);
                    NotifyPrintJobUpdated(printJob);
                    break;

                default:
                    if (exception.Response is HttpWebResponse)
                    {
                        printJob.State = PrintJobState.FAILED;
                        printJob.Error = new CustomException("upload_failed", ErrorCode.LPD_SERVER_UPLOAD_FAILED, exception);
                        NotifyPrintJobUpdated(printJob);
                    }
                    else
                    {
                        printJob.State = PrintJobState.FAILED;
                        printJob.Error = new CustomException("connection_error", ErrorCode.LPD_SERVER_UPLOAD_FAILED_NO_CONNECTION, exception);
                        NotifyPrintJobUpdated(printJob);
                    }

                    break;
            }
        }
        catch (Exception exception)
        {
            // Any exception not caught above ends the job as FAILED with a fatal-error code.
            _logger.LogCritical(exception, "Print job " + printJob.Id + ": Fatal error during upload");
            printJob.State = PrintJobState.FAILED;
            printJob.Error = new CustomException("upload_failed", ErrorCode.LPD_SERVER_UPLOAD_FATAL_ERROR, exception);
            NotifyPrintJobUpdated(printJob);
        }
        finally
        {
            // Runs on every path, including the early skip return, so the slot is always released;
            // a job this call uploaded no longer holds the finished client's cancel source.
            if (taken)
            {
                printJob.CancellationTokenSource = null;
            }
            semaphore.Release();
        }
    }
}
