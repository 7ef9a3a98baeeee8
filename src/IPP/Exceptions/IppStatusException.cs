/*
 * Exception carrying an integer status code, set once at construction alongside its message.
 */
namespace PrintServer.IPP.Exceptions;

public class IppStatusException : Exception
{
    public int StatusCode { get; }

    public IppStatusException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
