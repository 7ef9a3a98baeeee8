/*
 * Sends print jobs to network printers over IPP, and checks beforehand that a device's IPP
 * endpoint answers. Print validates the endpoint, waits for the single upload slot and marks the
 * job as transmitting. PreparePayload then builds the Print-Job request and rewrites the PJL
 * header of the job's data file into its temporary file, and CreateStream joins the encoded
 * request with that file for an upload that reports progress. Queue policy is enforced on the
 * cloud or IPP settings before they become job attributes, and again, for non-PDF input, on the
 * settings parsed from the file header. State changes are published through PrintJobUpdated, and
 * HandleResponse maps the returned IPP status code to the final job state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using PrintServer.Cloud.Model;
using PrintServer.IPP.Exceptions;
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types;
using PrintServer.Model;
using PrintServer.Services;
using Request = PrintServer.IPP.Model.Transport.Request;
using Response = PrintServer.IPP.Model.Transport.Response;
using PrintSettings = PrintServer.Model.PrintSettings;
using Attribute = PrintServer.IPP.Model.Attributes.Attribute;
using Version = PrintServer.IPP.Model.Types.Version;
using Keyword = PrintServer.IPP.Model.Types.String.Keyword;
using Charset = PrintServer.IPP.Model.Types.String.Charset;
using NaturalLanguage = PrintServer.IPP.Model.Types.String.NaturalLanguage;
using NameWithoutLanguage = PrintServer.IPP.Model.Types.String.NameWithoutLanguage;
using Uri = PrintServer.IPP.Model.Types.String.Uri;
using Operation = PrintServer.IPP.Model.Types.SignedShort.Operation;
using RequestId = PrintServer.IPP.Model.Types.SignedInteger.RequestId;
using Enum = PrintServer.IPP.Model.Types.SignedInteger.Enum;
using Integer = PrintServer.IPP.Model.Types.SignedInteger.Integer;

namespace PrintServer.IPP
{
    public class IppPrintService : IIppPrintService, IPrinter
    {
        /// <summary>
        /// Created with a count of one, so at most one Print call per service instance is past
        /// WaitAsync and uploading at a time; the others wait in Print until the slot is released
        /// in its finally block.
        /// </summary>
        readonly SemaphoreSlim semaphore;
        private readonly ILogger<IppPrintService> _logger;
        private readonly IConfigService _configService;
        private readonly IPrintSettingsService _printSettingsService;
        private readonly IIppParser<Response> _responseParser;
        private readonly IPjlHeaderService _pjlHeaderService;

        public IppPrintService(ILogger<IppPrintService> logger, IConfigService configService, IPrintSettingsService printSettingsService, IIppParser<Response> responseParser, IPjlHeaderService pjlHeaderService)
        {
            _logger = logger;
            _configService = configService;
            _printSettingsService = printSettingsService;
            _responseParser = responseParser;
            _pjlHeaderService = pjlHeaderService;
            semaphore = new SemaphoreSlim(1);
        }

        public event EventHandler<PrintJobEventArgs>? PrintJobUpdated;

        private void NotifyPrintJobUpdated(PrintJob printJob)
        {
            // The delegate is copied to a local first, so a subscriber removed between the null
            // check and the call cannot leave a null handler to be invoked.
            var handler = PrintJobUpdated;
            if (handler != null)
            {
                handler(this, new PrintJobEventArgs(printJob));
            }
        }

        /// <summary>
        /// Builds the Get-Printer-Attributes request used only by ValidateIppEndpoint, which reads
        /// nothing from the reply but its status code.
        /// </summary>
        private byte[] PrepareGetPrinterAttributesRequest(IppPrinter ippPrinter)
        {
            var operationsGroup = OperationsAttributesGroup(ippPrinter);
            // Requests the keyword "none" instead of a list of printer attributes, since the reply
            // only has to prove that the printer understands IPP.
            operationsGroup.AddAttribute(
                new Attribute("requested-attributes", new List<IType> { new Keyword("none") })
            );
            var request = new Request(
                new Version("1.0"),
                new Operation(IppOperation.GetPrinterAttributes),
                new RequestId(1),
                operationsGroup
            );
            _logger.LogDebug("Encode payload");
            return request.Encode();
        }

        /// <summary>
        /// Fixes the job's driver job id and writes the rewritten job file to the temporary path
        /// through the PJL header service. It returns the Print-Job request without the document;
        /// CreateStream appends the temporary file's bytes after the encoded request. It must run
        /// before CreateStream, because that method reads the file written here.
        /// </summary>
        public Request PreparePayload(PrintJob printJob)
        {
            _logger.LogDebug("Prepare IPP payload");
            String filePath = _configService.GetDataFilePath(printJob);
            String tmpFilePath = _configService.GetTmpFilePath(printJob);
            var pjlReplacements = new List<PjlReplacement>();

            // replace driver-job-id
            printJob.DriverJobId = GenerateDriverJobId();
            // The pattern runs from the key to the end of the line, so whatever value the client
            // put there is swapped for the freshly generated id; the same id also goes into
            // IDINCLIENT on the next line.
            pjlReplacements.Add(new PjlReplacement(new Regex(@"@PJL SET DRIVERJOBID\s?=\s?.*$"), "@PJL SET DRIVERJOBID = \"" + printJob.DriverJobId + "\"", false));
            pjlReplacements.Add(new PjlReplacement(new Regex(@"@PJL SET IDINCLIENT\s?=\s?.*$"), "@PJL SET IDINCLIENT = \"" + printJob.DriverJobId + "\"", false));

            var jobAttributesGroup = new JobAttributesGroup();
            // Null when the job has no configuration; in that case no policy is applied at all,
            // neither to the settings nor to the parsed file header.
            var queuePolicy = printJob.PrintJobConfiguration?.Queue.PrintPolicy;
            var isPdf = IsPdf(filePath);
            var printSettings = printJob.CloudJob?.PrintSettings;
            // Settings from the cloud job take precedence; the IPP metadata settings are
            // transposed into the same model and used only when the cloud job carries none.
            if (printSettings == null && printJob.IppPrintMetadata?.PrintSettings != null)
            {
                printSettings = _printSettingsService.Transpose(printJob.IppPrintMetadata?.PrintSettings);
            }

            if (printSettings != null)
            {
                if (queuePolicy != null)
                {
                    // enforce policy
                    printSettings = _printSettingsService.ApplyPolicy(printSettings, queuePolicy);
                }

                // Turns the settings, after the policy has been applied, into IPP job attributes
                // and PJL header replacements, which collect in the shared group and list that
                // ApplyPolicy below extends.
                _printSettingsService.Apply(printSettings, jobAttributesGroup, pjlReplacements);
            }

            // For PCL or PJL input, the settings embedded in the file header are also parsed and
            // checked against the policy, where the queue has one. PDF input is not parsed this way.
            if (!isPdf && queuePolicy != null)
            {
                // parse PCL-XL, PCL5e or PJL for job settings and enforce policy
                var parsedPrintSettings = _pjlHeaderService.ParsePjlHeader(filePath);
                // The settings parsed from the header are brought into the same model, so
                // ApplyPolicy can compare them against the policy like any other settings.
                var transposedPrintSettings = _printSettingsService.Transpose(parsedPrintSettings);
                ApplyPolicy(isPdf, transposedPrintSettings, queuePolicy, jobAttributesGroup, pjlReplacements);
            }

            // modify PJL header according to policy
            _pjlHeaderService.Replace(isPdf, filePath, tmpFilePath, pjlReplacements, printJob.CancellationTokenSource?.Token);

            // Dereferences the configuration and device without null checks; Print has already
            // validated both through ValidateIppEndpointOfPrintJob before calling this method.
            var operationsGroup = OperationsAttributesGroup(printJob.PrintJobConfiguration.Device.IppPrinter);
            operationsGroup.AddAttribute(new Attribute("job-name", new List<IType>()
            {
                new NameWithoutLanguage(("Workplace Pure " + printJob.CloudJob?.Id).Trim())
            }));

            var request = new Request(
                new Version("1.0"),
                new Operation(IppOperation.PrintJob),
                new RequestId(1),
                operationsGroup
            );

            // The job attributes group is attached only when settings or policy added at least one
            // attribute, so a request without job settings carries only the operation attributes.
            if (jobAttributesGroup.Length() > 0)
            {
                request.JobAttributesGroups = [jobAttributesGroup];
            }

            return request;
        }

        /// <summary>
        /// The attributes are added in this order because IPP requires attributes-charset and
        /// attributes-natural-language to come first in the operation group, followed by the target
        /// printer-uri.
        /// </summary>
        private OperationsAttributesGroup OperationsAttributesGroup(IppPrinter ippPrinter)
        {
            _logger.LogDebug("Build operations attribute group");
            var operationsAttributes = new OperationsAttributesGroup();
            operationsAttributes.AddAttribute(
                    new Attribute("attributes-charset", new List<IType>() { new Charset("utf-8") })
                )
                .AddAttribute(new Attribute("attributes-natural-language", new List<IType>() { new NaturalLanguage("en-us") }))
                .AddAttribute(new Attribute("printer-uri", new List<IType>() { new Uri(ippPrinter.endpoint.ToString()) }));

            return operationsAttributes;
        }

        /// <summary>
        /// Concatenates the current local time in ticks as uppercase hex with random hex digits
        /// until the id has 26 characters. Ticks fit in at most 16 hex digits, so at least 10
        /// random digits are always appended; for example, a 15-digit tick string gets 11 random
        /// digits.
        /// </summary>
        private string GenerateDriverJobId()
        {
            var driverJobId = DateTime.Now.Ticks.ToString("X");
            var rng = new Random();
            while (driverJobId.Length < 26)
            {
                driverJobId += rng.Next(0, 16).ToString("X");
            }

            return driverJobId;
        }

        /// <summary>
        /// Adds IPP attributes, and for non-PDF input PJL replacements, that override what the
        /// parsed settings request wherever the queue policy forbids it. A policy key that is
        /// absent leaves that aspect untouched. The caller passes a non-null policy, since
        /// queuePolicy.Settings is read without a check.
        /// </summary>
        private void ApplyPolicy(bool isPdf, PrintSettings settings, Policy? queuePolicy, JobAttributesGroup jobAttributesGroup, ICollection<PjlReplacement> replacements)
        {
            var toPunch = settings.ToPunch;
            var toStaple = settings.ToStaple;
            var binding = settings.Binding;
            var orientation = settings.Orientation;
            // Only an explicit false value forces monochrome; a missing key or true leaves the
            // colour mode as the job requested.
            if (queuePolicy.Settings.TryGetValue("allow_color", out var policyColored))
            {
                if (!policyColored)
                {
                    _logger.LogDebug("Disallow color");
                    jobAttributesGroup.AddAttribute(new Attribute("print-color-mode", new List<IType> { new Keyword("monochrome") }));
                    if (!isPdf)
                    {
                        // In the PJL header the colour driver selection is swapped for grayscale
                        // rendering, so the printer also renders monochrome when it follows the
                        // header rather than the IPP attribute.
                        replacements.Add(new PjlReplacement(new Regex(@"@PJL SET DRIVERCOLORSELECT\s?=\s?COLOR"), "@PJL SET RENDERMODE = GRAYSCALE", true));
                    }
                }
            }

            if (queuePolicy.Settings.TryGetValue("force_toner_save", out var policyForceTonerSave) && policyForceTonerSave != null)
            {
                _logger.LogDebug("Force toner save");
                // Maps the policy's toner-save level to an IPP print-quality value: OFF gives 5,
                // TYPE1 gives 4 and TYPE2 gives 3.
                int forceTonerSave = policyForceTonerSave switch
                {
                    "OFF" => 5,
                    "TYPE1" => 4,
                    "TYPE2" => 3,
                };
                jobAttributesGroup.AddAttribute(new Attribute("print-quality", new List<IType>() { new Enum(forceTonerSave) }));
            }

            if (queuePolicy.Settings.TryGetValue("force_paper_tray", out var policyForcePaperTray) && policyForcePaperTray != null)
            {
                String forcePaperTray;
                // Maps the numeric tray setting to an IPP media-source keyword, e.g. 1 to auto, 2
                // to by-pass-tray and 4 to tray-2; any value outside 1 to 7 falls back to auto.
                if (policyForcePaperTray == 1)
                {
                    forcePaperTray = "auto";
                }
                else if (policyForcePaperTray == 2)
                {
                    forcePaperTray = "by-pass-tray";
                }
                else if (policyForcePaperTray == 3)
                {
                    forcePaperTray = "tray-1";
                }
                else if (policyForcePaperTray == 4)
                {
                    forcePaperTray = "tray-2";
                }
                else if (policyForcePaperTray == 5)
                {
                    forcePaperTray = "tray-3";
                }
                else if (policyForcePaperTray == 6)
                {
                    forcePaperTray = "tray-4";
                }
                else if (policyForcePaperTray == 7)
                {
                    forcePaperTray = "tray-5";
                }
                else
                {
                    forcePaperTray = "auto";
                }
                _logger.LogDebug("Force paper tray");
                // The tray is set as the media-source member of a media-col collection attribute,
                // not as a plain attribute.
                jobAttributesGroup.AddAttribute(new CollectionAttribute("media-col", new List<IType>() { new CollectionMember("media-source", new Keyword(forcePaperTray)) }));
            }

            if (queuePolicy.Settings.TryGetValue("allow_simplex", out var policySimplex))
            {
                // Simplex is forbidden here, so a job that is not duplex already is forced to
                // two-sided output; a job that is already duplex gets no change.
                if (!policySimplex)
                {
                    if (!settings.IsDuplex)
                    {
                        _logger.LogDebug("Force duplex");
                        if (!isPdf)
                        {
                            replacements.Add(new PjlReplacement(new Regex(@"@PJL SET DUPLEX\s?=\s?OFF"), "@PJL SET DUPLEX = ON", true));
                        }
                        // AUTO binding always means long-edge duplex, whatever the orientation.
                        // Otherwise orientation and binding decide together: landscape with TOP is
                        // long-edge and landscape with any other binding is short-edge, while for
                        // every other orientation TOP is short-edge and any other binding is
                        // long-edge.
                        if (binding == "AUTO")
                        {
                            jobAttributesGroup.AddAttribute(new Attribute("sides", new List<IType>()
                            {
                                new Keyword("two-sided-long-edge")
                            }));
                        }
                        else if (orientation == "LANDSCAPE")
                        {
                            if (binding == "TOP")
                            {
                                jobAttributesGroup.AddAttribute(new Attribute("sides", new List<IType>()
                                {
                                    new Keyword("two-sided-long-edge")
                                }));
                            }
                            else
                            {
                                jobAttributesGroup.AddAttribute(new Attribute("sides", new List<IType>()
                                {
                                    new Keyword("two-sided-short-edge")
                                }));
                            }
                        }
                        else
                        {
                            if (binding == "TOP")
                            {
                                jobAttributesGroup.AddAttribute(new Attribute("sides", new List<IType>()
                                {
                                    new Keyword("two-sided-short-edge")
                                }));
                            }
                            else
                            {
                                jobAttributesGroup.AddAttribute(new Attribute("sides", new List<IType>()
                                {
                                    new Keyword("two-sided-long-edge")
                                }));
                            }
                        }
                    }
                }
            }

            // Both keys have to exist in the policy for finishings to be enforced; when either is
            // missing, the requested punching and stapling pass through unchanged.
            if (queuePolicy.Settings.TryGetValue("allow_hole_punch", out var policyPunch) &&
                queuePolicy.Settings.TryGetValue("allow_staple", out var policyStaple))
            {
                if (!policyPunch ||
                    !policyStaple)
                {
                    _logger.LogDebug("Force finishings");
                    // A job that asks for nothing is left alone. Finishing value 3 replaces a
                    // request that is entirely forbidden: both operations with both disallowed,
                    // punch only with punch disallowed, or staple only with staple disallowed.
                    if (toPunch)
                    {
                        if (toStaple)
                        {
                            if (!policyPunch && !policyStaple)
                            {
                                jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(3) }));
                            }
                            else if (policyPunch && !policyStaple)
                            {
                                // just punch
                                switch (binding)
                                {
                                    case "AUTO":
                                        if (orientation == "PORTRAIT")
                                        {
                                            jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(74) }));
                                        }
                                        else if (orientation == "LANDSCAPE")
                                        {
                                            jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(75) }));
                                        }
                                        break;
                                    case "LEFT":
                                        jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(74) }));
                                        break;
                                    case "TOP":
                                        jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(75) }));
                                        break;
                                    case "RIGHT":
                                        jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(76) }));
                                        break;
                                    case "BOTTOM":
                                        jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(77) }));
                                        break;
                                }
                            }
                            else if (policyStaple && !policyPunch)
                            {
                                // just staple
                                switch (binding)
                                {
                                    case "AUTO":
                                    case "LEFT":
                                        jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(20) }));
                                        break;
                                    case "RIGHT":
                                        jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(22) }));
                                        break;
                                    case "BOTTOM":
                                        jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(21) }));
                                        break;
                                }
                            }
                        }
                        else if (!policyPunch)
                        {
                            jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(3) }));
                        }
                    }
                    else
                    {
                        if (toStaple)
                        {
                            if (!policyStaple)
                            {
                                jobAttributesGroup.AddAttribute(new Attribute("finishings", new List<IType> { new Enum(3) }));
                            }
                        }
                    }
                }
            }

            // The lookup result is ignored; when the key is missing the out value stays null and
            // the cast below turns it into 0.
            queuePolicy.Settings.TryGetValue("max_num_of_set", out var policyMaxNumOfSet);
            // Zero or less means there is no cap. For example, a cap of 2 with 5 requested copies
            // sends copies=2, while 1 requested copy stays as it is because the cap is not below
            // it.
            var forceCopies = (int)(policyMaxNumOfSet ?? 0);
            if (forceCopies > 0 && forceCopies < settings.Copies)
            {
                _logger.LogDebug("Force num of set");
                jobAttributesGroup.AddAttribute(new Attribute("copies", new List<IType>() { new Integer(forceCopies) }));
            }
        }

        /// <summary>
        /// Validate that the printer configured for the print job can be reached via IPP
        /// </summary>
        /// <param name="printJob">Print Job</param>
        public Task ValidateIppEndpointOfPrintJob(PrintJob printJob)
        {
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
        /// Validate that the printer of a device can be reached via IPP
        /// </summary>
        /// <param name="device">Device</param>
        public async Task ValidateIppEndpoint(Device device)
        {
            if (!device.IppEnabled)
            {
                throw new IppValidateException("Print via IPP is not enabled for this device");
            }

            if (device.IppPrinter == null)
            {
                throw new IppValidateException("Print job configuration has no IPP printer configured");
            }

            var httpClientHandler = BuildHttpHandler(device);
            using var httpClient = new HttpClient(httpClientHandler);
            var endPoint = device.IppPrinter.endpoint.ToString();
            _logger.LogDebug("Validate IPP endpoint {EndPoint}", endPoint);

            var httpContent = new ByteArrayContent(PrepareGetPrinterAttributesRequest(device.IppPrinter));
            httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");

            // IppTimeout is read as a number of seconds. HttpClient reports an elapsed timeout as
            // TaskCanceledException, which the first catch turns into the timed-out message.
            httpClient.Timeout = new TimeSpan(0, 0, _configService.IppTimeout);

            HttpResponseMessage httpResponse;
            try
            {
                httpResponse = await httpClient.PostAsync(device.IppPrinter.endpoint.ToString(), httpContent);
            }
            catch (TaskCanceledException)
            {
                throw new IppValidateException("IPP endpoint " + endPoint + " timed out");
            }
            catch (WebException e)
            {
                throw new IppValidateException("IPP endpoint " + endPoint + " is not available: " + e.Message);
            }
            catch (HttpRequestException e)
            {
                // The HTTP status code is included in the message only when the exception carries
                // one.
                if (e.StatusCode != null)
                {
                    throw new IppValidateException($"IPP endpoint {endPoint} returned HTTP error {e.Message} with status code {e.StatusCode}");
                }

                throw new IppValidateException("IPP endpoint " + endPoint + " returned HTTP error " + e.Message);
            }

            // response could not be decoded, if status code is != 200
            if (!httpResponse.IsSuccessStatusCode)
            {
                throw new IppValidateException($"IPP endpoint {endPoint} returned HTTP status code {httpResponse.StatusCode}");
            }

            var responsePayload = await httpResponse.Content.ReadAsByteArrayAsync();
            var parsedResponse = _responseParser.Parse(responsePayload);
            // The parsed response has to contain a status code; the null-forgiving operator makes
            // a missing one fail here instead of being treated as success.
            var ippStatusCode = parsedResponse.StatusCode!.Value;

            // up to 0x0002 = successful; up to 0x0413 = client error; anything above = server error
            if (ippStatusCode > 0x0002)
            {
                if (ippStatusCode <= 0x0413)
                {
                    throw new IppValidateException($"IPP client error: endpoint {endPoint} returned IPP status code {ippStatusCode}");
                }

                throw new IppValidateException($"IPP server error: endpoint {endPoint} returned IPP status code {ippStatusCode}");
            }
        }

        /// <summary>
        /// Validation happens before the upload slot is taken, so an unreachable printer throws to
        /// the caller without waiting for the semaphore and without changing the job state. Once
        /// the slot is held, every failure is caught and recorded on the job instead of being
        /// thrown.
        /// </summary>
        public async Task Print(PrintJob printJob)
        {
            await ValidateIppEndpointOfPrintJob(printJob);

            _logger.LogDebug("Waiting for upload slot {PrintJobId} (state={S})", printJob.Id, printJob.State.ToString());

            await semaphore.WaitAsync();
            _logger.LogDebug("Upload slot granted");
            try
            {
                // The state check and the switch to TRANSMITTING happen under a lock on the job,
                // so a cancel or delete flag set by other code locking the same object cannot slip
                // between the check and the change.
                lock (printJob)
                {
                    if (printJob.State != PrintJobState.QUEUED ||
                        printJob.MarkedForCancel || printJob.MarkedForDelete
                       )
                    {
                        _logger.LogDebug("Skip print job {PrintJobId} (state={S})", printJob.Id, printJob.State.ToString());
                        // Returning inside the try still runs the finally block, which releases
                        // the upload slot for the next job.
                        return;
                    }

                    printJob.State = PrintJobState.TRANSMITTING;
                    printJob.Progress = 0;
                    // A new token source is created for each transmission; the PJL rewrite and the
                    // HTTP post both observe its token, and the finally block clears it again.
                    printJob.CancellationTokenSource = new CancellationTokenSource();
                }

                NotifyPrintJobUpdated(printJob);

                var httpClientHandler = BuildHttpHandler(printJob.PrintJobConfiguration.Device);
                using var httpClient = new HttpClient(httpClientHandler);
                // No client timeout applies to the upload, so a TaskCanceledException from the
                // post can only come from the job's token and is reported as a cancel, not a
                // failure.
                httpClient.Timeout = Timeout.InfiniteTimeSpan;

                var request = PreparePayload(printJob); // write pjl header, body

                // A cancel requested while the payload was being prepared is turned into the same
                // exception as a cancelled post, so the catch block handles both paths as a
                // cancellation.
                if (printJob.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                Response printResponse;
                using (var innerStream = CreateStream(printJob, request))
                {
                    using (var progressStream = new ProgressStream(innerStream, (bytesTransferred, totalBytes) =>
                           {
                               // A zero total is skipped to avoid dividing by zero. For example,
                               // 512 of 2048 bytes gives Math.Round(100 * 0.25) = 25 percent,
                               // which is stored on the job and published.
                               if (totalBytes == 0)
                               {
                                   return;
                               }

                               var progress = (int)Math.Round(100 * ((double)bytesTransferred / totalBytes));
                               printJob.Progress = progress;
                               _logger.LogDebug("Print job {PrintJobId} progress: {Progress}%", printJob.Id, progress);

                               NotifyPrintJobUpdated(printJob);
                           }, 2000))
                    {
                        using (var httpContent = new StreamContent(progressStream))
                        {
                            httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");

                            using var httpResponse = await httpClient.PostAsync(
                                printJob.PrintJobConfiguration.Device.IppPrinter.endpoint.ToString(),
                                httpContent,
                                printJob.CancellationTokenSource.Token
                            );

                            var responsePayload = await httpResponse.Content.ReadAsByteArrayAsync();
                            printResponse = _responseParser.Parse(responsePayload);
                        }
                    }
                }

                // The printer's IPP status decides the final state; a response received with an
                // error status is handled there and not by the catch block.
                HandleResponse(printJob, printResponse);
            }
            catch (Exception e)
            {
                switch (e)
                {
                    case WebException webException:
                        // The HTTP status comes from the exception's response when it has one, and
                        // is logged as null otherwise.
                        var webExceptionHttpStatusCode = ((HttpWebResponse)webException.Response)?.StatusCode;
                        _logger.LogError(e, "IPP printer is not available (printJobId: {printJobId}, endpoint: {endpoint}, HTTP response code: {status})", printJob.Id, printJob.PrintJobConfiguration.Device.IppPrinter.endpoint, webExceptionHttpStatusCode);
                        break;
                    case HttpRequestException:
                        _logger.LogError(e, "Could not connect to printer (printJobId: {printJobId}, endpoint: {endpoint})", printJob.Id, printJob.PrintJobConfiguration.Device.IppPrinter.endpoint);
                        break;
                    case IppDecodeException ippDecodeException:
                        // The undecodable payload is logged as Base64, so the raw bytes can be
                        // inspected from the log.
                        _logger.LogError(ippDecodeException, "Could not decode IPP response from printer (printJobId: {printJobId}, endpoint: {endpoint}, payload: {payload})", printJob.Id, printJob.PrintJobConfiguration.Device.IppPrinter.endpoint, Convert.ToBase64String(ippDecodeException.Encoded));
                        break;
                    case TaskCanceledException:
                        _logger.LogInformation("Print job {printJobId} was canceled", printJob.Id);
                        // A cancellation ends in CANCELED with no error object and returns before
                        // the common FAILED handling below.
                        printJob.State = PrintJobState.CANCELED;
                        printJob.Progress = 0;
                        NotifyPrintJobUpdated(printJob);
                        return;
                    default:
                        _logger.LogError(e, "Could not print print job {printJobId}, endpoint: {endpoint}", printJob.Id, printJob.PrintJobConfiguration.Device.IppPrinter.endpoint);
                        break;
                }

                // Every other exception type ends in the same FAILED state with the
                // printer-not-available error code; only the log message differs per type.
                printJob.State = PrintJobState.FAILED;
                printJob.Error = new CustomException("ipp_print_failed", ErrorCode.LPD_SERVER_IPP_PRINTER_NOT_AVAILABLE, e);
                printJob.Progress = 0;
                NotifyPrintJobUpdated(printJob);
            }
            finally
            {
                // The token source is cleared and the slot released on every path, including the
                // early skip and both error paths.
                printJob.CancellationTokenSource = null;
                semaphore.Release();
            }
        }

        /// <summary>
        /// Builds the whole request body in memory: the encoded IPP request first, then every byte
        /// of the temporary job file written by PreparePayload. It rewinds to the start so the
        /// reader sends from the first byte, and the full length is known for progress reporting.
        /// </summary>
        public Stream CreateStream(PrintJob printJob, Request request)
        {
            var ms = new MemoryStream();
            ms.Write(request.Encode());
            ms.Write(File.ReadAllBytes(_configService.GetTmpFilePath(printJob)));
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        /// <summary>
        /// Without a configured thumbprint the certificate must pass the platform's normal
        /// validation. With one, the certificate is accepted when its thumbprint matches, ignoring
        /// case, and any chain or name errors are not checked. A mismatch, or no certificate at
        /// all, rejects the connection.
        /// </summary>
        private HttpClientHandler BuildHttpHandler(Device device)
        {
            var httpClientHandler = new HttpClientHandler();

            // validate cert
            httpClientHandler.ServerCertificateCustomValidationCallback = (_, certificate, _, sslPolicyErrors) =>
            {
                var expectedThumbprint = device.IppPrinter.thumbprint;
                if (string.IsNullOrEmpty(expectedThumbprint))
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                }

                if (certificate != null &&
                    String.Equals(certificate.Thumbprint, expectedThumbprint, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
                else
                {
                    _logger.LogDebug("Thumbprint does not match: {CertificateThumbprint} vs {Thumbprint}", certificate?.Thumbprint, expectedThumbprint);
                }

                return false;
            };

            return httpClientHandler;
        }

        /// <summary>
        /// Maps the IPP status code of the Print-Job response to the job state, using the same
        /// ranges as ValidateIppEndpoint. Success sets TRANSMITTED with 100 percent, and client or
        /// server errors set FAILED with their own error codes. The job is published once at the
        /// end.
        /// </summary>
        private void HandleResponse(PrintJob printJob, Response response)
        {
            var statusCode = response.StatusCode!.Value;
            // ReSharper disable once ConvertIfStatementToSwitchStatement
            if (statusCode <= 0x0002)
            {
                printJob.State = PrintJobState.TRANSMITTED;
                printJob.Progress = 100;
                if (response.JobAttributesGroups != null)
                {
                    // The printer's own job id is taken from the first value of "job-id" in the
                    // first returned job attributes group, and stays null when that attribute is
                    // missing.
                    printJob.NativeJobId = response.JobAttributesGroups[0].FindAttribute("job-id")?.Types.First().GetValue();
                }

                _logger.LogInformation("IPP job transmitted (printJobId: {PrintJobId}, nativeJobId: {nativeJobId}, IPP error code: {StatusCode})", printJob.Id, printJob.NativeJobId, statusCode);
            }
            else if (statusCode <= 0x0413)
            {
                printJob.State = PrintJobState.FAILED;
                _logger.LogWarning("IPP client error (printJobId: {PrintJobId}, endpoint: {IppPrinterEndpoint}, IPP error code: {StatusCode})", printJob.Id, printJob.PrintJobConfiguration.Device.IppPrinter.endpoint, statusCode);
                printJob.Error = new CustomException("ipp_print_failed_client_error", ErrorCode.LPD_SERVER_IPP_CLIENT_ERROR);
                printJob.Progress = 0;
            }
            else
            {
                printJob.State = PrintJobState.FAILED;
                _logger.LogWarning("IPP server error (printJobId: {PrintJobId}, endpoint: {IppPrinterEndpoint}, IPP error code: {StatusCode})", printJob.Id, printJob.PrintJobConfiguration.Device.IppPrinter.endpoint, statusCode);
                printJob.Error = new CustomException("ipp_print_failed_server_error", ErrorCode.LPD_SERVER_IPP_SERVER_ERROR);
                printJob.Progress = 0;
            }

            NotifyPrintJobUpdated(printJob);
        }

        /// <summary>
        /// Only the first line is read, and the file counts as PDF when it starts with the %PDF
        /// marker; an empty file has no first line and counts as not PDF.
        /// </summary>
        private static bool IsPdf(string filePath)
        {
            var firstLineInFile = File.ReadLines(filePath).FirstOrDefault();
            return firstLineInFile?.StartsWith("%PDF") ?? false;
        }
    }
}
