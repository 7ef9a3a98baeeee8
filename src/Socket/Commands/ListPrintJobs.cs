/*
 * Returns the authenticated user's print jobs as the response data; the request body is ignored.
 */
using PrintServer.Model;
using PrintServer.Services;
using Newtonsoft.Json.Linq;

namespace PrintServer.Socket.Commands;

public class ListPrintJobs : AbstractCommand<JObject, List<PrintJob>>
{
    private readonly IPrintJobService _printJobService;

    public ListPrintJobs(IPrintJobService printJobService)
    {
        _printJobService = printJobService;
    }

    public override void Execute(Request<JObject> request, Response<List<PrintJob>> response)
    {
        ValidateAuthenticated(request.Connection);
        response.Data = _printJobService.GetPrintJobsByUser(request.Connection.Token!.UserId);
    }
}
