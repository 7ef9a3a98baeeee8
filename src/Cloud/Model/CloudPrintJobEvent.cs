/*
 * Defines the cloud print job vocabulary: CloudPrintJobEvent lists what can happen to a job and
 * CloudPrintJobState the statuses it can be in. Each member carries a lower snake_case name in a
 * JsonProperty attribute. Numbering starts at 1, so the default value 0 of either enum matches no
 * member. Events are the type that ICloudService.HandleEvent and IPrintJobService.NotifyCloud
 * take.
 */
using Newtonsoft.Json;

namespace PrintServer.Cloud.Model
{

  /// <summary>
  /// Events run from 1 to 22 with no gaps; several come as a step followed by its success event,
  /// such as Transmit (10) and TransmitSuccess (11).
  /// </summary>
  public enum CloudPrintJobEvent
  {
    [JsonProperty(PropertyName = "approve")]
    Approve = 1,
    [JsonProperty(PropertyName = "create")]
    Create = 2,

    /// <summary>
    /// The processing events form a group of skip (3), start (4), success (5) and error (6).
    /// </summary>
    [JsonProperty(PropertyName = "processing_skip")]
    ProcessingSkip = 3,

    [JsonProperty(PropertyName = "processing_start")]
    ProcessingStart = 4,

    [JsonProperty(PropertyName = "processing_success")]
    ProcessingSuccess = 5,

    [JsonProperty(PropertyName = "processing_error")]
    ProcessingError = 6,

    [JsonProperty(PropertyName = "preprocess")]
    Preprocess = 7,

    [JsonProperty(PropertyName = "error")]
    Error = 8,

    [JsonProperty(PropertyName = "start")]
    Start = 9,

    [JsonProperty(PropertyName = "transmit")]
    Transmit = 10,

    [JsonProperty(PropertyName = "transmit_success")]
    TransmitSuccess = 11,

    [JsonProperty(PropertyName = "delete")]
    Delete = 12,

    [JsonProperty(PropertyName = "success")]
    Success = 13,

    [JsonProperty(PropertyName = "cancel")]
    Cancel = 14,

    [JsonProperty(PropertyName = "suspend")]
    Suspend = 15,

    [JsonProperty(PropertyName = "resume")]
    Resume = 16,

    [JsonProperty(PropertyName = "reset")]
    Reset = 17,

    /// <summary>
    /// Upload (18) and UploadSuccess (19) pair up the same way as Transmit and TransmitSuccess.
    /// </summary>
    [JsonProperty(PropertyName = "upload")]
    Upload = 18,

    [JsonProperty(PropertyName = "upload_success")]
    UploadSuccess = 19,

    [JsonProperty(PropertyName = "start_print")]
    StartPrint = 20,

    [JsonProperty(PropertyName = "request_transmission")]
    RequestTransmission = 21,

    [JsonProperty(PropertyName = "route_through_cloud")]
    RouteThroughCloud = 22,
  }

  /// <summary>
  /// States run from 1 to 13 with no gaps.
  /// </summary>
  public enum CloudPrintJobState
  {
    [JsonProperty(PropertyName = "initial")]
    Initial = 1,
    [JsonProperty(PropertyName = "printing")]
    Printing = 2,
    [JsonProperty(PropertyName = "error")]
    Error = 3,
    [JsonProperty(PropertyName = "finished")]
    Finished = 4,
    [JsonProperty(PropertyName = "ready_for_printing")]
    ReadyForPrinting = 5,
    [JsonProperty(PropertyName = "processing")]
    Processing = 6,
    [JsonProperty(PropertyName = "transmitting")]
    Transmitting = 7,
    [JsonProperty(PropertyName = "transmitted")]
    Transmitted = 8,
    [JsonProperty(PropertyName = "suspended")]
    Suspended = 9,

    /// <summary>
    /// Shares its wording with the RequestTransmission event (21).
    /// </summary>
    [JsonProperty(PropertyName = "transmission_requested")]
    TransmissionRequested = 10,
    [JsonProperty(PropertyName = "uploading")]
    Uploading = 11,
    [JsonProperty(PropertyName = "queued")]
    Queued = 12,

    [JsonProperty(PropertyName = "deleted")]
    Deleted = 13
  }
}
