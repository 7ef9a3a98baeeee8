/*
 * Cloud-side operations on a local PrintJob: finding its cloud counterpart, reporting events and
 * progress, and reading queues, devices and print settings. Every member except CreateEvent takes
 * the PrintJob it concerns, and all are asynchronous.
 */
using PrintServer.Cloud.Model;
using PrintServer.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrintServer.Cloud
{

  public interface ICloudService
  {


    /// <summary>
    /// refresh and attributes are optional, defaulting to false and null.
    /// </summary>
    Task<CloudPrintJob> ResolveCloudPrintJob(PrintJob printJob, bool refresh = false, CloudPrintAttributes attributes = null);

    /// <summary>
    /// Reports one CloudPrintJobEvent, with an optional message, progress and attribute map, and
    /// yields the resulting CloudPrintJobTransition.
    /// </summary>
    Task<CloudPrintJobTransition> HandleEvent(PrintJob printJob, CloudPrintJobEvent @event, string message = null, int? progress = null, Dictionary<string, object> attributes = null);

    Task<CloudPrintJob> UpdateProgress(PrintJob printJob);

    /// <summary>
    /// Needs both a device id and a queue id.
    /// </summary>
    Task<Device> ResolveDeviceInQueue(PrintJob printJob, int deviceId, int queueId);

    Task<Queue> GetQueue(PrintJob printJob, int queueId);

    Task<CloudPrintAttributes> GetPrintSettings(PrintJob printJob);

    Task<Event> CreateEvent(string message, ErrorCode errorCode, string debug = null, string token = null);
  }
}
