/*
 * Decodes a binary IPP message into its version, operation or status code, request-id, attribute
 * groups and trailing document bytes, and the two subclasses turn that into a Request or a
 * Response. Read walks one byte list tag by tag. A delimiter tag opens a new group, any other tag
 * is a value tag whose name and value go into the latest group, and end-of-attributes stops the
 * walk. ReadValue picks the type by value tag and recurses through ReadCollection for nested
 * collections. The reader calls take bytes off the front of that one list, so whatever is left at
 * the end is the document.
 */
using PrintServer.IPP.Exceptions;
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types;
using PrintServer.IPP.Model.Types.Boolean;
using PrintServer.IPP.Model.Types.SignedInteger;
using PrintServer.IPP.Model.Types.SignedShort;
using PrintServer.IPP.Model.Types.String;
using Attribute = PrintServer.IPP.Model.Attributes.Attribute;
using Enum = PrintServer.IPP.Model.Types.SignedInteger.Enum;
using Uri = PrintServer.IPP.Model.Types.String.Uri;
using Version = PrintServer.IPP.Model.Types.Version;

namespace PrintServer.IPP;

/// <summary>
/// Reads the binary IPP message of RFC 8010: version, operation or status, request-id, the
/// attribute groups up to end-of-attributes, then the document data.
/// </summary>
public abstract class IppParser : IppByteReader
{
    /// <summary>
    /// Code is the operation-id for a request and the status-code for a response; Data is
    /// everything after end-of-attributes, and is empty when nothing follows.
    /// </summary>
    protected record Message(Version Version, short Code, RequestId RequestId, List<AbstractAttributeGroup> Groups, byte[] Data);

    protected Message Read(byte[] encoded)
    {
        try
        {
            // The array becomes a list so the reader calls can consume bytes from its front as
            // they go.
            var list = encoded.ToList();
            // Two bytes, major then minor; the bytes 1 and 1 become "1.1" in the returned Version.
            var version = ReadBytes(list, 2);
            var code = (short)ReadShort(list);
            // Four big-endian bytes, so 00 00 00 07 gives request-id 7.
            var requestId = new RequestId(AbstractSignedInteger._Decode(ReadIntegerBytes(list)));
            var groups = new List<AbstractAttributeGroup>();

            var tag = ReadByte(list);
            while (tag != (byte)DelimiterTag.END_OF_ATTRIBUTES)
            {
                // Tags below 0x10 are delimiter tags and each one starts a new group, so a second
                // job group tag adds a second group. An unknown group tag throws
                // UnknownAttributeGroupException, which the catch below does not wrap.
                if (tag < 0x10)
                {
                    groups.Add(tag switch
                    {
                        OperationsAttributesGroup.TAG => new OperationsAttributesGroup(),
                        JobAttributesGroup.TAG => new JobAttributesGroup(),
                        PrinterAttributesGroup.TAG => new PrinterAttributesGroup(),
                        UnsupportedAttributesGroup.TAG => new UnsupportedAttributesGroup(),
                        _ => throw new UnknownAttributeGroupException($"Unknown attribute group tag 0x{tag:X2}")
                    });
                }
                else
                {
                    // A value tag that comes before any group tag cannot be placed, so decoding
                    // fails.
                    var group = groups.LastOrDefault() ?? throw new IppDecodeException("Attribute outside of a group", null!, encoded);
                    var name = ReadString(list);
                    var value = ReadValue(tag, list);
                    if (name == "")
                    {
                        // an additional value of the attribute before it (1setOf)
                        var previous = group.Attributes.LastOrDefault() ?? throw new IppDecodeException("Additional value without attribute", null!, encoded);
                        // The extra value goes to the last attribute of the current group; a
                        // name-less value right after a group tag has no attribute to join and
                        // throws.
                        previous.Types.Add(value);
                    }
                    else
                    {
                        group.AddAttribute(value is Collection ? new CollectionAttribute(name, [value]) : new Attribute(name, [value]));
                    }
                }
                tag = ReadByte(list);
            }

            return new Message(new Version($"{version[0]}.{version[1]}"), code, requestId, groups, list.ToArray());
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException)
        {
            // The wrapped exception keeps the whole input; UnknownTypeException and the other IPP
            // exceptions pass through unchanged.
            throw new IppDecodeException("Could not decode IPP message: " + e.Message, e, encoded);
        }
    }

