using PrintServer.IPP.Model.Types.SignedInteger;
using SignedShort = PrintServer.IPP.Model.Types.SignedShort;
using String = PrintServer.IPP.Model.Types.String;

namespace PrintServer.IPP.Model.Types;

/// <summary>
/// Tags that open and close a collection value (RFC 8010, 3.1.6) and end the attribute groups.
/// </summary>
public enum DelimiterTag
{
    END_OF_ATTRIBUTES = 0x03,
    BEG_COLLECTION = 0x34,
    END_COLLECTION = 0x37,
    MEMBER_ATTR_NAME = 0x4A
}

/// <summary>
/// The version-number of a message, e.g. "1.1": one byte major, one byte minor.
/// </summary>
public class Version(string value) : IEncode
{
    public string Value { get; } = value;

    public byte[] Encode() => Value.Split('.').Select(byte.Parse).ToArray();
}

/// <summary>
/// rangeOfInteger as "lower:upper", e.g. "1:999".
/// </summary>
public class RangeOfInteger(string value) : IType
{
    public string Value { get; } = value;

    public int GetValueTag() => 0x33;

    public int GetLength() => 8;

    public dynamic GetValue() => Value;

    public byte[] Encode() => Value.Split(':').SelectMany(part => AbstractSignedInteger._Encode(int.Parse(part))).ToArray();
}

/// <summary>
/// resolution as "cross-feed:feed:units", e.g. "600:600:3" (units 3 is dots per inch).
/// </summary>
public class Resolution(string value) : IType
{
    public string Value { get; } = value;

    public int GetValueTag() => 0x32;

    public int GetLength() => 9;

    public dynamic GetValue() => Value;

    public byte[] Encode()
    {
        var parts = Value.Split(':').Select(int.Parse).ToArray();
        return [.. AbstractSignedInteger._Encode(parts[0]), .. AbstractSignedInteger._Encode(parts[1]), (byte)parts[2]];
    }
}

/// <summary>
/// A collection value; it encodes its members, the begCollection and endCollection around them
/// are written by whoever holds it.
/// </summary>
public class Collection(List<CollectionMember> value) : IType
{
    public List<CollectionMember> Value { get; } = value;

    public int GetValueTag() => (int)DelimiterTag.BEG_COLLECTION;

    public int GetLength() => 0;

    public dynamic GetValue() => Value;

    public virtual byte[] Encode() => Value.SelectMany(member => member.Encode()).ToArray();
}

/// <summary>
/// One member of a collection: a memberAttrName followed by its value (RFC 8010, 3.1.7). Used as
/// a value by itself, it is the collection of just that member.
/// </summary>
public class CollectionMember : Collection
{
    public string Name { get; }
    public IType MemberValue { get; }

    public CollectionMember(string name, IType value) : base([])
    {
        Name = name;
        MemberValue = value;
        Value.Add(this);
    }

    public override byte[] Encode()
    {
        var buffer = new List<byte> { (byte)DelimiterTag.MEMBER_ATTR_NAME };
        buffer.AddRange(SignedShort.AbstractSignedShort._Encode(0));
        buffer.AddRange(SignedShort.AbstractSignedShort._Encode(String.AbstractString._Encode(Name).Length));
        buffer.AddRange(String.AbstractString._Encode(Name));
        buffer.Add((byte)MemberValue.GetValueTag());
        buffer.AddRange(SignedShort.AbstractSignedShort._Encode(0));
        buffer.AddRange(SignedShort.AbstractSignedShort._Encode(MemberValue.GetLength()));
        buffer.AddRange(MemberValue.Encode());
        if (MemberValue is Collection)
        {
            buffer.Add((byte)DelimiterTag.END_COLLECTION);
            buffer.AddRange(SignedShort.AbstractSignedShort._Encode(0));
            buffer.AddRange(SignedShort.AbstractSignedShort._Encode(0));
        }
        return buffer.ToArray();
    }
}
