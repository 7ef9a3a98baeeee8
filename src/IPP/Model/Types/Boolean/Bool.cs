namespace PrintServer.IPP.Model.Types.Boolean;

/// <summary>
/// A one-byte boolean value (RFC 8010, 3.9).
/// </summary>
public class Bool(bool value) : IType
{
    public bool Value { get; } = value;

    public int GetValueTag() => 0x22;

    public int GetLength() => 1;

    public dynamic GetValue() => Value;

    public byte[] Encode() => [(byte)(Value ? 0x01 : 0x00)];
}
