using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CredProAgent.LocalAdmins
{
    /// <summary>
    /// A user account in the local Administrators group, as cached on disk and sent to the cloud.
    /// </summary>
    [DataContract]
    public sealed class LocalUser
    {
        [DataMember(Name = "sid")]
        public string Sid { get; set; }

        [DataMember(Name = "sam_account_name")]
        public string SamAccountName { get; set; }

        [DataMember(Name = "domain")]
        public string Domain { get; set; }

        /// <summary>
        /// The key of the cached snapshot: the account's SID.
        /// </summary>
        public string DictKey
        {
            get { return Sid; }
        }

        /// <summary>
        /// The user accounts among the members of the local Administrators group; empty when the
        /// group cannot be found.
        /// </summary>
        public static List<LocalUser> BuildAdminsList()
        {
            var admins = new List<LocalUser>();
            string group = LocalAccountApi.GetAdministratorsGroupName();
            if (group == null)
                return admins;

            foreach (LocalAccountApi.GroupMember member in LocalAccountApi.GetLocalGroupMembersWhere(group, m => m.SidNameUse == LocalAccountApi.SID_NAME_USE.SidTypeUser))
            {
                admins.Add(new LocalUser { Sid = member.Sid.Value, SamAccountName = member.Name, Domain = member.Domain });
            }
            return admins;
        }

        public static Dictionary<string, LocalUser> BuildAdminsSnapshot()
        {
            var snapshot = new Dictionary<string, LocalUser>();
            foreach (LocalUser user in BuildAdminsList())
            {
                snapshot[user.DictKey] = user;
            }
            return snapshot;
        }

        /// <summary>
        /// True when the same account differs in name or domain.
        /// </summary>
        public bool IsModifiedFrom(LocalUser other)
        {
            return SamAccountName != other.SamAccountName || Domain != other.Domain;
        }
    }
}
