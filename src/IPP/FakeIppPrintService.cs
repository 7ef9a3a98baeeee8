/*
 * Simulates printing a job without contacting any printer. Print checks the job's device
 * configuration and waits for one of a limited number of upload slots. It takes the job only if it
 * is still QUEUED, then raises progress in ten one-second steps, firing PrintJobUpdated after
 * each. It ends with random native and driver job IDs, or marks the job FAILED on cancellation or
 * an exception. PreparePayload and CreateStream build a Print-Job request and a stream of it plus
 * the spooled file, but Print calls neither. The semaphore is shared by every Print call on the
 * instance.
 */
using PrintServer.Model;
using PrintServer.Services;
using PrintServer.IPP.Exceptions;
using PrintServer.Cloud.Model;
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types.SignedInteger;
using PrintServer.IPP.Model.Types.SignedShort;
using Version = PrintServer.IPP.Model.Types.Version;

namespace PrintServer.IPP
{
    /// <summary>
    /// Print service for FAKE IPP (for testing only).
    /// </summary>
    public class FakeIppPrintService(ILogger<FakeIppPrintService> logger, IConfigService configService) : IIppPrintService, IPrinter
    {
        /// <summary>
        /// Limits concurrent Print calls to MaxParallelUploads; further callers wait in WaitAsync
        /// until a slot is released.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(configService.MaxParallelUploads);
        private readonly ILogger<FakeIppPrintService> _logger = logger;
        private readonly IConfigService _configService = configService;

        public event EventHandler<PrintJobEventArgs>? PrintJobUpdated;

        private void NotifyPrintJobUpdated(PrintJob printJob)
        {
            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot cause a null invocation.
            var handler = PrintJobUpdated;
            handler?.Invoke(this, new PrintJobEventArgs(printJob));
        }


        /// <summary>Creates a random driver job ID as string.</summary>
        /// <returns>Driver job ID as string</returns>
        private string GenerateDriverJobId()
        {
            // The tick count in hex gives a time-ordered prefix, and the loop pads it with random
            // hex digits to 26 characters; a 15-digit prefix, for example, gets 11 random digits.
            string newID = DateTime.Now.Ticks.ToString("X");
            var rnd = new Random();

            while (newID.Length < 26)
            {
                newID += rnd.Next(0, 15).ToString("X");
            }

            return newID;
        }

        public Task ValidateIppEndpoint(Cloud.Model.Device device)
        {
            if (device.IppPrinter == null)
            {
                throw new IppValidateException("Print job configuration has no IPP printer configured");
            }

            // The endpoint is only logged and never contacted, so any device with an IppPrinter
            // set passes.
            var endpoint = device.IppPrinter.endpoint.ToString();

            _logger.LogDebug("Validate IPP endpoint {EndPoint}", endpoint);

            return Task.CompletedTask;
        }

        public Task ValidateIppEndpointOfPrintJob(PrintJob printJob)
        {
            // Checked from the outside in, so the exception names the first missing level.
            if (printJob.PrintJobConfiguration == null)
            {
                throw new IppValidateException("Print job configuration is missing");
            }

            if (printJob.PrintJobConfiguration.Device == null)
            {
                throw new IppValidateException("Print job configuration has no device");
            }

            return ValidateIppEndpoint(printJob.PrintJobConfiguration.Device);
        }

        /// <summary>
        /// A Print-Job request with the operation attributes alone; the fake sets no job attributes.
        /// </summary>
        public Request PreparePayload(PrintJob printJob)
        {
            var operations = new OperationsAttributesGroup();
            // The null-forgiving chain relies on the job having passed
            // ValidateIppEndpointOfPrintJob; otherwise this throws NullReferenceException.
            operations.AddAttribute(AttributeResolver.Resolve("attributes-charset", "utf-8"))
                .AddAttribute(AttributeResolver.Resolve("attributes-natural-language", "en-us"))
                .AddAttribute(AttributeResolver.Resolve("printer-uri", printJob.PrintJobConfiguration!.Device!.IppPrinter!.endpoint.ToString()));
            return new Request(new Version("1.0"), new Operation(IppOperation.PrintJob), new RequestId(1), operations);
        }

