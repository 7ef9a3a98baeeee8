/*
 * Manages local print jobs: adding, deleting, looking up by user, syncing, uploading, resetting
 * and error handling. It also raises PrintJobUpdated and forwards events toward the cloud.
 */
using PrintServer.Cloud.Model;
using PrintServer.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrintServer.Services
{

  public interface IPrintJobService
  {
    event EventHandler<PrintJobEventArgs> PrintJobUpdated;

    void NotifyPrintJobUpdated(PrintJob printJob);

    /// <summary>
    /// Has the same parameters as ICloudService.HandleEvent but returns void, so callers get
    /// nothing to await.
    /// </summary>
    void NotifyCloud(PrintJob printJob, CloudPrintJobEvent @event, string message = null, int? progress = null, Dictionary<string, object> attributes = null);

    /// <summary>
    /// setConfiguration and notifyCloud are flags the caller must choose explicitly; neither has a
    /// default.
    /// </summary>
    void Add(PrintJob printJob, bool setConfiguration);

    void Delete(PrintJob printJob, bool notifyCloud);

    List<PrintJob> GetPrintJobsByUser(int userId);

    PrintJob GetPrintJobById(int userId, string printJobId);

    /// <summary>
    /// Returns int?, so a name may resolve to no id.
    /// </summary>
    int? ResolveUserIdByName(string userName);

    Task ContinueLocalPullPrint(PrintJob printJob);

    Task UploadToCloud(PrintJob printJob);

    Task SyncPrintJobs(int userId);

    void Reset(PrintJob printJob);

    void HandleError(PrintJob printJob, Exception exception);
  }
}
