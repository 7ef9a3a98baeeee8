using PrintServer.IPP.Model.Types.SignedInteger;
using PrintServer.IPP.Model.Types.SignedShort;
using System.Text;

namespace PrintServer.IPP;

/// <summary>
/// IppByteReader is a utility class for reading byte values from encoded IPP messages
/// </summary>
public abstract class IppByteReader
{
    /// <summary>
    /// Reads an integer from the beginning of the provided encoded list
    /// </summary>
    /// <param name="encodedList">List of encoded bytes</param>
    /// <returns>Decoded integer</returns>
    protected static int ReadInteger(List<byte> encodedList)
    {
        // Remove attribute name length (2 bytes) but not decoded because the attribute name length of 4 is already known
        encodedList.RemoveRange(0, 2);

        // After the two skipped length bytes, this expects exactly four value bytes; a shorter
        // list throws in RemoveRange.
        int encodedInteger = AbstractSignedInteger._Decode(encodedList.Take(4).ToArray());
        encodedList.RemoveRange(0, 4);

        return encodedInteger;
    }

    /// <summary>
    /// Reads a short from the beginning of the provided encoded list
    /// </summary>
    /// <param name="encodedList">List of encoded bytes</param>
    /// <returns>Decoded short</returns>
    protected int ReadShort(List<byte> encodedList)
    {
        int encodedShort = AbstractSignedShort._Decode(encodedList.Take(2).ToArray());
        encodedList.RemoveRange(0, 2);

        return encodedShort;
    }

    /// <summary>
    /// Reads a string from the beginning of the provided encoded list
    /// </summary>
    /// <param name="encodedList">List of encoded bytes</param>
    /// <returns>Decoded string</returns>
    protected static string ReadString(List<byte> encodedList)
    {
        short nameLength = AttributeNameLength(encodedList);
        // The length read first decides how many bytes are decoded and removed; a length of 0
        // gives an empty string and consumes only the two length bytes.
        string decodedString = Encoding.Default.GetString(encodedList.Take(nameLength).ToArray());

        encodedList.RemoveRange(0, nameLength);

        return decodedString;
    }

    /// <summary>
    /// Reads the length of the attribute name from the beginning of the encoded list
    /// </summary>
    /// <param name="encodedList">List of encoded bytes</param>
    /// <returns>Length of the attribute name</returns>
    private static short AttributeNameLength(List<byte> encodedList)
    {
        var nameLength = encodedList.Take(2);

        // The length is big-endian on the wire, so on little-endian hosts the bytes are reversed
        // before BitConverter reads them. For example, bytes 0x00 0x09 give 9.
        if (BitConverter.IsLittleEndian)
        {
            nameLength = nameLength.Reverse();
        }

        short calculatedNameLength = BitConverter.ToInt16(nameLength.ToArray());
        encodedList.RemoveRange(0, 2);

        return calculatedNameLength;
    }

    /// <summary>
    /// Reads integer bytes from the beginning of the provided encoded list
    /// </summary>
    /// <param name="encodedList">List of encoded bytes</param>
    /// <returns>Integer bytes</returns>
    protected static byte[] ReadIntegerBytes(List<byte> encodedList)
    {
        byte[] integerBytes = encodedList.Take(4).ToArray();
        encodedList.RemoveRange(0, 4);

        return integerBytes;
    }

    /// <summary>
    /// Reads shor bytes from the beginning of the provided encoded list
    /// </summary>
    /// <param name="encodedList">List of encoded bytes</param>
    /// <returns>Decoded short bytes</returns>
    protected static byte[] ReadShortBytes(List<byte> encodedList)
    {
        byte[] numberBytes = encodedList.Take(2).ToArray();
        encodedList.RemoveRange(0, 2);
        return numberBytes;
    }

    /// <summary>
    /// Reads a boolean value from the beginning of the encoded list
    /// </summary>
    /// <param name="encodedList">List of encoded bytes</param>
    /// <returns>Decoded boolean value</returns>
    protected static bool ReadBoolean(List<byte> encodedList)
    {
        encodedList.RemoveRange(0, 2);
        // Only a byte equal to 0x01 yields true; any other value, including 0x02, yields false.
        byte encodedBoolean = encodedList.Take(1).First();
        encodedList.RemoveRange(0, 1);

        return encodedBoolean == 0x01;
    }

    /// <summary>
    /// Reads a byte value from the beginning of the encoded list
    /// </summary>
    /// <param name="encodedList">List of encoded bytes</param>
    /// <returns>Decoded byte</returns>
    protected static byte ReadByte(List<byte> encodedList)
    {
        byte encodedByte = encodedList.Take(1).First();
        encodedList.RemoveRange(0, 1);
        return encodedByte;
    }

    /// <summary>
    /// Reads multiple byte values from the beginning of the encoded list
    /// </summary>
    /// <param name="encodedList">List of encoded bytes</param>
    /// <param name="count">Count of bytes to remove from the encoded list and return</param>
    /// <returns>Decoded bytes</returns>
    protected static byte[] ReadBytes(List<byte> encodedList, int count)
    {
        byte[] encodedByte = encodedList.Take(count).ToArray();
        // RemoveRange throws if fewer than count bytes remain, while Take alone would quietly
        // return fewer.
        encodedList.RemoveRange(0, count);
        return encodedByte;
    }

    /// <summary>
    /// Reads multiple resolution value from the beginning of the encoded list
    /// </summary>
    /// <param name="encodedList">List of encoded bytes</param>
    /// <returns>Decoded resolution as string</returns>
    protected static string ReadResolution(List<byte> encodedList)
    {
        short nameLength = AttributeNameLength(encodedList);
        byte[] resolutionBytes = encodedList.Take(nameLength).ToArray();
        // The value holds two four-byte integers followed by a one-byte unit. For example, 600,
        // 600 and unit 3 become "600:600:3".
        int cross = AbstractSignedInteger._Decode(resolutionBytes.Take(4).ToArray());
        int feed = AbstractSignedInteger._Decode(resolutionBytes.Skip(4).Take(4).ToArray());
        byte units = resolutionBytes.Skip(8).First();

        string resolution = $"{cross}:{feed}:{units}";
        // Exactly nine bytes are removed here, not nameLength, so the list advances by the fixed
        // size of a resolution value whatever the declared length is.
        encodedList.RemoveRange(0, 9);

        return resolution;
    }
}
