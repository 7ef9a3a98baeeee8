/*
 * Pairs an exception with an ErrorCode for JSON output; opt-in serialization writes only "code"
 * and "message", not the other Exception members.
 */
using System;
using Newtonsoft.Json;

namespace PrintServer
{
    [JsonObject(MemberSerialization.OptIn)]
    public class CustomException : Exception
    {
        private string message;

        [JsonProperty("code")]
        public ErrorCode Code;

        [JsonProperty("message")]
        public new string Message
        {
            get
            {
                if (message == null)
                {
                    return base.Message;
                }
                else
                {
                    return message;
                }
            }
                
            set
            {
                message = value;
            }
        }

        /// <summary>
        /// Leaves Code at its default, UploadFailed (value 0).
        /// </summary>
        public CustomException()
            : base()
        { }

        public CustomException(string message, ErrorCode code)
            : base(message)
        {
            Code = code;
        }

        public CustomException(string message, ErrorCode code, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }
    }
}
