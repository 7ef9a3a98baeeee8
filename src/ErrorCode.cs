using Newtonsoft.Json;

namespace PrintServer
{
    /// <summary>
    /// Serialized through EnumStringConverter, so each value is written as its JsonProperty name
    /// rather than its number. The names equal the ErrorMessages constants; changing one side alone
    /// makes the two disagree.
    /// </summary>
    [JsonConverter(typeof(EnumStringConverter))]
    public enum ErrorCode
    {
        [JsonProperty("upload_failed")]
        UploadFailed,
        [JsonProperty("cancel_failed")]
        CancelFailed,
        [JsonProperty("delete_failed")]
        DeleteFailed,
        [JsonProperty("transmit_failed")]
        TransmitFailed,
        [JsonProperty("session_already_active")]
        SessionAlreadyActive,
        [JsonProperty("retry_failed")]
        RetryFailed,
        [JsonProperty("authentication_failed")]
        AuthenticationFailed,
        [JsonProperty("authentication_required")]
        AuthenticationRequired,
        [JsonProperty("unauthorized")]
        Unauthorized,
        [JsonProperty("gone")]
        Gone,
        [JsonProperty("bad_request")]
        BadRequest,
        [JsonProperty("invalid_response")]
        InvalidResponse,
        [JsonProperty("connection_error")]
        ConnectionError,
        [JsonProperty("fatal_error")]
        FatalError,
        [JsonProperty("license_required")]
        LicenseRequired,
        [JsonProperty("hybrid_print_failed")]
        HybridPrintFailed,
        [JsonProperty("ipp_print_failed")]
        IppPrintFailed,
        [JsonProperty("ipp_print_failed_client_error")]
        IppPrintFailedClientError,
        [JsonProperty("ipp_print_failed_server_error")]
        IppPrintFailedServerError,
        [JsonProperty("print_job_not_found")]
        PrintJobNotFound
    }
}
