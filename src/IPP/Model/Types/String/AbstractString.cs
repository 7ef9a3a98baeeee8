/*
 * Holds a text value and writes it as UTF-8 with no length prefix. Each subclass only supplies the
 * value tag that IppParser maps back to that class.
 */
using System.Text;

namespace PrintServer.IPP.Model.Types.String;

/// <summary>
/// A text value of IPP, written as its UTF-8 bytes (RFC 8010, 3.9).
/// </summary>
public abstract class AbstractString(string value) : IType
{
    public string Value { get; } = value;

    /// <summary>
    /// No length is written here; CollectionMember, for example, writes the two-byte length
    /// separately from GetLength.
    /// </summary>
    public static byte[] _Encode(string value) => Encoding.UTF8.GetBytes(value);

    public abstract int GetValueTag();

    /// <summary>
    /// Counts UTF-8 bytes, not characters, so "é" gives 2 and the written length matches the
    /// encoded bytes.
    /// </summary>
    public int GetLength() => Encoding.UTF8.GetByteCount(Value);

    public dynamic GetValue() => Value;

    public byte[] Encode() => _Encode(Value);
}

public class OctetString(string value) : AbstractString(value)
{
    public override int GetValueTag() => 0x30;
}

public class TextWithoutLanguage(string value) : AbstractString(value)
{
    public override int GetValueTag() => 0x41;
}

public class NameWithoutLanguage(string value) : AbstractString(value)
{
    public override int GetValueTag() => 0x42;
}

public class Keyword(string value) : AbstractString(value)
{
    public override int GetValueTag() => 0x44;
}

public class Uri(string value) : AbstractString(value)
{
    public override int GetValueTag() => 0x45;
}

public class Charset(string value) : AbstractString(value)
{
    public override int GetValueTag() => 0x47;
}

public class NaturalLanguage(string value) : AbstractString(value)
{
    public override int GetValueTag() => 0x48;
}

public class MimeMediaType(string value) : AbstractString(value)
{
    public override int GetValueTag() => 0x49;
}
