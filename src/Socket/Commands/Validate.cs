/*
 * Socket command that checks whether a device's IPP endpoint is usable for an authenticated
 * connection. It blocks on the service's async validation, and an IPP validation failure reaches
 * the client as a CustomException with LPD_SERVER_IPP_VALIDATION_FAILED.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PrintServer.IPP.Exceptions;
using PrintServer.IPP;
using PrintServer.Model;
using PrintServer.Services;
using PrintServer.Socket.Model;

namespace PrintServer.Socket.Commands;

public class Validate : AbstractCommand<DeviceRequest, JObject>
{
    private readonly IIppPrintService _ippPrintService;
    private readonly ILogger<Validate> _logger;

    public Validate(ILogger<Validate> logger, IIppPrintService ippPrintService)
    {
        _logger = logger;
        _ippPrintService = ippPrintService;
    }

    public override void Execute(Request<DeviceRequest> request, Response<JObject> response)
    {
        // Logged before the authentication check, so unauthenticated attempts appear in the debug
        // log too.
        _logger.LogDebug($"{request.Connection.Id}: Connect to {request.Data.Device.Id}");
        ValidateAuthenticated(request.Connection);
        try
        {
            // Wait() wraps any failure of the async check in an AggregateException, so the first
            // catch unwraps the IPP validation error. The second catch handles an
            // IppValidateException thrown by ValidateIppEndpoint itself before it returns a task.
            _ippPrintService.ValidateIppEndpoint(request.Data.Device).Wait();
        }
        catch (AggregateException e)
        {
            // An AggregateException with any other inner exception fails the command as it is.
            if (e.InnerException is IppValidateException)
            {
                throw new CustomException(e.InnerException.Message, ErrorCode.LPD_SERVER_IPP_VALIDATION_FAILED);
            }
            throw;
        }
        catch (IppValidateException e)
        {
            throw new CustomException(e.Message, ErrorCode.LPD_SERVER_IPP_VALIDATION_FAILED);
        }
    }
}
