/*
 * Serializes a single boolean under the name "success", which is false until set.
 */
using System.Runtime.Serialization;

namespace BeldeZa.API
{
    [DataContract]
    public sealed class SuccessResponse
    {
        private bool _success;

        [DataMember(Name = "success")]
        public bool Success
        {
            get { return _success; }
            set { _success = value; }
        }
    }
}
