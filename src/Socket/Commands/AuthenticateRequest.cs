/*
 * JSON message bodies for the socket handshake: HelloRequest names the machine and user, and
 * AuthenticateRequest adds an access token and a print-job configuration. AuthenticateResponse
 * reports whether the token had expired. JsonProperty maps each property to its camelCase key.
 */
using Newtonsoft.Json;
using PrintServer.Model;

namespace PrintServer.Socket.Commands;


public class AuthenticateRequest : HelloRequest
{
    [JsonProperty("accessToken")]
    public string AccessToken { get; set; }

    [JsonProperty("printJobConfiguration")]
    public PrintJobConfiguration PrintJobConfiguration { get; set; }
}

public class HelloRequest
{
    
    [JsonProperty("machineName")]
    public string MachineName { get; set; }
    [JsonProperty("userName")]
    public string UserName { get; set; }
}

public class AuthenticateResponse
{
    /// <summary>
    /// Set when an expired token signed the connection in offline mode.
    /// </summary>
    [JsonProperty("tokenExpired")]
    public bool TokenExpired { get; set; }
}
