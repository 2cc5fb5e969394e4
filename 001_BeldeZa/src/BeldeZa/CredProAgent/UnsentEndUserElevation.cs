/*
 * Records an elevation request that is created locally and matches it against other requests. The
 * constructor stamps each instance with the current UTC time in whole seconds and a fresh GUID.
 * Matching compares user, SHA-256 and arguments, either against ElevateStatus records or against
 * other unsent requests.
 */
using BeldeZa.Beacon;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BeldeZa.CredProAgent
{
    [DataContract]
    sealed class UnsentEndUserElevation
    {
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

        [DataMember]
        public long time { get; private set; }

        [DataMember]
        public string guid { get; private set; }

        public UnsentEndUserElevation(string path, string args, string user, string reason, string md5, string sha256)
        {
            Path = path;
            Arguments = args;
            User = user;
            Reason = reason;
            this.md5 = md5;
            this.sha256 = sha256;
            // DateTime ticks are 100-nanosecond units counted from DateTime.MinValue, so integer
            // division gives truncated whole seconds since then; for example, 25,000,000 ticks
            // give 2.
            time = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
            // Format "N" gives 32 hex digits with no hyphens.
            guid = Guid.NewGuid().ToString("N");
        }

        public bool ContainsMatch(IEnumerable<ElevateStatus> requests)
        {
            // Runs the same test as FindMatchingStatus and reports only whether any match exists.
            return FindMatchingStatus(requests) != null;
        }

        /// <summary>
        /// Returns the first record, in enumeration order, whose user_id and executable SHA-256
        /// equal this request's values ignoring case and whose arguments match case-sensitively.
        /// Returns null when nothing matches or the sequence is empty. Two null strings compare as
        /// equal.
        /// </summary>
        public ElevateStatus FindMatchingStatus(IEnumerable<ElevateStatus> requests)
        {
            foreach (var request in requests)
            {
                if (string.Compare(User, request.user_id, true) == 0
                    && string.Compare(sha256, request.executable.GetSha256(), true) == 0
                    && string.Compare(Arguments, request.executable.arguments) == 0)
                {

                    return request;
                }
            }

            return null;
        }

        public bool ContainsMatch(IEnumerable<UnsentEndUserElevation> requests)
        {
            foreach (var request in requests)
            {
                // Unlike FindMatchingStatus, this compares the user case-sensitively. The SHA-256
                // check still ignores case, and the arguments check is case-sensitive.
                if (string.Compare(User, request.User, false) == 0
                    && string.Compare(sha256, request.sha256, true) == 0
                    && string.Compare(Arguments, request.Arguments) == 0)
                {

                    return true;
                }
            }

            return false;
        }
    }
}
