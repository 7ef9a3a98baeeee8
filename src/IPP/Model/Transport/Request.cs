using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Types;
using PrintServer.IPP.Model.Types.SignedInteger;
using PrintServer.IPP.Model.Types.SignedShort;
using Version = PrintServer.IPP.Model.Types.Version;

namespace PrintServer.IPP.Model.Transport;

/// <summary>
/// An IPP request (RFC 8010, 3.1.1); Data holds the document that follows the attributes.
/// </summary>
public class Request(Version version, Operation operation, RequestId requestId, OperationsAttributesGroup operationsAttributesGroup) : IEncode
{
    public Version Version { get; } = version;
    public Operation Operation { get; } = operation;
    public RequestId RequestId { get; } = requestId;
    public OperationsAttributesGroup OperationsAttributesGroup { get; } = operationsAttributesGroup;
    public List<JobAttributesGroup>? JobAttributesGroups { get; set; }
    public byte[] Data { get; set; } = [];

    /// <summary>
    /// The message up to and with the end-of-attributes tag; the document is not part of it.
    /// </summary>
    public byte[] Encode() =>
    [
        .. Version.Encode(), .. Operation.Encode(), .. RequestId.Encode(), .. OperationsAttributesGroup.Encode(),
        .. (JobAttributesGroups ?? []).SelectMany(group => group.Encode()), (byte)DelimiterTag.END_OF_ATTRIBUTES
    ];
}
