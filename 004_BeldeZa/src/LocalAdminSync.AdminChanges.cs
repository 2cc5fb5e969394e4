using System.Collections.Generic;
using CredProAgent.LocalAdmins;

internal sealed partial class LocalAdminSync
{
    public sealed partial class AdminChanges
    {
        /// <summary>
        /// The differences from the cached snapshot to the active one: accounts added, removed, or
        /// present in both with another name or domain. True when there is any.
        /// </summary>
        public static bool FindChanges(Dictionary<string, LocalUser> cached, Dictionary<string, LocalUser> active, out AdminChanges changes)
        {
            changes = new AdminChanges { Added = new List<LocalUser>(), Modified = new List<LocalUser>(), Removed = new List<LocalUser>() };
            foreach (KeyValuePair<string, LocalUser> pair in active)
            {
                LocalUser before;
                if (!cached.TryGetValue(pair.Key, out before))
                    changes.Added.Add(pair.Value);
                else if (pair.Value.IsModifiedFrom(before))
                    changes.Modified.Add(pair.Value);
            }
            foreach (KeyValuePair<string, LocalUser> pair in cached)
            {
                if (!active.ContainsKey(pair.Key))
                    changes.Removed.Add(pair.Value);
            }
            return changes.Added.Count + changes.Modified.Count + changes.Removed.Count > 0;
        }
    }
}
