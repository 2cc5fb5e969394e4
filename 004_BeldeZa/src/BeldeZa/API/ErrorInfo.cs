/*
 * Describes a failed API call for serialization: the HTTP status code, the message and a payload
 * flag go out under snake_case names, while the exception object is kept beside them but not
 * serialized.
 */
using System;

using System.Runtime.Serialization;

namespace BeldeZa.API
{
    [DataContract]
    public sealed class ErrorInfo
    {
        private Exception _exception;
        private int _httpStatusCode;
        private string _message;
        private bool _isPayload;

        /// <summary>
        /// The exception field has no DataMember, so it lives only in memory and stays null on an
        /// instance built by deserialization.
        /// </summary>
        public Exception GetException()
        {
            return _exception;
        }

        public void SetException(Exception exception)
        {
            _exception = exception;
        }

        [DataMember(Name = "http_status_code")]
        public int HttpStatusCode
        {
            get { return _httpStatusCode; }
            set { _httpStatusCode = value; }
        }

        [DataMember(Name = "message")]
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        [DataMember(Name = "message_is_payload")]
        public bool MessageIsPayload
        {
            get { return _isPayload; }
            set { _isPayload = value; }
        }
    }
}
