/*
 * Round-trips IPP messages through the encoder and the parsers without the service. One test sends
 * a request with a set of keywords, a nested media-col collection, resolution and range values and
 * trailing document data. Another sends a response whose printer and job groups come from
 * AttributeResolver and IppService. The last feeds malformed input, which must raise
 * IppDecodeException for every truncation and dedicated exceptions for unknown value and group
 * tags. Operations() supplies the charset and natural-language attributes that lead each message.
 */
using PrintServer.IPP;
using PrintServer.IPP.Exceptions;
using PrintServer.IPP.Model.Attributes;
using PrintServer.IPP.Model.Transport;
using PrintServer.IPP.Model.Types;
using PrintServer.IPP.Model.Types.SignedInteger;
using PrintServer.IPP.Model.Types.SignedShort;
using PrintServer.IPP.Model.Types.String;
using Attribute = PrintServer.IPP.Model.Attributes.Attribute;
using CollectionAttribute = PrintServer.IPP.Model.Attributes.CollectionAttribute;
using Version = PrintServer.IPP.Model.Types.Version;

namespace PrintServer.Tests;

public class IppWireTests
{
    /// <summary>
    /// The cast is needed because AddAttribute's chained result is typed as a base group, not
    /// OperationsAttributesGroup.
    /// </summary>
    private static OperationsAttributesGroup Operations() => (OperationsAttributesGroup)new OperationsAttributesGroup()
        .AddAttribute(new Attribute("attributes-charset", [new Charset("utf-8")]))
        .AddAttribute(new Attribute("attributes-natural-language", [new NaturalLanguage("en")]));

    [Fact]
    public void RequestWithCollectionAndSetOfValuesComesBackFromTheParser()
    {
        var operations = Operations();
        operations.AddAttribute(new Attribute("requested-attributes", [new Keyword("job-id"), new Keyword("job-state")]));
        var job = new JobAttributesGroup();
        // media-size's member value is itself a Collection, so the parser has to handle nesting
        // one level deep.
        job.AddAttribute(new CollectionAttribute("media-col", [new Collection([
            new CollectionMember("media-size", new Collection([
                new CollectionMember("x-dimension", new Integer(21000)),
                new CollectionMember("y-dimension", new Integer(29700))])),
            new CollectionMember("media-source", new Keyword("tray-1"))])]));
        job.AddAttribute(new Attribute("copies", [new Integer(3)]));
        // Resolution and range are written as colon-separated strings and must read back
        // unchanged.
        job.AddAttribute(new Attribute("printer-resolution", [new Resolution("600:600:3")]));
        job.AddAttribute(new Attribute("page-ranges", [new RangeOfInteger("1:999")]));
        var request = new Request(new Version("2.0"), new Operation(IppOperation.PrintJob), new RequestId(42), operations) { JobAttributesGroups = [job] };

        var parsed = new IppRequestParser().Parse([.. request.Encode(), .. "%PDF-1.4"u8.ToArray()]);

        Assert.Equal("2.0", parsed.Version.Value);
        Assert.Equal(IppOperation.PrintJob, parsed.Operation.Value);
        Assert.Equal(42, parsed.RequestId.Value);
        Assert.Equal(["job-id", "job-state"], parsed.OperationsAttributesGroup.FindAttribute("requested-attributes").Types.Select(t => (string)t.GetValue()));
        var parsedJob = parsed.JobAttributesGroups!.Single();
        var mediaCol = (Collection)parsedJob.FindAttribute("media-col").Types.Single();
        var mediaSize = (Collection)mediaCol.Value[0].MemberValue;
        Assert.Equal(("media-size", "x-dimension", 21000), (mediaCol.Value[0].Name, mediaSize.Value[0].Name, (int)mediaSize.Value[0].MemberValue.GetValue()));
        Assert.Equal(("media-source", "tray-1"), (mediaCol.Value[1].Name, (string)mediaCol.Value[1].MemberValue.GetValue()));
        Assert.Equal(3, parsedJob.FindAttribute("copies").Types[0].GetValue());
        Assert.Equal("600:600:3", parsedJob.FindAttribute("printer-resolution").Types[0].GetValue());
        Assert.Equal("1:999", parsedJob.FindAttribute("page-ranges").Types[0].GetValue());
        // The bytes after the attribute groups come back as Data.
        Assert.Equal("%PDF-1.4"u8.ToArray(), parsed.Data);
        // Re-encoding the parsed request gives the same bytes, so nothing was lost or reordered.
        Assert.Equal(request.Encode(), parsed.Encode());
    }

