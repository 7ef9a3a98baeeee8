/*
 * Serves one IPP-over-HTTP exchange: the whole body is read into memory and parsed, and the first
 * registered operation handler that supports the request builds the response, which is encoded
 * into the HTTP body. Input that cannot be decoded gets a bare HTTP 400. A missing handler or an
 * IppStatusException becomes an IPP status response sent with the default HTTP status.
 */
using PrintServer.IPP.Exceptions;
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types.SignedShort;

namespace PrintServer.IPP;

/// <summary>
/// Answers POST /ipp/print: parses the request, hands it to the operation handler that supports
/// it and writes the encoded response as application/ipp.
/// </summary>
public class IppRequestHandler(ILogger<IppRequestHandler> logger, IIppParser<Request> parser, IEnumerable<IIppOperationHandler> handlers) : IIppRequestHandler
{
    public async Task Handle(HttpContext context)
    {
        using var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body);

        Request request;
        try
        {
            request = parser.Parse(body.ToArray());
        }
        catch (Exception e) when (e is IppDecodeException or UnknownTypeException or UnknownAttributeGroupException)
        {
            // Without a parsed request there is nothing to answer in IPP, so the reply is HTTP 400
            // with an empty body.
            logger.LogWarning("Could not parse IPP request: {message}", e.Message);
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        Response response;
        try
        {
            // Handlers are asked in registration order, and the first one whose Supports returns
            // true handles the request.
            var handler = handlers.FirstOrDefault(handler => handler.Supports(request));
            response = handler != null
                ? await handler.Handle(request)
                : StatusResponse(request, StatusCode.ServerErrorOperationNotSupported);
        }
        catch (IppStatusException e)
        {
            logger.LogWarning("IPP operation {operation} failed: {message}", request.Operation.Value, e.Message);
            // Only IppStatusException is turned into a status response; any other exception leaves
            // this method.
            response = StatusResponse(request, (short)e.StatusCode);
        }

        context.Response.ContentType = "application/ipp";
        await context.Response.Body.WriteAsync(response.Encode());
    }

    /// <summary>
    /// A response with only the status and the request's charset and natural language.
    /// </summary>
    public static Response StatusResponse(Request request, short status)
    {
        var operations = new OperationsAttributesGroup();
        foreach (var name in new[] { "attributes-charset", "attributes-natural-language" })
        {
            // FindAttribute yields null when the request lacks the attribute, and then "utf-8" or
            // "en" is used instead.
            operations.AddAttribute(request.OperationsAttributesGroup.FindAttribute(name) ?? AttributeResolver.Resolve(name, name == "attributes-charset" ? "utf-8" : "en"));
        }
        // The job group list is empty but not null, so handlers can add job groups to the returned
        // response.
        return new Response(request.Version, new SignedShort { Value = status }, request.RequestId, operations, []);
    }
}
