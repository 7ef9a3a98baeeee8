/*
 * IPP decode failure that keeps the raw encoded bytes and the inner cause.
 */
namespace PrintServer.IPP.Exceptions;

public class IppDecodeException(string message, Exception inner, byte[] encoded) : Exception(message, inner)
{
    public byte[] Encoded { get; init; } = encoded;
}