        /// <summary>
        /// The encoded request followed by the spooled document.
        /// </summary>
        public Stream CreateStream(PrintJob printJob, Request request)
        {
            var stream = new MemoryStream();
            stream.Write(request.Encode());
            stream.Write(File.ReadAllBytes(_configService.GetDataFilePath(printJob)));
            // Rewinding lets the reader start at the request header; the whole data file is held
            // in memory.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        public async Task Print(PrintJob printJob)
        {
            // pre-validate
            await ValidateIppEndpointOfPrintJob(printJob);
            _logger.LogDebug("Waiting for upload slot {PrintJobId} (state={S})", printJob.Id, printJob.State.ToString());
            // Validation runs before a slot is taken and outside the try, so an invalid job throws
            // to the caller without holding a slot or being marked FAILED.
            await semaphore.WaitAsync();
            _logger.LogDebug("Upload slot granted");
            var taken = false;

            try
            {
                // Locking the job makes the state check and the switch to TRANSMITTING atomic, so
                // of two concurrent Print calls on one job only one transmits it.
                lock (printJob)
                {
                    if (printJob.State != PrintJobState.QUEUED)
                    {
                        _logger.LogDebug("Skip print job {PrintJobId} (state={S})", printJob.Id, printJob.State.ToString());
                        // Returning here still runs the finally block, so the slot is released,
                        // while the running call keeps its token source.
                        return;
                    }

                    printJob.State = PrintJobState.TRANSMITTING;
                    taken = true;
                }

                // Created only after the job is claimed; cancelling through it during the loop
                // fails the job at the next step.
                printJob.CancellationTokenSource = new CancellationTokenSource();

                for (int i = 0; i < 10; i++)
                {
                    // Progress goes 0, 10, …, 90 over about ten seconds, then jumps to 100 on
                    // success.
                    printJob.Progress = (int)Math.Round(10 * i * 1M);

                    // Cancellation is seen only once per step, so it can take up to a second after
                    // Cancel is called.
                    if (printJob.CancellationTokenSource.IsCancellationRequested == true)
                    {
                        printJob.State = PrintJobState.FAILED;
                        printJob.Error = new CustomException("ipp_print_failed", ErrorCode.LPD_SERVER_IPP_PRINTER_NOT_AVAILABLE);
                        printJob.Progress = 0;
                        NotifyPrintJobUpdated(printJob);
                        return;
                    }

                    NotifyPrintJobUpdated(printJob);

                    await Task.Delay(1000);
                }

                printJob.State = PrintJobState.TRANSMITTED;
                printJob.Progress = 100;
                // The upper bound is exclusive, so IDs range from 1000 to 9998.
                printJob.NativeJobId = new Random().Next(1000, 9999);
                printJob.DriverJobId = GenerateDriverJobId();
                NotifyPrintJobUpdated(printJob);
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown by PrintJobUpdated subscribers, which then
                // fail the job.
                _logger.LogError(ex, "Could not print print job {printJobId}, endpoint: {endpoint}",
                  printJob.Id, printJob.PrintJobConfiguration.Device!.IppPrinter!.endpoint);
                printJob.State = PrintJobState.FAILED;
                printJob.Error = new CustomException("ipp_print_failed", ErrorCode.LPD_SERVER_IPP_PRINTER_NOT_AVAILABLE, ex);
                printJob.Progress = 0;
                NotifyPrintJobUpdated(printJob);
            }
            finally
            {
                // The token source of a job this call transmitted is dropped on every exit path, so
                // the job can no longer be cancelled once Print returns.
                if (taken)
                {
                    printJob.CancellationTokenSource = null;
                }
                // Runs on every exit, including the skip path, so it pairs with the single
                // WaitAsync.
                semaphore.Release();
            }
        }
    }
}
