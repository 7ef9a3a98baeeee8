/*
 * One handler per IPP operation: Supports tells whether it takes a request, and Handle builds the
 * response.
 */
using PrintServer.IPP.Model.Transport;
using System.Threading.Tasks;

namespace PrintServer.IPP
{

  public interface IIppOperationHandler
  {

    bool Supports(Request request);

    Task<Response> Handle(Request request);
  }
}
