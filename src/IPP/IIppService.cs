/*
 * Creates IPP job ids, reads the user name from a request and builds job attribute groups.
 * GetJobAttributesGroups has two overloads, taking the requested attributes either as IType values
 * or as plain name strings.
 */
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types;
using PrintServer.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrintServer.IPP
{

  public interface IIppService
  {

    Task<int> CreateIppPrintJobId();

    string GetUserName(Request request);

    List<JobAttributesGroup> GetJobAttributesGroups(List<PrintJob> printJobs, List<IType> requestedAttributes);
    List<JobAttributesGroup> GetJobAttributesGroups(List<PrintJob> printJobs, List<string> requestedAttributes);
  }
}
