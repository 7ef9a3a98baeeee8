/*
 * Answers a Get-Job-Attributes request with a successful response that echoes the request's
 * charset and natural-language attributes and reports the job as completed with no state reasons,
 * whatever job the request names.
 */
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types.SignedShort;
using PrintServer.IPP.Model.Types.SignedInteger;
using PrintServer.Services;

namespace PrintServer.IPP.OperationHandler;

/// <summary>
/// Handler for Get-Job-Attributes operation
/// Reports a fixed completed state for the requested job
/// </summary>
public class GetJobOperationHandler : IIppOperationHandler
{
    public GetJobOperationHandler(IPrintJobService printJobService, IIppService ippService)
    {
    }

    public bool Supports(Request request)
    {
        // GetJobAttributes operation
        return request.Operation.Value == IppOperation.GetJobAttributes;
    }

    public Task<Response> Handle(Request request)
    {
        var responseOperations = new OperationsAttributesGroup()
            .AddAttribute(request.OperationsAttributesGroup.FindAttribute("attributes-charset")!)
            .AddAttribute(request.OperationsAttributesGroup.FindAttribute("attributes-natural-language")!);

        var responseAttributes = new JobAttributesGroup();
        // Both job values are literals resolved through AttributeResolver, so every request gets
        // the same job-state and job-state-reasons.
        responseAttributes.AddAttribute(AttributeResolver.Resolve("job-state", ["completed"]));
        responseAttributes.AddAttribute(AttributeResolver.Resolve("job-state-reasons", ["none"]));

        // The response reuses the request's version and request id so the client can match the
        // reply to its request.
        return Task.FromResult(new Response(
            request.Version,
            new SignedShort { Value = StatusCode.SuccessfulOk },
            request.RequestId,
            responseOperations,
            [responseAttributes]));
    }
}
