using System.Text.RegularExpressions;
using Medo;
using Newtonsoft.Json;
using PrintServer.Cloud.Model;
using PrintServer.Tus;
namespace PrintServer.Model;

/**
 * What an IPP client asked for with a job; the upload sends it to the cloud as JSON (ippPrintMetadata)
 */
public class IppPrintMetadata
{
    /// <summary>
    /// These property names are the JSON field names sent in the upload, so renaming the C# members
    /// does not change the payload.
    /// </summary>
    [JsonProperty("mimeType")] public string? MimeType { get; set; }
    [JsonProperty("settings")] public IppPrintSettings? PrintSettings { get; set; }
    [JsonProperty("jobTitle")] public string? JobTitle { get; set; }
    [JsonProperty("fileExtension")] public string? FileExtension { get; set; }
    [JsonProperty("readOnly")] public IList<string>? ReadOnly { get; set; }
}

/**
 * The print settings of an IPP job's metadata
 */
public class IppPrintSettings
{
    [JsonProperty("copies")] public int Copies { get; set; }
    [JsonProperty("sides")] public string? Sides { get; set; }
    [JsonProperty("quality")] public int Quality { get; set; }
    [JsonProperty("colorMode")] public string? ColorMode { get; set; }
    [JsonProperty("multiDocumentHandling")] public string? MultiDocumentHandling { get; set; }
    [JsonProperty("finishings")] public IList<string>? Finishings { get; set; }
    [JsonProperty("orientation")] public string? Orientation { get; set; }
    [JsonProperty("mediaSource")] public string? MediaSource { get; set; }
    [JsonProperty("mediaType")] public string? MediaType { get; set; }
}

/**
 * Meta data class that stores information about changing usage of an print job queues for keeping track.
 * Every print job queue has meta data configuration that stores file location and last-used
 */
public class MetaData
{
    public DateTime CreatedAt { get; set; }
    public DateTime LastUsed { get; set; }
    public string? MachineName { get; set; }
    public string? UserName { get; set; }

    /**
     * Constructor
     */
    public MetaData()
    {
        // Both times are local time and are set together at construction.
        CreatedAt = DateTime.Now;
        LastUsed = DateTime.Now;
    }
}

/**
 * PJL replacement holds replacement information for repeatedly update PJL information situation, e.g.for print
 * progress update during printing.
 */
public class PjlReplacement
{
    /// <summary>
    /// Regex for finding command
    /// </summary>
    public Regex Regex { get; }
    /// <summary>
    /// Replacement for command
    /// </summary>
    public string Replacement { get; }
    /// <summary>
    /// If the PJL command was completely processed by the driver
    /// </summary>
    public bool IsProcessed { get; set; } = false;
    /// <summary>
    /// If the command should be appended to the file if it is not found
    /// </summary>
    public bool AppendIfNotFound { get; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="regex"></param>
    /// <param name="replacement"></param>
    /// <param name="appendIfNotFound"></param>
    public PjlReplacement(Regex regex, string replacement, bool appendIfNotFound = true)
    {
        Regex = regex;
        Replacement = replacement;
        AppendIfNotFound = appendIfNotFound;
    }
}

/**
 * Informations about print job data and meta data about print job.
 * This interface is given to the drivers for getting information about the job and the client itself.
 */
public class PrintJob
{
    private CloudPrintJob? _cloudJob;
    private string? _fileName;

    /// <summary>
    /// Lpd Constructor
    /// </summary>
    /// <param name="queue">The queue where the job should be printed</param>
    /// <param name="controlFile">The parsed control file</param>
    public PrintJob(string queue, Lpd.LpdProtocol.Model.LpdControlFile controlFile)
    {
        // UUID version 7 values start with a timestamp, so ids created later sort after earlier
        // ones.
        Id = Uuid7.NewUuid7().ToString();

        Queue = queue;
        FileName = controlFile.FileName;
        // A missing or blank job name is replaced, so JobName is never empty for LPD jobs.
        JobName = string.IsNullOrWhiteSpace(controlFile.JobName) ? "Untitled document" : controlFile.JobName;
        MachineName = controlFile.MachineName;
        UserName = controlFile.UserName;

        // The job stays SPOOLING until its data file has been received and checked.
        State = PrintJobState.SPOOLING;
    }

    /// <summary>
    /// IPP constructor
    /// </summary>
    public PrintJob()
    {
        // Queue, UserName and the other names stay null. LPD uses this constructor for data that
        // arrives before its control file.
        Id = Uuid7.NewUuid7().ToString();
        State = PrintJobState.SPOOLING;
    }

