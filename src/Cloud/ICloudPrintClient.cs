using PrintServer.Model;

namespace PrintServer.Cloud;

/// <summary>
/// Uploads print jobs to the cloud; PrintJobService calls its Print and listens to PrintJobUpdated.
/// </summary>
public interface ICloudPrintClient : IPrinter
{
}
