/*
 * Data contracts for JSON messages over a secure pipe. A request envelope holds up to four
 * optional UAC requests, and a response envelope holds a generic or a session-remaining reply.
 * Envelope members marked EmitDefaultValue = false are left out of the output when null, so only
 * the messages that are set get written.
 */
using System.Runtime.Serialization;

namespace BeldeZa.CredProAgent
{
    [DataContract]
    sealed class ExtendUAC
    {
        [DataMember]
        public uint session { get; set; }

        [DataMember]
        public uint timeout { get; set; }

        [DataMember]
        public string email { get; set; }
    }

    [DataContract]
    class GenericResponse
    {
        [DataMember]
        public bool success { get; set; }

        /// <summary>
        /// Left out of the JSON while null, so a successful reply carries only success.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string error_message { get; set; }
    }

    [DataContract]
    sealed class LaunchExtendUAC
    {
        [DataMember]
        public byte[] uac_block { get; set; }
    }

    [DataContract]
    sealed class QueryExtendUAC
    {
        [DataMember]
        public uint session { get; set; }
    }

    [DataContract]
    sealed class QuerySessionRemainingResponse : GenericResponse
    {
        /// <summary>
        /// Written even when zero, so a reply of zero seconds still carries the field.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public uint seconds_remaining { get; set; }
    }

    [DataContract]
    sealed class QuerySessionRemainingUAC
    {
        [DataMember]
        public uint session { get; set; }
    }

    [DataContract]
    sealed class SecurePipePayloadRequest
    {
        /// <summary>
        /// Each null member is dropped from the JSON, so the receiver sees only the requests that
        /// were filled in.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ExtendUAC extend_uac { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public QueryExtendUAC query_extend_uac { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public LaunchExtendUAC launch_extend_uac { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public QuerySessionRemainingUAC query_session_remaining_uac { get; set; }
    }

    [DataContract]
    sealed class SecurePipePayloadResponse
    {
        [DataMember(EmitDefaultValue = false)]
        public GenericResponse response { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public QuerySessionRemainingResponse query_session_remaining_response { get; set; }
    }
}
