/*
 * Holds one elevation request record that data-contract serialization maps onto public snake_case
 * fields. After deserialization, a callback converts the Unix-second created_at and updated_at
 * values into DateTime values kept in private fields, which CreatedAt and UpdatedAt return.
 */
using System;
using System.Runtime.Serialization;

namespace BeldeZa.Beacon {
    [DataContract]
    public sealed class ElevateStatus {
        [DataMember] public string action;
        [DataMember] public long created_at;
        [DataMember] public long updated_at;
        [DataMember] public long customer_id;
        [DataMember] public long environment_id;
        [DataMember] public ElevateExecutable executable;
        [DataMember] public string guid;
        [DataMember] public string origin;
        [DataMember] public string request_reason;
        [DataMember] public ElevateReturnResolution resolution;
        [DataMember] public string state;
        [DataMember] public string status;
        [DataMember] public UserDetails user_details;
        [DataMember] public string user_id;
        /// <summary>
        /// These fields are not data members, so only the deserialization callback fills them; they
        /// are never read from the payload.
        /// </summary>
        private DateTime _created_at;
        private DateTime _updated_at;

        public DateTime CreatedAt() {
            return _created_at;
        }

        private void SetCreatedAt(DateTime value) {
            _created_at = value;
        }

        public DateTime UpdatedAt() {
            return _updated_at;
        }

        private void SetUpdatedAt(DateTime value) {
            _updated_at = value;
        }

        [OnDeserialized]
        private void callOnDeserialized(StreamingContext context) {
            // A zero is treated as absent and leaves the default DateTime. Any other value is
            // converted, so 60 becomes one minute past the Unix epoch, with Kind Unspecified.
            if (created_at != 0)
                SetCreatedAt(DateTimeOffset.FromUnixTimeSeconds(created_at).DateTime);
            if (updated_at != 0)
                SetUpdatedAt(DateTimeOffset.FromUnixTimeSeconds(updated_at).DateTime);
        }

        public override string ToString() {
            return $"action={action}, state={state}, status={status}, executable.filepath = {executable.filepath}";
        }
    }
}
