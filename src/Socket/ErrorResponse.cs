/*
 * Wraps a CustomException as response data and marks the reply unsuccessful.
 */
using Newtonsoft.Json.Linq;

namespace PrintServer.Socket;

public class ErrorResponse : Response<CustomException>
{
    public ErrorResponse(CustomException ex)
    {
        Data = ex;
        Success = false;
    }
}
