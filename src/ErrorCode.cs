/*
 * Lists the error codes exchanged as JSON, which are read and written through EnumStringConverter.
 * The first twenty members carry JsonProperty names and are written as those snake_case strings.
 * The remaining members have explicit numeric values and no attribute, so they travel as integers.
 * String input matches attribute names regardless of case, and integer input maps to a member by
 * its value.
 */
using Newtonsoft.Json;

namespace PrintServer
{
    [JsonConverter(typeof(EnumStringConverter))]
    public enum ErrorCode
    {
        /// <summary>
        /// Without explicit values these members are numbered 0 to 19 in order, UploadFailed being
        /// 0 and PrintJobNotFound 19. Inserting or reordering members here changes the integers
        /// they read and write, and 0 is also the value of an unset ErrorCode.
        /// </summary>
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
        PrintJobNotFound,

        /// <summary>
        /// These values are fixed explicitly and are not contiguous, so a new member needs its own
        /// value. They have no JsonProperty name, so a JSON string never maps to them; only their
        /// number does.
        /// </summary>
        LPD_SERVER_FATAL_DURING_COMMAND_EXECUTION = 122001,
        LPD_SERVER_TOKEN_CORRUPTED = 122002,
        LPD_SERVER_AUTHENTICATION_FAILED_NO_PUBLIC_KEY = 122003,
        LPD_SERVER_TOKEN_INVALID = 122004,
        LPD_SERVER_TOKEN_EXPIRED = 122005,
        LPD_SERVER_WRONG_CUSTOMER = 122006,
        LPD_SERVER_WRONG_USER = 122007,
        LPD_SERVER_ACTIVE_SESSION = 122008,
        LPD_SERVER_AUTHORIZATION_REQUIRED = 122009,
        LPD_SERVER_PRINTJOB_NOT_FOUND = 122010,
        LPD_SERVER_UPLOAD_FAILED_NO_CONNECTION = 122011,
        LPD_SERVER_UPLOAD_FATAL_ERROR = 122012,
        LPD_SERVER_UPLOAD_FAILED_LICENSE_REQUIRED = 122013,
        LPD_SERVER_UPLOAD_FAILED_UNAUTHORIZED = 122014,
        LPD_SERVER_UPLOAD_TUS_ERROR = 122015,
        LPD_SERVER_BAD_REQUEST = 122016,
        LPD_SERVER_UPLOAD_FAILED = 122017,
        LPD_SERVER_CANCEL_FAILED_NOT_RUNNING = 122018,
        LPD_SERVER_DELETE_FAILED_INVALID_STATE = 122019,
        LPD_SERVER_DELETE_FAILED = 122020,
        LPD_SERVER_RETRY_FAILED_INVALID_STATE = 122021,
        LPD_SERVER_UNAUTHORIZED = 122022,
        LPD_SERVER_COULD_NOT_ACCESS_METADATA = 122024,
        LPD_SERVER_COULD_NOT_CREATE_USER_FOLDER = 122025,
        LPD_SERVER_COULD_NOT_WRITE_USER_DATA = 122026,
        LPD_SERVER_MACHINE_USERNAME_ALREADY_ACTIVE = 122027,
        LPD_SERVER_AUTHENTICATION_FAILED = 122028,
        LPD_SERVER_UNKNOWN_COMMAND = 122029,
        LPD_SERVER_HELLO_FAILED = 122030,
        LPD_SERVER_COULD_NOT_CLEAR_USER_FOLDER = 122031,
        LPD_SERVER_NOTIFICATION_FAILED_UNAUTHORIZED = 122032,
        LPD_SERVER_INVALID_RESPONSE = 122033,
        LPD_SERVER_UPLOAD_FAILED_TARGET_FORBIDDEN = 122034,
        LPD_SERVER_NO_CUSTOMER = 122035,
        /// <summary>
        /// Numbering jumps here to 122101 and later to 122200. No member has 122023 or 122104, so
        /// Enum.ToObject on either integer yields an unnamed ErrorCode value.
        /// </summary>
        LPD_SERVER_IPP_PRINTER_NOT_AVAILABLE = 122101,
        LPD_SERVER_IPP_CLIENT_ERROR = 122102,
        LPD_SERVER_IPP_SERVER_ERROR = 122103,
        LPD_SERVER_FATAL_DURING_PRINT = 122105,
        LPD_CLOUD_SERVICE_UNAUTHORIZED = 122200,
        LPD_CLOUD_SERVICE_INVALID_STATE = 122201,
        LPD_SERVER_HYBRID_PRINT_ERROR = 122202,
        LPD_SERVER_IPP_VALIDATION_FAILED = 122203,
        LPD_SERVER_GONE = 122204,
        LPD_SERVER_MULTI_USER_MODE_UNAUTHORIZED_ERROR = 122205,
        LPD_SERVER_SINGLE_USER_MODE_ACTIVE_SESSION = 122206,
    }
}
