/*
 * Prints over IPP. PreparePayload builds a Request for a job, and CreateStream turns the job and
 * that Request into a Stream. Endpoints are checked per device or per job. Print repeats
 * IPrinter's signature, so one method satisfies both.
 */
using PrintServer.Cloud.Model;
using PrintServer.IPP.Model.Transport;
using PrintServer.Model;
using System.IO;
using System.Threading.Tasks;

namespace PrintServer.IPP
{
  public interface IIppPrintService : IPrinter
  {

    Request PreparePayload(PrintJob printJob);

    Stream CreateStream(PrintJob printJob, Request request);

    Task ValidateIppEndpoint(Device device);

    Task ValidateIppEndpointOfPrintJob(PrintJob printJob);

    Task Print(PrintJob printJob);
  }
}
