/*
 * Holds twenty string constants, each spelled exactly like one JsonProperty name on ErrorCode, so
 * the wire strings are available as plain strings.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using System.Net.WebSockets;

namespace PrintServer
{
    /// <summary>
    /// Nothing links these constants to the ErrorCode attributes at compile time. Renaming a
    /// JsonProperty name there without changing the matching constant here leaves the two
    /// disagreeing.
    /// </summary>
    public class ErrorMessages
    {
        /// <summary>
        /// The order here differs from ErrorCode, which does no harm for strings, whereas
        /// reordering the enum would change its implicit numbers.
        /// </summary>
        public const string LICENSE_REQUIRED = "license_required";
        public const string CONNECTION_ERROR = "connection_error";
        public const string UPLOAD_FAILED = "upload_failed";
        public const string CANCEL_FAILED = "cancel_failed";
        public const string DELETE_FAILED = "delete_failed";
        public const string TRANSMIT_FAILED = "transmit_failed";
        public const string SESSION_ALREADY_ACTIVE = "session_already_active";
        public const string RETRY_FAILED = "retry_failed";
        public const string AUTHENTICATION_FAILED = "authentication_failed";
        public const string AUTHENTICATION_REQUIRED = "authentication_required";
        public const string UNAUTHORIZED = "unauthorized";
        public const string GONE = "gone";
        public const string BAD_REQUEST = "bad_request";
        public const string INVALID_RESPONSE = "invalid_response";
        public const string FATAL_ERROR = "fatal_error";
        public const string HYBRID_PRINT_FAILED = "hybrid_print_failed";
        public const string IPP_PRINT_FAILED = "ipp_print_failed";
        public const string IPP_PRINT_FAILED_CLIENT_ERROR = "ipp_print_failed_client_error";
        public const string IPP_PRINT_FAILED_SERVER_ERROR = "ipp_print_failed_server_error";
        public const string PRINT_JOB_NOT_FOUND = "print_job_not_found";
    }
}