    [Fact]
    public void ResponseWithItsGroupsComesBackFromTheParser()
    {
        var printer = new PrinterAttributesGroup();
        // Keyword names resolve to their operation numbers: print-job is 2 and get-jobs is 10.
        printer.AddAttribute(AttributeResolver.Resolve("operations-supported", ["print-job", "get-jobs"]));
        printer.AddAttribute(AttributeResolver.Resolve("printer-is-accepting-jobs", true));
        // an enum given as its number, and a name the table lacks, which is left out
        printer.AddAttribute(AttributeResolver.Resolve("orientation-requested-supported", [3, "landscape", "sideways"]));
        // IppService builds one job group per PrintJob, here holding only job-id and job-state.
        var jobs = new IppService().GetJobAttributesGroups([new Model.PrintJob { IppId = 7 }, new Model.PrintJob { IppId = 8 }], ["job-id", "job-state"]);
        var response = new Response(new Version("1.1"), new SignedShort { Value = StatusCode.SuccessfulOk }, new RequestId(5), Operations(), jobs, printer);

        var parsed = new IppResponseParser().Parse(response.Encode());

        Assert.Equal(StatusCode.SuccessfulOk, parsed.StatusCode!.Value);
        Assert.Equal(5, parsed.RequestId.Value);
        Assert.Equal("utf-8", parsed.OperationsAttributesGroup.FindAttribute("attributes-charset").Types[0].GetValue());
        Assert.Equal([2, 10], parsed.PrinterAttributesGroup!.FindAttribute("operations-supported").Types.Select(t => (int)t.GetValue()));
        Assert.True(parsed.PrinterAttributesGroup.FindAttribute("printer-is-accepting-jobs").Types[0].GetValue());
        // The number 3 passes through, landscape becomes 4 and sideways is dropped.
        Assert.Equal([3, 4], parsed.PrinterAttributesGroup.FindAttribute("orientation-requested-supported").Types.Select(t => (int)t.GetValue()));
        Assert.Equal([7, 8], parsed.JobAttributesGroups!.Select(group => (int)group.FindAttribute("job-id").Types[0].GetValue()));
        // A new PrintJob reports job-state 3, the IPP pending state.
        Assert.Equal(3, parsed.JobAttributesGroups![0].FindAttribute("job-state").Types[0].GetValue());
    }

    [Fact]
    public void MessagesThatCannotBeReadFailWithTheirOwnException()
    {
        var request = new Request(new Version("1.1"), new Operation(IppOperation.GetJobs), new RequestId(1), Operations()).Encode();

        // Every prefix shorter than the whole message, including the empty one, must fail with
        // IppDecodeException carrying exactly the bytes it was given.
        for (var length = 0; length < request.Length; length++)
        {
            var truncated = request[..length];
            var exception = Assert.Throws<IppDecodeException>(() => new IppRequestParser().Parse(truncated));
            Assert.Equal(truncated, exception.Encoded);
        }

        // The first 9 bytes are the 8-byte header and the operation group tag. They are followed
        // by value tag 0x7f, which the parser has no type for, a one-letter name, an empty value
        // and the end tag.
        byte[] unknownValueTag = [.. request[..9], 0x7f, 0x00, 0x01, (byte)'x', 0x00, 0x00, 0x03];
        Assert.Throws<UnknownTypeException>(() => new IppRequestParser().Parse(unknownValueTag));

        // Directly after the header, 0x0e stands where a group tag is expected, and it is not one
        // the parser knows.
        byte[] unknownGroupTag = [.. request[..8], 0x0e, 0x03];
        Assert.Throws<UnknownAttributeGroupException>(() => new IppResponseParser().Parse(unknownGroupTag));
    }
}
