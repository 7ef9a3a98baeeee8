/*
 * Tracks each user's print jobs and moves every job through its states by routing it to a local
 * printer over IPP, to the cloud, or to both. Each change goes through NotifyPrintJobUpdated,
 * which saves the job and raises PrintJobUpdated; OnPrintJobUpdated listens to that event and
 * decides the next step from the job's state. Updates from the cloud print client and the IPP
 * service are forwarded into the same path. A single background worker takes queued jobs in Id
 * order and prints them one at a time. The cloud service records the job's progress and results,
 * and the user's authenticated socket connection receives each updated job.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using PrintServer.Socket;
using PrintServer.Socket.Model;
using PrintServer.Model;
using PrintServer.Cloud;
using PrintServer.Cloud.Model;
using PrintServer.IPP;
using PrintServer.IPP.Exceptions;
using System.Dynamic;

namespace PrintServer.Services
{
    public class PrintJobService : IPrintJobService
    {
        private readonly ILogger<PrintJobService> _logger;
        private readonly IConfigService _configService;
        private readonly IConnectionManager _connectionManager;
        private readonly ICloudPrintClient _cloudPrintClient;
        private readonly IPrintSettingsService _printSettingsService;
        private readonly IIppPrintService _ippPrintService;
        private readonly ICloudService _cloudService;
        /// <summary>
        /// Holds the running sync started by SyncPrintJobs and is reset to null when it ends, so
        /// only one sync runs at a time; it is read and written under _lock.
        /// </summary>
        private Task? _syncPrintJobsTask = null;
        /// <summary>
        /// Milliseconds the print worker waits before it takes its first job, so jobs enqueued
        /// within that window are printed in Id order instead of arrival order.
        /// </summary>
        public static readonly int DEBOUNCE_TIME = 500;
        /// <summary>
        /// The running PrintQueue worker, or null when none runs; it is read and set under the
        /// printQueue lock.
        /// </summary>
        private Task? printTask;
        /// <summary>
        /// Per-user cache of jobs keyed by user id; an entry exists only after InitUser has loaded
        /// that user's saved jobs, and each set orders jobs by Id, ordinally.
        /// </summary>
        private readonly ConcurrentDictionary<int, SortedSet<PrintJob>> printJobsByUser = [];
        private readonly Object _lock = new();

        /// <summary>
        /// Jobs waiting for the worker, ordered by Id with ordinal comparison, so Min is the
        /// smallest Id rather than the oldest job: "10" is taken before "9". A job whose Id is
        /// already queued is not added a second time.
        /// </summary>
        private SortedSet<PrintJob> printQueue = new SortedSet<PrintJob>(Comparer<PrintJob>.Create((a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal)));

        public PrintJobService(
            ILogger<PrintJobService> logger,
            IConfigService configService,
            IConnectionManager connectionManager,
            ICloudPrintClient cloudPrintClient,
            IIppPrintService ippPrintService,
            IPrintSettingsService printSettingsService,
            ICloudService cloudService)
        {
            _logger = logger;
            _configService = configService;
            _connectionManager = connectionManager;
            _cloudPrintClient = cloudPrintClient;
            _ippPrintService = ippPrintService;
            _printSettingsService = printSettingsService;
            _cloudService = cloudService;

            // Updates from the cloud print client and the IPP service are sent through
            // NotifyPrintJobUpdated, so they are saved and dispatched just like local changes.
            _cloudPrintClient.PrintJobUpdated += (object? _, PrintJobEventArgs args) =>
            {
                NotifyPrintJobUpdated(args.PrintJob);
            };

            _ippPrintService.PrintJobUpdated += (object? _, PrintJobEventArgs args) =>
            {
                NotifyPrintJobUpdated(args.PrintJob);
            };

            // The service handles its own event, so every NotifyPrintJobUpdated call runs
            // OnPrintJobUpdated synchronously, and any nested call inside the handler runs it
            // again.
            this.PrintJobUpdated += OnPrintJobUpdated;
        }

        public void NotifyCloud(
            PrintJob printJob,
            CloudPrintJobEvent @event,
            String? message = null,
            int? progress = null,
            Dictionary<string, object?>? attributes = null
        ) {
            // The cloud call is not awaited: the caller goes on at once, and a failure is only
            // logged as a warning.
            _cloudService.HandleEvent(printJob, @event, message, progress, attributes).ContinueWith((task) =>
            {
                if (task.IsFaulted) {
                    _logger.LogWarning("Could not notify cloud of '{event}' event for print job {id}: {message}", @event, printJob.Id, task.Exception?.Message);
                }
            });
        }

        private static void InitRouting(PrintJob printJob)
        {
            // Any missing link in the chain leaves the job's Routing unchanged. CLOUD maps to
            // Cloud, and every other queue routing (LOCAL or HYBRID) maps to Local.
            var routing = printJob?.PrintJobConfiguration?.Queue?.Routing;
            if (routing != null) {
                printJob!.Routing = routing == QueueRouting.CLOUD
                    ? PrintJobRouting.Cloud
                    : PrintJobRouting.Local;
            }
        }

        /// <summary>
        /// Decides what happens next from the job's new state; several branches change the state
        /// and call NotifyPrintJobUpdated again, which re-enters this method before the outer call
        /// finishes.
        /// </summary>
        private void OnPrintJobUpdated(object? sender, PrintJobEventArgs e)
        {
            var printJob = e.PrintJob;
            InitRouting(printJob);

            _logger.LogInformation(
                "Print job {id}: {state} (progress={progress}, delete={markedForDelete}, user={userId})",
                printJob.Id, printJob.State.ToString(), printJob.Progress, printJob.MarkedForDelete, printJob.UserId);

            switch (printJob.State)
            {
                // A cancel that is not a delete returns the job to QUEUED only in memory; it is
                // neither saved nor dispatched again here, but the final NotifyUser still sends
                // it.
                case PrintJobState.CANCELED:
                    if (printJob.MarkedForDelete) {
                        Delete(printJob, true);
                    } else {
                        printJob.State = PrintJobState.QUEUED;
                    }
                    break;

                case PrintJobState.QUEUED:
                    // A queued job with no user id has no authenticated owner: its files are
                    // removed, it is marked DELETED without being saved, and each connection under
                    // that user name gets an authentication_required error. Each send starts
                    // without being awaited.
                    if (printJob.UserId == null)
                    {
                        Cleanup(printJob);
                        printJob.State = PrintJobState.DELETED;
                        _logger.LogDebug("No valid connection, reject print job");
                        _connectionManager
                            .GetByUser(printJob.UserName)
                            .ForEach(async conn =>
                            {
                                await conn.Send(new Socket.Model.Message<CustomException>(
                                    "errors",
                                    new CustomException(
                                        "authentication_required", ErrorCode.LPD_SERVER_AUTHORIZATION_REQUIRED
                                    )
                                ));
                            });
                        break;
                    }

                    // Turns a pending cancel into CANCELED and dispatches it again; the nested
                    // call then deletes the job or puts it back to QUEUED.
                    if (printJob.MarkedForCancel) {
                        printJob.State = PrintJobState.CANCELED;
                        printJob.MarkedForCancel = false;
                        this.NotifyPrintJobUpdated(printJob);
                        break;
                    }

                    // With no configuration the job cannot be routed, so the user's authenticated
                    // connection, if any, is asked to configure it, and the job stays QUEUED.
                    if (printJob.PrintJobConfiguration == null) {
                        var conn = _connectionManager.GetAuthenticatedByUser(printJob.UserName!);
                        conn?.Send(new Socket.Model.Message<PrintJob>("configure", printJob));
                        break;
                    }
                    // A job that already has a cloud job is enqueued only if that cloud queue is a
                    // PUSH queue or routes through the cloud; other pull jobs stay queued here and
                    // are printed through ContinueLocalPullPrint.
                    if (
                        printJob.CloudJob != null &&
                        printJob.CloudJob.Queue is not (
                        { Type: QueueType.PUSH } or
                        { Routing: QueueRouting.CLOUD })
                    ) break;

                    Enqueue(printJob); // print job will be printed from main thread
                    break;

                case PrintJobState.FAILED:
                    // Only tracked jobs report errors to the cloud; a failed job marked for delete
                    // is then removed, and the cloud is told of the delete too.
                    if (printJob.IsTracked && printJob.Error != null) {
                        NotifyCloud(printJob, CloudPrintJobEvent.Error, printJob.Error.Message);
                    }
                    if (printJob.MarkedForDelete) {
                        Delete(printJob, true);
                    }
                    break;

                case PrintJobState.UPLOADING:
                case PrintJobState.TRANSMITTING:
                    // Progress goes to the cloud for tracked jobs that have a value, except that a
                    // locally routed job at 100 is skipped, because TRANSMITTED sends 100 with its
                    // success event; a cloud-routed job at 100 is still sent.
                    if (printJob.IsTracked && printJob.Progress.HasValue && (
                        printJob.Routing == PrintJobRouting.Cloud ||
                        printJob.Progress != 100
                    ))
                    {
                        _cloudService.UpdateProgress(printJob).ContinueWith(task => {
                            if (task.IsFaulted) {
                                _logger.LogWarning(task.Exception, "Could not notify progress of print job {id}", printJob.Id);
                            }
                        });
                    }
                    break;

                case PrintJobState.DELETED:
                    Cleanup(printJob);
                    break;

                case PrintJobState.TRANSMITTED:
                    // The cloud gets the printer-side ids with the success event, so it can match
                    // the job to the device's own job.
                    NotifyCloud(
                        printJob,
                        CloudPrintJobEvent.TransmitSuccess,
                        "Successfully transmitted",
                        100,
                        new Dictionary<string, object?>{
                            { "nativeJobId", printJob.NativeJobId },
                            { "driverJobId", printJob.DriverJobId }
                        }
                    );

                    Thread.Sleep(1);
                    if (printJob.CloudJobLoading != null) {
                        NotifyUser(printJob);
                    }

                    // For tracked PUSH jobs, the local copy is deleted, without a cloud event,
                    // only when the cloud job's device background state is neither Online nor
                    // Offline, null included. Online or Offline devices keep it. Exceptions from
                    // reading AwaitCloudJob are logged and the job stays.
                    if (printJob.IsTracked && printJob.PrintJobConfiguration?.Queue.Type == QueueType.PUSH) {
                        try {
                            var cloudJob = printJob.AwaitCloudJob;
                            if (cloudJob?.Device?.State?.Bg != DeviceStateEnum.Online) {
                                if (cloudJob?.Device?.State?.Bg != DeviceStateEnum.Offline) {
                                    Delete(printJob, false);
                                }

                            }
                        } catch (Exception exception) {
                            _logger.LogError("Could not notify transmitted state of print job {id}: {message}", printJob.Id, exception.Message);
                        }
                    }
                    break;

                case PrintJobState.UPLOADED:
                    // Once the cloud holds the file, the local spool copy is no longer needed.
                    // Delete does not notify the cloud here, because the cloud owns the job. The
                    // user is told of the upload before the job turns DELETED.
                    NotifyUser(printJob);
                    Delete(printJob, false);
                    break;
            }

            // Runs for every dispatch, including nested ones, so the user's connection may get the
            // same job several times during one update.
            NotifyUser(printJob);
        }

        public Task SyncPrintJobs(int userId)
        {
            // The check and the start happen under the same lock, so two concurrent callers cannot
            // both start a sync; the second gets an InvalidOperationException instead of waiting.
            lock (_lock)
            {
                if (_syncPrintJobsTask != null)
                {
                    throw new InvalidOperationException("A sync print jobs task is already running.");
                }
                _syncPrintJobsTask = _SyncPrintJobs(userId);
                // Clears the field when the sync ends, whether it succeeds or fails, so the next
                // call can start a new sync.
                _syncPrintJobsTask.ContinueWith(_ =>
                {
                    lock (_lock)
                    {
                        _syncPrintJobsTask = null;
                    }
                }, TaskScheduler.Default);
                return _syncPrintJobsTask;
            }
        }

        private async Task _SyncPrintJobs(int userId)
        {
            // GetPrintJobsByUser returns a copy, so Delete and Cleanup can remove jobs from the
            // user's set while this loop runs.
            var printJobs = GetPrintJobsByUser(userId);
            
            foreach (var printJob in printJobs)
            {
                // A spooling job with no cancellation source has nothing receiving its data, so it
                // is deleted locally without a cloud event.
                if (printJob.State == PrintJobState.SPOOLING)
                {
                    if (printJob.CancellationTokenSource == null) {
                        Delete(printJob, false);
                    }
                }
                else if (printJob.State == PrintJobState.QUEUED && printJob.PrintJobConfiguration == null)
                {
                    // Dispatching again sends the user the configure request once more.
                    NotifyPrintJobUpdated(printJob);
                }
                else
                {
                    // Every other job is compared with its cloud copy. Deleted in the cloud means
                    // local delete, and Queued means a reset. A transmitted job that finished is
                    // deleted, and one in error is retried. A failed job is put back to QUEUED so
                    // the dispatch enqueues it again.
                    await _cloudService.ResolveCloudPrintJob(printJob);
                    var cloudJob = printJob.CloudJob!;
                    if (cloudJob.State == CloudPrintJobState.Deleted)
                    {
                        Delete(printJob, false);
                    }
                    else if (cloudJob.State == CloudPrintJobState.Queued)
                    {
                        Reset(printJob);
                    }
                    else
                    {
                        if (printJob.State == PrintJobState.TRANSMITTED)
                        {
                            if (cloudJob.State == CloudPrintJobState.Error)
                            {
                                printJob.State = PrintJobState.QUEUED;
                            }
                            if (cloudJob.State == CloudPrintJobState.Finished)
                            {
                                Delete(printJob, false);
                                continue;
                            }
                        }
                        if (printJob.State == PrintJobState.FAILED) {
                            printJob.State = PrintJobState.QUEUED;
                        }
                        NotifyPrintJobUpdated(printJob);
                    }
                }
            }
        }

        public void HandleError(PrintJob printJob, Exception exception)
        {
            // A fault coming through Task.Wait or from a ContinueWith arrives wrapped. Flattening
            // and unwrapping a single inner exception keeps a CustomException's own code. An
            // aggregate of two or more stays wrapped and becomes fatal_error.
            if (exception is AggregateException aggEx) {
                aggEx = aggEx.Flatten();
                if (aggEx.InnerExceptions.Count == 1) {
                    exception = aggEx.InnerExceptions[0];
                }
            }
            printJob.State = PrintJobState.FAILED;

            // Only CustomException errors reach the user as they are; any other exception is
            // logged as critical and replaced by a generic fatal_error, so its details stay in the
            // log.
            if (exception is CustomException customEx)
            {
                _logger.LogError("Error during print: {message} ({code})", customEx.Message, customEx.Code);
                printJob.Error = customEx;
            }
            else
            {
                _logger.LogCritical(exception, "Error during print");
                printJob.Error = new CustomException("fatal_error", ErrorCode.LPD_SERVER_FATAL_DURING_PRINT);
            }

            // Dispatches the FAILED state, which reports the error to the cloud for tracked jobs
            // and deletes the job if it is marked for delete.
            NotifyPrintJobUpdated(printJob);
            return;
        }

        /// <summary>
        /// Prints a pull job on a device chosen in the cloud. The Transmit event is awaited first,
        /// then the cloud job's device becomes the job's device. An IPP check failure marks the job
        /// FAILED only for LOCAL routing; HYBRID falls back to uploading.
        /// </summary>
        public async Task ContinueLocalPullPrint(PrintJob printJob)
        {
            await _cloudService.ResolveCloudPrintJob(printJob);
            await _cloudService.HandleEvent(printJob, CloudPrintJobEvent.Transmit, "Start IPP job");
            var cloudJob = printJob.CloudJob!;
            printJob.PrintJobConfiguration!.Device = cloudJob.Device;
            NotifyPrintJobUpdated(printJob);

            var routing = printJob.PrintJobConfiguration.Queue.Routing;
            if (await ValidateIppConnectivity(printJob, routing == QueueRouting.LOCAL))
            {
                await _ippPrintService.Print(printJob);
            }
            else if (routing == QueueRouting.HYBRID)
            {
                await UploadToCloud(printJob);
            }
        }

        private void Enqueue(PrintJob printJob) {
            // The same lock guards the queue and printTask, and PrintQueue clears printTask under
            // it, so a finished worker is always noticed and replaced.
            lock (printQueue) {
                _logger.LogDebug("Enqueue print job {id}, ({count})", printJob.Id, printQueue.Count);
                printQueue.Add(printJob);
                if (printTask == null || printTask.IsCompleted) {
                    printTask = Task.Run(() => {
                        return PrintQueue();
                    });
                }
            }
        }

        private async Task PrintQueue()
        {
            // Thread.Sleep blocks the pool thread for the debounce window instead of yielding.
            Thread.Sleep(DEBOUNCE_TIME);
            while (true) {
                PrintJob printJob;
                lock (printQueue) {
                    // The loop ends under the lock that Enqueue takes, so a job enqueued meanwhile
                    // either is taken here or starts a new loop.
                    if (printQueue.Count == 0) {
                        printTask = null;
                        return;
                    }
                    printJob = printQueue.Min;
                    printQueue.Remove(printJob);

                    _logger.LogDebug("Start print job {id} ({count})", printJob.Id, printQueue.Count);
                }
                try
                {
                    // Jobs are awaited one after another, so at most one print runs at a time; a
                    // failure marks only that job FAILED and the loop goes on with the next.
                    await Print(printJob);
                }
                catch (Exception e)
                {
                    HandleError(printJob, e);
                }
            }
        }

        private async Task Print(PrintJob printJob)
        {
            // Requires a configuration; the dispatcher enqueues only configured jobs.
            var queue = printJob.PrintJobConfiguration!.Queue;
            var routing = queue.Routing;

            switch (queue)
            {
                // PULL with LOCAL or HYBRID routing only registers the job in the cloud so a
                // device can be chosen later; PULL with CLOUD routing uploads the file.
                case { Type: QueueType.PULL }:
                    switch (routing)
                    {
                        case QueueRouting.LOCAL or QueueRouting.HYBRID:
                            await CreateProxyInCloud(printJob);
                            break;
                        default:
                            await UploadToCloud(printJob);
                            break;
                    }
                    break;

                case { Type: QueueType.PUSH }:
                    switch (routing)
                    {
                        case QueueRouting.CLOUD:
                            await UploadToCloud(printJob);
                            break;
                        default:
                            // The cloud proxy is created in the background, so IPP validation does
                            // not wait for it.
                            TryCreateProxyInCloud(printJob);

                            // Counts as active when the device's background state is Online or
                            // Offline; a null or other state is not active.
                            var isActiveDevice = printJob.PrintJobConfiguration!.Device?.State?.Bg == DeviceStateEnum.Online ||
                                                printJob.PrintJobConfiguration!.Device?.State?.Bg == DeviceStateEnum.Offline;

                            // A failed IPP check marks the job FAILED itself when routing is LOCAL
                            // or the device is inactive. Only HYBRID with an active device stays
                            // unmarked and falls back to the cloud. HYBRID with an inactive device
                            // then also throws hybrid_print_failed, which HandleError records as
                            // the job's error.
                            if (await ValidateIppConnectivity(printJob, routing == QueueRouting.LOCAL || !isActiveDevice))
                            {
                                await TransmitViaIpp(printJob);
                            }
                            else
                            {
                                if (routing == QueueRouting.HYBRID)
                                {
                                    if (isActiveDevice)
                                    {
                                        _logger.LogWarning("Fallback to Cloud Push Print");
                                        await UploadToCloud(printJob);
                                    }
                                    else
                                    {
                                        throw new CustomException("hybrid_print_failed", ErrorCode.LPD_SERVER_HYBRID_PRINT_ERROR);
                                    }
                                }
                            }
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false rather than throwing when validation fails. With setErrorState the job is
        /// marked FAILED and dispatched: an IppValidateException keeps its message as the error
        /// text, and any other exception becomes ipp_print_failed.
        /// </summary>
        private async Task<bool> ValidateIppConnectivity(PrintJob printJob, bool setErrorState = false)
        {
            try
            {
                await _ippPrintService.ValidateIppEndpointOfPrintJob(printJob);
                return true;
            }
            catch (Exception e)
            {
                if (e is IppValidateException) {
                    _logger.LogWarning(e.Message);
                } else {
                    _logger.LogError(e, "Could not validate IPP connectivity");
                }
                if (setErrorState)
                {
                    if (e is IppValidateException) {
                        printJob.State = PrintJobState.FAILED;
                        printJob.Error = new CustomException(e.Message, ErrorCode.LPD_SERVER_IPP_CLIENT_ERROR);
                    } else {
                        printJob.State = PrintJobState.FAILED;
                        printJob.Error = new CustomException("ipp_print_failed", ErrorCode.LPD_SERVER_IPP_CLIENT_ERROR);
                    }
                    NotifyPrintJobUpdated(printJob);
                }
                return false;
            }
        }

        /// <summary>
        /// First makes sure the cloud job is current: it awaits a creation already under way,
        /// creates one if there is none, or resolves the existing one again.
        /// </summary>
        public async Task UploadToCloud(PrintJob printJob) {
            if (printJob.CloudJobLoading != null) {
                await printJob.CloudJobLoading;
            } else if (printJob.CloudJob == null) {
                await CreateProxyInCloud(printJob);
            } else {
                await _cloudService.ResolveCloudPrintJob(printJob);
            }

            // When the cloud job already routes through the cloud and the local job is still
            // QUEUED, it is only marked UPLOADED and the client upload is skipped; the UPLOADED
            // branch then deletes the local copy.
            if (printJob.State == PrintJobState.QUEUED && printJob.CloudJob?.Routing == PrintJobRouting.Cloud) {
                printJob.State = PrintJobState.UPLOADED;
                NotifyPrintJobUpdated(printJob);
                return;
            }

            // RouteThroughCloud is sent only when the cloud is not already receiving the file, so
            // a repeated fallback does not send the event twice.
            if (printJob.CloudJob?.State != CloudPrintJobState.Uploading) {
                await _cloudService.HandleEvent(printJob, CloudPrintJobEvent.RouteThroughCloud, "Fallback to cloud");
            }

            await _cloudPrintClient.Print(printJob);
        }

        private async Task TransmitViaIpp(PrintJob printJob)
        {
            // An untracked job gets its cloud proxy created in the background. A tracked job gets
            // a Transmit event unless a cloud job creation is still under way; in both cases IPP
            // printing starts without waiting.
            if (!printJob.IsTracked) {
                TryCreateProxyInCloud(printJob);
            } else if (printJob.CloudJobLoading == null) {
                NotifyCloud(printJob, CloudPrintJobEvent.Transmit, "Start IPP job");
            }
            await _ippPrintService.Print(printJob);
        }

        private async Task<CloudPrintJob> CreateProxyInCloud(PrintJob printJob)
        {
            // The settings are built before the cloud job is resolved and go with the call,
            // together with the flag true.
            var printSettings = await GetPrintSettings(printJob);
            return await _cloudService.ResolveCloudPrintJob(printJob, true, printSettings);
        }

        private async Task<CloudPrintAttributes> GetPrintSettings(PrintJob printJob) {
            // Jobs that carry an IdInClient are resolved with empty attributes, and no settings
            // are sent.
            if (printJob.IdInClient != null)
            {
                return new CloudPrintAttributes();
            }
            // Settings from the IPP request are converted, limited by the queue's print policy if
            // it has one, and turned into a plain dictionary with a JSON round trip. Read-only
            // names become a map to true: ReadOnly ["duplex"] gives {"duplex": true}. Without IPP
            // settings the cloud service supplies them.
            if (printJob.IppPrintMetadata?.PrintSettings != null)
            {
                var settings = new CloudPrintAttributes();
                var printSettings = _printSettingsService.Transpose(printJob.IppPrintMetadata?.PrintSettings!);
                var policy = printJob.PrintJobConfiguration?.Queue.PrintPolicy;
                if (policy != null) {
                    printSettings = _printSettingsService.ApplyPolicy(printSettings, policy);
                }
                var json = JsonConvert.SerializeObject(printSettings);
                settings.Settings = JsonConvert.DeserializeObject<Dictionary<string, object?>>(json)!;

                var readOnly = new Dictionary<string, bool>();
                foreach (var key in printSettings.ReadOnly) {
                    readOnly[key] = true;
                }
                settings.ReadOnly = readOnly;
                return settings;
            } else {
                return await _cloudService.GetPrintSettings(printJob);
            }
        }

        private void TryCreateProxyInCloud(PrintJob printJob)
        {
            // A cloud job creation already under way is not started a second time.
            if (printJob.CloudJobLoading != null)
            {
                return;
            }

            // Not awaited; a failed creation is only logged, and the job goes on without a cloud
            // copy.
            CreateProxyInCloud(printJob).ContinueWith(task => {
                if (task.IsFaulted)
                {
                    _logger.LogError("Could not notify cloud of print job {id}: {message}", printJob.Id, task.Exception?.Message);
                }
            });
        }

        private void NotifyUser(PrintJob printJob)
        {
            // Sends nothing when the user has no authenticated connection.
            _connectionManager.GetAuthenticatedByUser(printJob.UserName!)?.Send(new Socket.Model.Message<PrintJob>("printJobs", printJob));
        }

        private void Cleanup(PrintJob printJob)
        {
            // Locking on the job keeps two cleanups of the same job from running at the same time.
            lock (printJob)
            {
                _logger.LogDebug("Cleanup print job {id}", printJob.Id);
                // An IOException, such as a file still open by the printing path, is retried every
                // second for as long as it keeps failing. Any other exception ends the loop, marks
                // the job FAILED with delete_failed, and clears MarkedForDelete so the failed
                // branch does not try the delete again.
                while (true)
                {
                    try
                    {
                        if (File.Exists(_configService.GetTmpFilePath(printJob)))
                        {
                            File.Delete(_configService.GetTmpFilePath(printJob));
                        }
                        if (File.Exists(_configService.GetDataFilePath(printJob)))
                        {
                            File.Delete(_configService.GetDataFilePath(printJob));
                        }
                        if (File.Exists(_configService.GetMetaFilePath(printJob)))
                        {
                            File.Delete(_configService.GetMetaFilePath(printJob));
                        }
                        if (printJob.UserId != null)
                        {
                            // The indexer throws KeyNotFoundException when the user's jobs were
                            // never loaded, which the general catch turns into delete_failed;
                            // Delete calls InitUser first so that the entry exists.
                            printJobsByUser[printJob.UserId!.Value].Remove(printJob);
                        }
                        _logger.LogDebug("Cleanup print job {id} done", printJob.Id);
                        return;
                    }
                    catch (IOException ioException)
                    {
                        _logger.LogWarning(ioException, "Could not cleanup print job {id}", printJob.Id);
                        System.Threading.Thread.Sleep(1000);
                    }
                    catch (System.Exception exception)
                    {
                        _logger.LogError(exception, "Could not cleanup print job {id}", printJob.Id);
                        printJob.Error = new CustomException("delete_failed", ErrorCode.LPD_SERVER_DELETE_FAILED);
                        printJob.MarkedForDelete = false;
                        printJob.State = PrintJobState.FAILED;
                        NotifyPrintJobUpdated(printJob);
                        return;
                    }
                }
            }
        }

        private void Save(PrintJob printJob)
        {
            _configService.Save(printJob);
            return;
        }

        /// <summary>
        /// Saves before raising the event, so the stored job already has the state that the
        /// handlers act on.
        /// </summary>
        public void NotifyPrintJobUpdated(PrintJob printJob)
        {
            Save(printJob);
            PrintJobUpdated?.Invoke(this, new PrintJobEventArgs(printJob));
            return;
        }

        public event EventHandler<PrintJobEventArgs>? PrintJobUpdated;

        /// <summary>
        /// In single-user mode a user name without its own token falls back to the only
        /// authenticated connection. In multi-user mode there is no fallback, and the result is
        /// null.
        /// </summary>
        public int? ResolveUserIdByName(string userName) {
            var conn = _connectionManager.GetAuthenticatedByUser(userName);
            if (conn?.Token == null && !_configService.MultiUserMode) {
                conn = _connectionManager.GetSingleAuthenticated();
            }
            return conn == null ? null : conn.Token?.UserId;
        }

        public void Add(PrintJob printJob, bool setConfiguration)
        {
            _logger.LogDebug("Add print job {id}", printJob.Id);

            // Finds the owner of the job from its user name; in single-user mode the one
            // authenticated connection is used when none matches.
            var conn = _connectionManager.GetAuthenticatedByUser(printJob.UserName!);
            if (conn?.Token == null) {
                if (_configService.MultiUserMode) {
                    // In multi-user mode an unmatched job is reported to the cloud in the
                    // background, using the token of a single authenticated connection if there is
                    // one, and the job keeps no user id.
                    Task.Run(() => {
                        var token = _connectionManager.GetSingleAuthenticated()?.Token?.Token;
                        _cloudService.CreateEvent(
                            message: "User not matched in multi user mode",
                            errorCode: ErrorCode.LPD_SERVER_MULTI_USER_MODE_UNAUTHORIZED_ERROR,
                            debug: "No authenticated connection found for " + printJob.UserName,
                            token: token
                        );
                    }).ContinueWith((task) => {
                        if (task.IsFaulted) {
                            _logger.LogWarning("Could not create event");
                        }
                    });
                } else {
                    conn = _connectionManager.GetSingleAuthenticated();
                }
            }

            // Only a job with a token-bearing connection gets a user id, is renamed to the
            // connection's user name, and joins the user's set; otherwise the dispatch treats a
            // QUEUED job as unauthenticated and rejects it.
            if (conn?.Token != null) {
                printJob.UserId = conn.Token.UserId;

                if (printJob.UserName != conn!.UserName)
                {
                    _logger.LogWarning("Change UserName of print job {id} from {oldUserName} to {newUserName}", printJob.Id, printJob.UserName, conn!.UserName);
                    printJob.UserName = conn!.UserName;
                }

                // The connection's configuration is cloned, so later changes on the connection do
                // not reach jobs already added.
                if (setConfiguration && conn.PrintJobConfiguration != null) {
                    printJob.PrintJobConfiguration = conn.PrintJobConfiguration.Clone() as PrintJobConfiguration;
                }

                // InitUser must run before the Add, because printJobsByUser has no entry for a user
                // until their saved jobs are loaded.
                InitUser(printJob.UserId.Value);
                // The Wait blocks until the cloud lookup ends; a failure comes back wrapped in an
                // AggregateException.
                printJobsByUser[printJob.UserId.Value].Add(printJob);
                // A job sent to the queue "Q<queueId>-D<deviceId>" takes its configuration from the cloud.
                ExtractConfigurationFromQueue(printJob).Wait();
            }

            // Saves and dispatches the job whether or not an owner was found.
            NotifyPrintJobUpdated(printJob);
        }

        public void Reset(PrintJob printJob)
        {
            if (printJob.UserId != null)
                InitUser(printJob.UserId!.Value);

            // Cancels any transfer in progress before the job is queued again; the dispatch then
            // enqueues it if it is configured.
            printJob.CancellationTokenSource?.Cancel();
            printJob.State = PrintJobState.QUEUED;
            if (printJob.PrintJobConfiguration?.Queue.Type == QueueType.PULL) {
                printJob.PrintJobConfiguration.Device = null; // force pull printing to reselect device
            }
            NotifyPrintJobUpdated(printJob);
            return;
        }

        /// <summary>
        /// The job is saved as DELETED and dispatched, so the DELETED branch removes its files and
        /// its entry before the optional cloud event is sent.
        /// </summary>
        public void Delete(PrintJob printJob, bool notifyCloud)
        {
            if (printJob.UserId != null)
                InitUser(printJob.UserId!.Value);

            printJob.State = PrintJobState.DELETED;
            NotifyPrintJobUpdated(printJob);
            if (notifyCloud) {
                NotifyCloud(printJob, CloudPrintJobEvent.Delete, "Print job deleted");
            }
            return;
        }

        /// <summary>
        /// The user's jobs are loaded from disk once, on first access, and are cached in
        /// printJobsByUser afterwards. The ContainsKey check and the adding are not atomic, so two
        /// first accesses may both load the same jobs; the set added first stays.
        /// </summary>
        private SortedSet<PrintJob> InitUser(int userId)
        {
            if (!printJobsByUser.ContainsKey(userId))
            {
                _logger.LogDebug("Init print jobs of user {userId}", userId);
                // Jobs are read from a folder named by the user id under ConfigSavePath; if that
                // folder does not exist, Directory.GetFiles throws DirectoryNotFoundException.
                var files = Directory.GetFiles(Path.Combine(_configService.ConfigSavePath, userId.ToString()), "printjob.*.json*");
                var sortedSet = new SortedSet<PrintJob>(Comparer<PrintJob>.Create((a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal)));
                foreach (var file in files)
                {
                    var printJob = _configService.LoadPrintJob(file);
                    // A saved job that was mid-transfer has no transfer running in this process,
                    // so it is loaded as FAILED; a later sync puts FAILED jobs back to QUEUED.
                    if (printJob.State == PrintJobState.UPLOADING || printJob.State == PrintJobState.TRANSMITTING)
                    {
                        printJob.State = PrintJobState.FAILED;
                    }
                    sortedSet.Add(printJob);
                }
                printJobsByUser.TryAdd(userId, sortedSet);
            }
            return printJobsByUser[userId];
        }

        public List<PrintJob> GetPrintJobsByUser(int userId)
        {
            InitUser(userId);
            // Returns a copy, so callers can iterate while the service adds or removes jobs.
            return printJobsByUser[userId].ToList();
        }

        public PrintJob? GetPrintJobById(int userId, string printJobId)
        {
            // Scans the user's live set by Id; null if no job matches.
            return InitUser(userId).FirstOrDefault(printJob => printJob.Id == printJobId);
        }

        private async Task ExtractConfigurationFromQueue(PrintJob printJob)
        {
            if (printJob.Queue == null)
            {
                return;
            }
            // Only names of the form Q12-D34 match, giving queueId 12 and deviceId 34; "Q12-D34x"
            // or a plain queue name leaves the job unchanged. Digit runs too long for int make
            // int.Parse throw OverflowException.
            var matches = new Regex(@"^Q(?'queueId'\d+)-D(?'deviceId'\d+)$").Match(printJob.Queue!);
            if (!matches.Success)
            {
                return;
            }
            var queueId = int.Parse(matches.Groups["queueId"].Value);
            var deviceId = int.Parse(matches.Groups["deviceId"].Value);

            var device = await _cloudService.ResolveDeviceInQueue(printJob, deviceId, queueId);
            // Without a device the job gets an "Unknown" placeholder configuration so it can still
            // be shown, and it is failed with upload_failed at progress 0.
            if (device == null) {
                _logger.LogWarning("No devices found for queue {queueId} and device {deviceId}", queueId, deviceId);
                printJob.PrintJobConfiguration = new PrintJobConfiguration{
                    Queue= new Queue {
                        Name = "Unknown"
                    },
                    Device = new Device{
                        Name = "Unknown", Model = "Unknown"
                    }
                };
                printJob.State = PrintJobState.FAILED;
                printJob.Error = new CustomException("upload_failed", ErrorCode.LPD_SERVER_UPLOAD_FAILED_TARGET_FORBIDDEN);
                printJob.Progress = 0;
                NotifyPrintJobUpdated(printJob);
                return;
            }

            var queue = await _cloudService.GetQueue(printJob, queueId);
            var configuration = new PrintJobConfiguration
            {
                Queue = queue,
                Device = device,
            };
            printJob.PrintJobConfiguration = configuration;
            InitRouting(printJob);
            // Only the user is informed here; Add saves and dispatches the configured job right
            // after this returns.
            NotifyUser(printJob);
        }
    }
}
