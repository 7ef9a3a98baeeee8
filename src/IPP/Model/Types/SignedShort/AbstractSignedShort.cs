using System.Buffers.Binary;

namespace PrintServer.IPP.Model.Types.SignedShort;

/// <summary>
/// A two-byte big-endian signed short: operation-id, status-code and the lengths of the wire format.
/// </summary>
public abstract class AbstractSignedShort : IEncode
{
    public short Value { get; set; }

    public static byte[] _Encode(int value)
    {
        var bytes = new byte[2];
        BinaryPrimitives.WriteInt16BigEndian(bytes, (short)value);
        return bytes;
    }

    public static short _Decode(byte[] encoded) => BinaryPrimitives.ReadInt16BigEndian(encoded);

    public byte[] Encode() => _Encode(Value);
}

public class SignedShort : AbstractSignedShort;

public class Operation : AbstractSignedShort
{
    public Operation(int value)
    {
        Value = (short)value;
    }
}
