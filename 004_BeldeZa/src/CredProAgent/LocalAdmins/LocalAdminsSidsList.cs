/*
 * Turns a list of local users into a serializable list of their SID strings, emitted under the
 * name local_admins.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;


namespace CredProAgent.LocalAdmins
{
    [DataContract]
    public  sealed class LocalAdminsSidsList
    {
        [DataMember(Name = "local_admins")]
        public List<string> sidsList;

        public static LocalAdminsSidsList FromLocalUsers(List<LocalUser> localUserList)

        {
            // Order and duplicates from the input are kept; an empty input yields an empty list,
            // and a null one throws at the foreach.
            List<String> sidList = new List<string>();
            foreach (var u in localUserList)
            {
                sidList.Add(u.Sid.ToString());
            }

            return new LocalAdminsSidsList
            {
                sidsList = sidList
            };
        }
    }
}
