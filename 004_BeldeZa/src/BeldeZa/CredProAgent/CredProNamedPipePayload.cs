using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using BeldeZa.Beacon;

namespace BeldeZa.CredProAgent
{
    //
    // Query this extended session at the specified pipe / RPC server for its remaining time.
    //
    [DataContract]
    internal sealed class QuerySessionRemainingUAC
    {
        [DataMember]
        public uint session { get; set; }
    }

    //
    // Query the amount of seconds remaining (>= 0) for the specified UAC session.
    //
    // Certain session_id's will have a value of 0xFFFFFFFF such as Windows session creation.
    // These values should be treated as a success but with an invalid remaining time
    // since the session doesn't have a set time.
    //
    [DataContract]
    internal sealed class QuerySessionRemainingResponse :
        GenericResponse
    {
        /// <summary>
        /// Zero is still written, so the client always receives an explicit value.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public uint seconds_remaining { get; set; } = 0;
    }

    //
    // Extend the refreshed amount of time for the specified UAC session RPC handler.
    //
    [DataContract]
    internal sealed class ExtendUAC
    {
        [DataMember]
        public uint session { get; set; } = 0;

        [DataMember]
        public uint timeout { get; set; } = 0;

        [DataMember]
        public string email { get; set; } = null;
    }

    //
    // Launch end user elevation for the specified UAC session.
    //
    [DataContract]
    internal sealed class LaunchExtendUAC
    {
        [DataMember]
        public byte[] uac_block { get; set; } = null;
    }

    //
    // Query the amount of seconds extended for the specified UAC session.
    //
    [DataContract]
    internal sealed class QueryExtendUAC
    {
        [DataMember]
        public uint session { get; set; } = 0;
    }

    //
    // Notification of unsent end user elevation requests/approvals that should
    // relayed back to the server so they can be viewed after agent disconnects.
    //
    [DataContract]
    internal sealed class UnsentEndUserElevation
    {
        //
        // Queue the specified request/response for UUAC storage in journal.
        //
        public UnsentEndUserElevation(string path, string arguments, string user, string reason, string md5Hash, string sha256Hash)
        {
            // The constructor only runs for new requests. Deserialized copies skip it, so they
            // keep the time and guid carried in the JSON, and the private setters are filled by
            // the serializer.
            Path = path;
            Arguments = arguments;
            User = user;
            Reason = reason;

            md5 = md5Hash;
            sha256 = sha256Hash;

            // TimeSpan to Ticks (100ns) to seconds
            time = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

            // Every instance gets a fresh 32-digit hex id without hyphens, so two identical
            // requests still differ here. Duplicates are found by HasMatchingRequest, not by guid.
            guid = Guid.NewGuid().ToString("N");
        }

        [DataMember]
        public string Path { get; private set; }

        [DataMember]
        public string Arguments { get; private set; }

        [DataMember]
        public string User { get; private set; }

        [DataMember]
        public string Reason { get; private set; }

        [DataMember]
        public string md5 { get; private set; }

        [DataMember]
        public string sha256 { get; private set; }

        /// <summary>
        /// Whole seconds counted from 0001-01-01 UTC, not the Unix epoch. Integer division
        /// truncates, so 25,000,000 ticks gives 2 seconds.
        /// </summary>
        [DataMember]
        public long time { get; private set; }

        [DataMember]
        public string guid { get; private set; }

        //
        // True if this request already exists in the sent (remote) enumeration.
        //
        public Boolean HasMatchingRequest(IEnumerable<ElevateStatus> known)
        {
            // A null enumeration throws in the foreach rather than returning false.
            return FindMatchingStatus(known) != null;
        }

        //
        // Locate a copy of known remote (sent) end user elevations matching our request.
        //
        public ElevateStatus FindMatchingStatus(IEnumerable<ElevateStatus> known)
        {
            // A match needs the same user and the same SHA-256, both compared case-insensitively,
            // plus the same arguments compared case-sensitively. Path, md5, reason, time and guid
            // are ignored. The first match wins, and an empty enumeration yields null.
            foreach (var remote in known)
            {
                // user on Windows does not have case sensitivity
                if ((String.Compare(User, remote.user_id, true) == 0) &&
                    (String.Compare(sha256, remote.executable.GetSha256(), true) == 0) &&
                    (String.Compare(Arguments, remote.executable.arguments) == 0))
                {
                    return remote;
                }
            }

            return null;
        }

        //
        // True if this request already exists in the pending (local) enumeration.
        //
        public Boolean HasMatchingRequest(IEnumerable<UnsentEndUserElevation> known)
        {
            foreach (var local in known)
            {
                // As in the sent-request check, the user and the hash are compared
                // case-insensitively and the arguments case-sensitively. An instance already in the
                // list matches itself.
                if ((String.Compare(User, local.User, true) == 0) &&
                    (String.Compare(sha256, local.sha256, true) == 0) &&
                    (String.Compare(Arguments, local.Arguments) == 0))
                {
                    return true;
                }
            }

            return false;
        }
    }

    //
    // Top-level request structure for CredProAgent NamedPipe
    //
    // Only one of the following should be used:
    //
    // extend_uac (requires timeout > 0)
    // query_extend_uac (requires session)
    // launch_extend_uac (requires base64 uac_block)
    //
    [DataContract]
    internal sealed class SecurePipePayloadRequest
    {
        /// <summary>
        /// Null members are omitted from the JSON, so a request carries only the operation that was
        /// set.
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

    //
    // Typed response to CredProAgent NamedPipe client.
    //
    // Success generally implies more specific (set) data is available.
    // The response and response.error_message is also optionally provided for generic.
    // success handling and logging.
    //
    [DataContract]
    internal class GenericResponse
    {
        [DataMember]
        public Boolean success { get; set; } = false;

        /// <summary>
        /// Omitted from the JSON when null. The success flag is always written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string error_message { get; set; } = null;
    }

    [DataContract]
    internal sealed class SecurePipePayloadResponse
    {
        [DataMember(EmitDefaultValue = false)]
        public GenericResponse response { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public QuerySessionRemainingResponse query_session_remaining_response { get; set; }
    }

    //
    // Top-level request structure for bi-directional NamedPipe polling
    //
    [DataContract]
    internal sealed class PipeEUERequestData
    {
        [DataMember]
        public IEnumerable<UnsentEndUserElevation> UnsentRequests { get; set; }

        [DataMember]
        public IEnumerable<ElevateStatus> SentRequests { get; set; }

        [DataMember]
        public IEnumerable<ElevateStatus> ApprovedRequests { get; set; }
    }
}
