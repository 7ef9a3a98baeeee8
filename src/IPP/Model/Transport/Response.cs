/*
 * Holds a parsed or built IPP response and encodes it as the header, then the groups in a fixed
 * order, then end-of-attributes.
 */
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Types;
using PrintServer.IPP.Model.Types.SignedInteger;
using PrintServer.IPP.Model.Types.SignedShort;
using Version = PrintServer.IPP.Model.Types.Version;

namespace PrintServer.IPP.Model.Transport;

/// <summary>
/// An IPP response (RFC 8010, 3.1.1): operation, unsupported, printer and job groups in that order.
/// </summary>
public class Response(
    Version version,
    SignedShort status,
    RequestId requestId,
    IAttributeGroup operationsAttributesGroup,
    List<JobAttributesGroup>? jobAttributesGroups = null,
    PrinterAttributesGroup? attributeGroups = null,
    UnsupportedAttributesGroup? unsupportedAttributesGroup = null) : IEncode
{
    public Version Version { get; } = version;
    public SignedShort? StatusCode { get; } = status;
    public RequestId RequestId { get; } = requestId;
    public IAttributeGroup OperationsAttributesGroup { get; } = operationsAttributesGroup;
    public List<JobAttributesGroup>? JobAttributesGroups { get; } = jobAttributesGroups;
    public PrinterAttributesGroup? PrinterAttributesGroup { get; } = attributeGroups;
    public UnsupportedAttributesGroup? UnsupportedAttributesGroup { get; } = unsupportedAttributesGroup;

    public byte[] Encode()
    {
        var groups = new List<IAttributeGroup> { OperationsAttributesGroup };
        // The unsupported group is written only when it has attributes, while the printer group is
        // written whenever it is set, even if it is empty.
        if (UnsupportedAttributesGroup?.Length() > 0)
        {
            groups.Add(UnsupportedAttributesGroup);
        }
        if (PrinterAttributesGroup != null)
        {
            groups.Add(PrinterAttributesGroup);
        }
        // Each job group follows as a separate group, in list order.
        groups.AddRange(JobAttributesGroups ?? []);

        // The header is two version bytes, two status bytes and four request-id bytes; version
        // "1.1", status 0 and id 7 give 01 01 00 00 00 00 00 07.
        return [.. Version.Encode(), .. StatusCode!.Encode(), .. RequestId.Encode(), .. groups.SelectMany(group => group.Encode()), (byte)DelimiterTag.END_OF_ATTRIBUTES];
    }
}
