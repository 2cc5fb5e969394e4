/*
 * Carries an API result as either a value or an error; each constructor sets only one of Response
 * and Error, leaving the other at its default.
 */
using System.Runtime.Serialization;

namespace BeldeZa.API
{
    [DataContract]
    public sealed class DualResponse<T>
    {
        private T _response;
        private ErrorInfo _errorInfo;

        public DualResponse(T response) // success
        {
            Response = response;
        }

        public DualResponse(ErrorInfo errorInfo) // error
        {
            Error = errorInfo;
        }

        /// <summary>
        /// Defaults are not emitted, so for a value-type T a result of 0 or false is dropped from
        /// the output too.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public T Response
        {
            get { return _response; }
            set { _response = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public ErrorInfo Error
        {
            get { return _errorInfo; }
            set { _errorInfo = value; }
        }
    }
}