    [JsonProperty("id")] public string? Id { get; set; }
    [JsonProperty("idInClient")] public string? IdInClient { get; set; }
    [JsonIgnore]
    public bool IsTracked
    {
        get
        {
            // A job counts as tracked as soon as loading of its cloud job has started, before that
            // load finishes.
            return CloudJob != null
                   || CloudJobLoading != null;
        }
    }
    [JsonProperty("routing")] [JsonConverter(typeof(EnumStringConverter))] public PrintJobRouting? Routing { get; set; }
    [JsonProperty("cloudJob")] public CloudPrintJob? CloudJob
    {
        get
        {
            // A completed load is copied into the field. While loading is pending or has failed,
            // the previous value is returned.
            if (CloudJobLoading is { IsCompletedSuccessfully: true })
            {
                _cloudJob = CloudJobLoading.Result;
            }

            return _cloudJob;
        }
        set => _cloudJob = value;
    }
    /// <summary>
    /// Reading Result blocks until loading finishes and throws if the load failed.
    /// </summary>
    [JsonIgnore] public CloudPrintJob? AwaitCloudJob => CloudJobLoading != null ? CloudJobLoading.Result : _cloudJob;
    [JsonIgnore] public Task<CloudPrintJob>? CloudJobLoading { get; set; }
    [JsonIgnore] public Task<CloudPrintJob>? ProgressUpdating { get; set; }

    [JsonProperty("fileName")]
    public string? FileName
    {
        get => _fileName;
        // Only the last path segment is kept: "/tmp/a.pdf" becomes "a.pdf". A null value becomes
        // "Unknown".
        set => _fileName = Path.GetFileName(value) ?? "Unknown";
    }
    [JsonProperty("jobName")] public string? JobName { get; set; }
    /// <summary>
    /// Queue and MachineName can only be set at construction or in an object initializer.
    /// </summary>
    [JsonProperty("queue")] public string? Queue { get; init; }
    [JsonProperty("machineName")] public string? MachineName { get; init; }
    [JsonProperty("userName")] public string? UserName { get; set; }
    [JsonProperty("userId")] public int? UserId { get; set; }
    /// <summary>
    /// The current progress between 0-99. 100 means the print job is completed.
    /// </summary>
    [JsonProperty("progress")] public int? Progress { get; set; }
    /// <summary>
    /// Can be used by driver to register a CancellationTokenSource that can be cancelled to stop the print job.
    /// </summary>
    [JsonIgnore] public CancellationTokenSource? CancellationTokenSource { get; set; }
    /// <summary>
    /// Indicates if the job should be marked for deletion.
    /// </summary>
    [JsonIgnore] public bool MarkedForDelete { get; set; }
    /// <summary>
    /// Indicates if the job should be marked for cancelling.
    /// </summary>
    [JsonIgnore] public bool MarkedForCancel { get; set; }
    /// <summary>
    /// The error message if the printing job has ended in the erroneous state.
    /// </summary>
    [JsonProperty("error")] public CustomException? Error { get; set; }
    [JsonProperty("state")] [JsonConverter(typeof(EnumStringConverter))] public PrintJobState State { get; set; }
    [JsonProperty("configuration")] public PrintJobConfiguration? PrintJobConfiguration { get; set; }
    /// <summary>
    /// Print settings that are distributed to the right configuration during printing process.
    /// </summary>
    [JsonIgnore] public PrintSettings? PrintSettings { get; set; }
    /// <summary>
    /// The TUS api location for resume function.
    /// </summary>
    [JsonIgnore] public string? TusLocation { get; set; }
    /// <summary>
    /// The expiry date of the TUS upload.
    /// </summary>
    [JsonIgnore] public DateTime? TusLocationExpiresAt { get; set; }
    /// <summary>
    /// Native printer job id
    /// </summary>
    [JsonProperty("nativeJobId")] public int? NativeJobId { get; set; }
    /// <summary>
    /// The driver job id
    /// </summary>
    [JsonProperty("driverJobId")] public string? DriverJobId { get; set; }
    /// <summary>
    /// IPP preselected print attributes
    /// </summary>
    [JsonIgnore] public IppPrintMetadata? IppPrintMetadata { get; set; }
    /// <summary>
    /// IPP id
    /// </summary>
    [JsonProperty("ippId")] public int? IppId { get; set; }

    public bool TusLocationExpired()
    {
        // With no expiry date the comparison is false, so the location never counts as expired.
        return TusLocationExpiresAt < DateTime.Now;
    }
}

/**
 * The PrintJobConfiguration type
 */
public class PrintJobConfiguration : ICloneable
{
    [JsonProperty("queue")] public Queue? Queue { get; set; }
    [JsonProperty("device")] public Device? Device { get; set; }

    /**
     * Clone of the configuration
     */
    public object Clone()
    {
        // The copy is shallow: Queue and Device objects are shared with the original.
        return MemberwiseClone();
    }
}

/**
 * Print settings (general)
 */
public class PrintSettings
{
    /// <summary>
    /// Use OBJECT: Orientation.PORTRAIT or Orientation.LANDSCAPE
    /// </summary>
    public string? Orientation { get; init; }
    public bool ToStaple { get; init; }
    /// <summary>
    /// Copies is the only setting that can change after construction; the others are init-only.
    /// </summary>
    public int Copies { get; set; }
    /// <summary>
    /// Use OBJECT: Binding.LEFT, Binding.RIGHT, Binding.TOP
    /// </summary>
    public string? Binding { get; init; }
    public bool ToPunch { get; init; }
    public bool IsGrayscale { get; init; }
    public bool IsDuplex { get; init; }
    /// <summary>
    /// Use OBJECT: PaperTray.Tray1, PaperTray.Tray2, PaperTray.Tray3, PaperTray.Tray4, PaperTray.ManualFeeder
    /// </summary>
    public string? PaperTray { get; init; }
    public bool IsTonerSave { get; init; }
}