    /// <summary>
    /// The caller has already read the attribute name. Fixed-size types are decoded directly, and
    /// every other known tag is read as a length-prefixed string.
    /// </summary>
    private IType ReadValue(byte tag, List<byte> list)
    {
        switch (tag)
        {
            case 0x21:
                return new Integer(ReadInteger(list));
            case 0x22:
                return new Bool(ReadBoolean(list));
            case 0x23:
                return new Enum(ReadInteger(list));
            case 0x32:
                return new Resolution(ReadResolution(list));
            case 0x33:
                // A two-byte length is read, then that many bytes; the bytes 00 00 00 01 00 00 03
                // E7 become "1:999".
                var range = ReadBytes(list, ReadShort(list));
                return new RangeOfInteger($"{AbstractSignedInteger._Decode(range[..4])}:{AbstractSignedInteger._Decode(range[4..8])}");
            case (byte)DelimiterTag.BEG_COLLECTION:
                // For begCollection this consumes the tag's own empty value before the members
                // start.
                ReadString(list);
                return ReadCollection(list);
        }

        // An unknown tag has its value consumed before UnknownTypeException is thrown.
        var text = ReadString(list);
        return tag switch
        {
            0x30 => new OctetString(text),
            0x41 => new TextWithoutLanguage(text),
            0x42 => new NameWithoutLanguage(text),
            0x44 => new Keyword(text),
            0x45 => new Uri(text),
            0x47 => new Charset(text),
            0x48 => new NaturalLanguage(text),
            0x49 => new MimeMediaType(text),
            _ => throw new UnknownTypeException($"Unknown value tag 0x{tag:X2}")
        };
    }

    /// <summary>
    /// Reads the members up to endCollection; a value without memberAttrName is one more value of
    /// the member before it.
    /// </summary>
    private Collection ReadCollection(List<byte> list)
    {
        var members = new List<CollectionMember>();
        while (true)
        {
            // Each item starts with a tag and a name that is empty inside a collection, so the
            // name is read and discarded.
            var tag = ReadByte(list);
            ReadString(list);
            if (tag == (byte)DelimiterTag.END_COLLECTION)
            {
                // endCollection also carries an empty value, which is read off so the next tag
                // starts on a clean boundary.
                ReadString(list);
                return new Collection(members);
            }

            // A value with no memberAttrName before it takes the previous member's name, or ""
            // when it is the first member.
            var name = members.LastOrDefault()?.Name ?? "";
            if (tag == (byte)DelimiterTag.MEMBER_ATTR_NAME)
            {
                // memberAttrName carries the member name as its value, and the member's own value
                // tag and empty name follow it.
                name = ReadString(list);
                tag = ReadByte(list);
                ReadString(list);
            }
            members.Add(new CollectionMember(name, ReadValue(tag, list)));
        }
    }
}

public class IppRequestParser : IppParser, IIppParser<Request>
{
    /// <summary>
    /// The first operations group is used, or an empty one if the message had none; every job group
    /// is kept, and printer or unsupported groups are dropped.
    /// </summary>
    public Request Parse(byte[] encoded)
    {
        var message = Read(encoded);
        return new Request(
            message.Version,
            new Operation(message.Code),
            message.RequestId,
            message.Groups.OfType<OperationsAttributesGroup>().FirstOrDefault() ?? new OperationsAttributesGroup())
        {
            JobAttributesGroups = message.Groups.OfType<JobAttributesGroup>().ToList(),
            Data = message.Data
        };
    }
}

public class IppResponseParser : IppParser, IIppParser<Response>
{
    public Response Parse(byte[] encoded)
    {
        // The code becomes the status. The first operations, printer and unsupported groups are
        // kept, and the last two are null when absent; all job groups are kept.
        var message = Read(encoded);
        return new Response(
            message.Version,
            new SignedShort { Value = message.Code },
            message.RequestId,
            message.Groups.OfType<OperationsAttributesGroup>().FirstOrDefault() ?? new OperationsAttributesGroup(),
            message.Groups.OfType<JobAttributesGroup>().ToList(),
            message.Groups.OfType<PrinterAttributesGroup>().FirstOrDefault(),
            message.Groups.OfType<UnsupportedAttributesGroup>().FirstOrDefault());
    }
}
