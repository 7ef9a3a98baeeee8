/*
 * Holds a 32-bit signed value and converts it to and from four big-endian bytes; the subclasses
 * differ only in their value tag.
 */
using System.Buffers.Binary;

namespace PrintServer.IPP.Model.Types.SignedInteger;

/// <summary>
/// A four-byte big-endian signed integer (RFC 8010, 3.9), as value or as request-id.
/// </summary>
public abstract class AbstractSignedInteger(int value) : IType
{
    public int Value { get; } = value;

    /// <summary>
    /// For example, 1000 gives 00 00 03 E8.
    /// </summary>
    public static byte[] _Encode(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>
    /// Reads the first four bytes; a shorter array throws ArgumentOutOfRangeException, which
    /// IppParser.Read wraps.
    /// </summary>
    public static int _Decode(byte[] encoded) => BinaryPrimitives.ReadInt32BigEndian(encoded);

    public virtual int GetValueTag() => 0x21;

    public int GetLength() => 4;

    public dynamic GetValue() => Value;

    public byte[] Encode() => _Encode(Value);
}

public class Integer(int value) : AbstractSignedInteger(value);

public class Enum(int value) : AbstractSignedInteger(value)
{
    /// <summary>
    /// Enum keeps the integer encoding but uses tag 0x23 instead of 0x21.
    /// </summary>
    public override int GetValueTag() => 0x23;
}

public class RequestId(int value) : AbstractSignedInteger(value);
