/*
 * Wraps the Windows NetAPI and advapi32 account functions to find local groups, their members and
 * user accounts. Each query method asks a Net* function for a single native buffer holding every
 * entry, steps through it one fixed-size struct at a time, copies what it needs into managed
 * objects such as GroupMember, UserAccount or UserDetails, and always frees the buffer with
 * NetApiBufferFree in a finally block. Native SIDs are copied into SecurityIdentifier or byte
 * arrays before the buffer is freed, because the SID pointers point into that buffer. Failed calls
 * yield null, false or an empty list rather than an exception.
 */
using System;
using System.DirectoryServices;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Collections.Generic;

public sealed partial class LocalAccountApi
{
    #region API Imports
    /// <summary>
    /// Returns nonzero on success; the string it allocates into sidString has to be released with
    /// LocalFree.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "ConvertSidToStringSid", CharSet = CharSet.Unicode)]
    public static extern int ConvertSidToStringSid([MarshalAs(UnmanagedType.LPArray)] Byte[] sid, out IntPtr sidString);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree", CharSet = CharSet.Unicode)]
    public static extern int LocalFree(IntPtr hMem);

    /// <summary>
    /// Returns nonzero on success. cbSid and cchReferencedDomainName are in/out: on entry they give
    /// the buffer capacities, on return they hold the sizes written or needed, so a caller that
    /// reuses buffers must reset them before each call.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "LookupAccountName", CharSet = CharSet.Unicode)]
    public static extern int LookupAccountName(
        string lpSystemName,
        string lpAccountName,
        [MarshalAs(UnmanagedType.LPArray)] Byte[] Sid,
        ref uint cbSid,
        [MarshalAs(UnmanagedType.LPArray)] Char[] referencedDomainName,
        ref uint cchReferencedDomainName,
        out UInt32 peUse);

    /// <summary>
    /// Releases a buffer that one of the Net* functions allocated and returned through an out
    /// IntPtr.
    /// </summary>
    [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
    public static extern int NetApiBufferFree(IntPtr Buffer);

    /// <summary>
    /// Returns 0 on success. Passing uint.MaxValue as prefmaxlen asks for all entries in one
    /// buffer, which is why the callers pass IntPtr.Zero as the resume handle and make a single
    /// call.
    /// </summary>
    [DllImport("netapi32.dll", EntryPoint = "NetLocalGroupGetMembers", CharSet = CharSet.Unicode)]
    public static extern int NetLocalGroupGetMembers(
        [MarshalAs(UnmanagedType.LPWStr)] string serverName,
        [MarshalAs(UnmanagedType.LPWStr)] string localGroupName,
        int level,
        out IntPtr bufPtr,
        uint prefmaxlen,
        out uint entriesread,
        out uint totalentries,
        IntPtr resumeHandle);

    /// <summary>
    /// Same conventions as NetLocalGroupGetMembers: 0 means success and uint.MaxValue returns every
    /// group in one buffer.
    /// </summary>
    [DllImport("netapi32.dll", EntryPoint = "NetLocalGroupEnum", CharSet = CharSet.Unicode)]
    public static extern int NetLocalGroupEnum(
        [MarshalAs(UnmanagedType.LPWStr)] string serverName,
        int level,
        out IntPtr buf,
        uint prefmaxlen,
        out uint entriesread,
        out uint totalentries,
        IntPtr resumeHandle);

    /// <summary>
    /// The level picks which USER_INFO layout the returned buffer holds, so the struct the caller
    /// reads must match that level.
    /// </summary>
    [DllImport("netapi32.dll", EntryPoint = "NetUserGetInfo", CharSet = CharSet.Unicode)]
    public static extern int NetUserGetInfo
    (
       [MarshalAs(UnmanagedType.LPWStr)] string serverName,
       [MarshalAs(UnmanagedType.LPWStr)] string userName,
       uint level,
       out IntPtr buffer
    );

    /// <summary>
    /// Lists user accounts at the given level, restricted by the filter.
    /// </summary>
    [DllImport("netapi32.dll", EntryPoint = "NetUserEnum", CharSet = CharSet.Unicode)]
    public static extern int NetUserEnum(
        [MarshalAs(UnmanagedType.LPWStr)] string serverName,
        uint level,
        AccountFilter filter,
        out IntPtr buffer,
        uint prefmaxlen,
        out uint entriesread,
        out uint totalentries,
        IntPtr resume_handle
    );
    #endregion
    #region Structures

    /// <summary>
    /// Values start at 1 and count up, so SidTypeGroup is 2 and SidTypeLogonSession is 11; the
    /// numbers come from the native API, so the order must not change.
    /// </summary>
    public enum SID_NAME_USE : uint
    {
        SidTypeUser = 1,
        SidTypeGroup,
        SidTypeDomain,
        SidTypeAlias,
        SidTypeWellKnownGroup,
        SidTypeDeletedAccount,
        SidTypeInvalid,
        SidTypeUnknown,
        SidTypeComputer,
        SidTypeLabel,
        SidTypeLogonSession,
    }

    /// <summary>
    /// Layout of one level-20 NetUserEnum entry; field order and types must match the native struct
    /// exactly for PtrToStructure and the pointer stepping to work.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct USER_INFO_20
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string usri20_name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string usri20_full_name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string usri20_comment;
        public uint usri20_flags;
        public uint usri20_user_id;
    }

    /// <summary>
    /// Read from a level-23 NetUserGetInfo buffer by GetUserAccount; SidPointer points into that
    /// buffer and is only usable until it is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UserAccountNative
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FullName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Comment;
        public uint Flags;
        public IntPtr SidPointer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LOCALGROUP_INFO_0
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string name;
    }

    /// <summary>
    /// One level-2 entry of NetLocalGroupGetMembers; DomainAndName comes in "DOMAIN\name" form,
    /// which GroupMember splits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LOCALGROUP_MEMBERS_INFO_2
    {
        public IntPtr PSID;
        public SID_NAME_USE SidNameUse;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string DomainAndName;
    }

    public struct GroupNameInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string GroupName;
    }

    public struct UserRecord
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ServerName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ShareName;
        public uint Flags;
        public uint Permissions;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Remark;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Path;
        public uint MaxUsage;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Owner;
    }

    // USER_INFO_4, the level of NetUserGetInfo that carries the user's SID.
    public struct UserDetailsNative
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Password;
        public uint PasswordAge;
        public uint Privilege;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string HomeDirectory;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Comment;
        public uint Flags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ScriptPath;
        public uint AuthFlags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FullName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string UserComment;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Parameters;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Workstations;
        public uint LastLogon;
        public uint LastLogoff;
        public uint AccountExpires;
        public uint MaxStorage;
        public uint UnitsPerWeek;
        public IntPtr LogonHours;
        public uint BadPasswordCount;
        public uint NumLogons;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string LogonServer;
        public uint CountryCode;
        public uint CodePage;
        /// <summary>
        /// Points into the native buffer, so UserDetails copies the SID out before the buffer is
        /// freed.
        /// </summary>
        public IntPtr SidPointer;
        public uint PrimaryGroupId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Profile;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string HomeDirectoryDrive;
        public uint PasswordExpired;
    }

    public struct HandleHolder
    {
        public IntPtr Handle;
    }

    #endregion
    /// <summary>
    /// Returns the name of the local group whose SID is the built-in Administrators SID, or null.
    /// Matching on SID finds the group whatever display name it has on this machine.
    /// </summary>
    public static string GetAdministratorsGroupName()
    {
        SecurityIdentifier administratorsSID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        IntPtr bufPtr = IntPtr.Zero;

        try
        {
            uint resume = 0;
            // The value written to resume is the total entry count and is not read; only
            // entriesRead drives the loop.
            if (NetLocalGroupEnum(null, 0, out bufPtr, uint.MaxValue, out uint entriesRead, out resume, IntPtr.Zero) == 0)
            {
                // Allocated once and reused for every group to avoid allocating per entry.
                var sidBuffer = new byte[256];
                var domainBuffer = new char[255];
                var current = bufPtr;
                for (uint i = 0; i < entriesRead; i++)
                {
                    string groupName = Marshal.PtrToStructure<LOCALGROUP_INFO_0>(current).name;
                    // Both buffers are cleared and both lengths reset on each pass because
                    // LookupAccountName overwrites the length variables; reusing a shrunken length
                    // from a previous group could make the next lookup report a too-small buffer.
                    Array.Clear(sidBuffer, 0, sidBuffer.Length);
                    Array.Clear(domainBuffer, 0, domainBuffer.Length);
                    uint cbSidLength = (uint)sidBuffer.Length;
                    uint cchDomainName = (uint)domainBuffer.Length;
                    // Exécution de la méthode LookupAccountName d’Advapi32.dll
                    uint error;
                    // Nonzero means the name resolved. The value written to error is the account's
                    // SID_NAME_USE and is not read. Groups that fail to resolve are skipped.
                    if (LookupAccountName(null, groupName, sidBuffer, ref cbSidLength, domainBuffer, ref cchDomainName, out error) != 0)
                    {
                        // Conversion du du tableau de byte en Security Identifier
                        var groupSid = new SecurityIdentifier(sidBuffer, 0);
                        // Comparer le SID obtenu avec le SID de groupe des administrateurs
                        if (groupSid == administratorsSID)
                            return groupName;
                    }

                    // Advancing sits outside the lookup branch so every entry is stepped over,
                    // including ones whose lookup failed.
                    current += Marshal.SizeOf(typeof(LOCALGROUP_INFO_0));
                }
            }
        }
        finally
        {
            // Runs on the early return inside the loop as well, so the buffer is freed whether or
            // not a match was found.
            if (bufPtr != IntPtr.Zero)
                NetApiBufferFree(bufPtr);
        }

        return null;
    }

    /// <summary>
    /// Reads every member of the named local group at level 2 and keeps those the predicate
    /// accepts; a null predicate keeps all. An unknown group or a failed call gives an empty list,
    /// indistinguishable from an empty group.
    /// </summary>
    public static List<GroupMember> GetLocalGroupMembersWhere(string groupName, Func<LOCALGROUP_MEMBERS_INFO_2, bool> predicate)
    {
        IntPtr bufPtr = IntPtr.Zero;
        var members = new List<GroupMember>();
        try
        {
            uint groupCount = 0, totalEntries = 0;
            if (NetLocalGroupGetMembers(null, groupName, 2, out bufPtr, uint.MaxValue,
                out groupCount, out totalEntries, IntPtr.Zero) == 0)
            {
                IntPtr current = bufPtr;
                var size = Marshal.SizeOf(typeof(LOCALGROUP_MEMBERS_INFO_2));
                for (uint i = 0; i < groupCount; i++)
                {
                    var groupMember = Marshal.PtrToStructure<LOCALGROUP_MEMBERS_INFO_2>(current);
                    // The predicate sees the raw native struct, so it must not keep PSID beyond
                    // this call.
                    if (predicate == null || predicate(groupMember))
                    {
                        // GroupMember builds its SecurityIdentifier from PSID here, while the
                        // buffer is still alive.
                        var member = new GroupMember(groupMember);
                        members.Add(member);
                    }
                    current += size;
                }
            }
        }
        finally
        {
            if (bufPtr != IntPtr.Zero)
                NetApiBufferFree(bufPtr);
        }

        return members;
    }

    /// <summary>
    /// Unfiltered form of GetLocalGroupMembersWhere.
    /// </summary>
    public static List<GroupMember> GetLocalGroupMembers(string groupName)
    {
        return GetLocalGroupMembersWhere(groupName, null);
    }

    /// <summary>
    /// Projects each member of the group onto its SID, keeping the member order.
    /// </summary>
    public static List<SecurityIdentifier> GetLocalGroupSids(string groupName)
    {
        var sids = new List<SecurityIdentifier>();
        var members = GetLocalGroupMembers(groupName);
        foreach (var member in members)
        {
            sids.Add(member.Sid);
        }
        return sids;
    }

    public static List<string> GetLocalGroupUserNames(string groupName)
    {
        var userNames = new List<string>();
        IntPtr bufPtr = IntPtr.Zero;
        try
        {
            uint groupCount = 0, totalEntries = 0;
            if (NetLocalGroupGetMembers(null, groupName, 2, out bufPtr, uint.MaxValue,
                out groupCount, out totalEntries, IntPtr.Zero) == 0)
            {
                IntPtr current = bufPtr;
                for (uint i = 0; i < groupCount; i++)
                {
                    var groupMember = Marshal.PtrToStructure<LOCALGROUP_MEMBERS_INFO_2>(current);
                    if (groupMember.SidNameUse == SID_NAME_USE.SidTypeUser)
                        userNames.Add(groupMember.DomainAndName);

                    current += Marshal.SizeOf(typeof(LOCALGROUP_MEMBERS_INFO_2));
                }
            }
        }
        finally
        {
            if (bufPtr != IntPtr.Zero)
                NetApiBufferFree(bufPtr);
        }

        return userNames;
    }

    public static UserAccount GetUserAccount(string name)
    {
        IntPtr bufPtr = IntPtr.Zero;
        try
        {
            // Level 23 matches the UserAccountNative layout. The UserAccount constructor copies
            // the SID before the finally block frees the buffer; a failed call, such as an unknown
            // name, falls through to null.
            if (NetUserGetInfo(null, name, 23u, out bufPtr) == 0)
                return new UserAccount(Marshal.PtrToStructure<UserAccountNative>(bufPtr));
        }
        finally
        {
            if (bufPtr != IntPtr.Zero)
                NetApiBufferFree(bufPtr);
        }
        return null;
    }

    /// <summary>
    /// Steps through the level-20 entries of normal accounts one struct at a time; nothing is
    /// returned.
    /// </summary>
    public static void EnumerateUsers()
    {
        var bufPtr = IntPtr.Zero;
        try
        {
            NetUserEnum(null, 20, AccountFilter.Normal,
                out bufPtr, uint.MaxValue, out uint entriesRead, out uint resume, IntPtr.Zero);
            var size = Marshal.SizeOf(typeof(USER_INFO_20));
            var current = bufPtr;
            for (uint i = 0; i < entriesRead; i++)
            {
                var user = Marshal.PtrToStructure<USER_INFO_20>(current);
                current += size;
            }
        }
        finally
        {
            if (bufPtr != IntPtr.Zero)
                NetApiBufferFree(bufPtr);
        }
    }

    public static UserDetails GetUserDetails(string name)
    {
        IntPtr bufPtr = IntPtr.Zero;
        try
        {
            // Level 4 matches UserDetailsNative; UserDetails copies the SID into bytes before the
            // buffer is freed.
            if (NetUserGetInfo(null, name, 4u, out bufPtr) == 0)
                return new UserDetails(Marshal.PtrToStructure<UserDetailsNative>(bufPtr));
        }
        finally
        {
            if (bufPtr != IntPtr.Zero)
                NetApiBufferFree(bufPtr);
        }
        return null;
    }

    /// <summary>
    /// Generic form of the NetUserGetInfo readers: T must be the struct for the given level. String
    /// fields are marshalled into managed strings, but pointer fields in T point into the freed
    /// buffer once this method returns.
    /// </summary>
    public static bool TryGetInfo<T>(string name, uint level, out T info)
    {
        IntPtr bufPtr = IntPtr.Zero;
        try
        {
            if (NetUserGetInfo(null, name, level, out bufPtr) == 0)
            {
                info = Marshal.PtrToStructure<T>(bufPtr);
                return true;
            }
        }
        finally
        {
            if (bufPtr != IntPtr.Zero)
                NetApiBufferFree(bufPtr);
        }

        // On failure info is default(T) and the result is false.
        info = default(T);
        return false;
    }

    public sealed partial class GroupMember
    {
        #region Data Members

        SecurityIdentifier sid;
        string domain;
        string name;
        SID_NAME_USE sidNameUse;

        #endregion

        /// <summary>
        /// Copies the SID out of the native buffer and splits DomainAndName at the first backslash:
        /// "BUILTIN\Administrators" gives Domain "BUILTIN" and Name "Administrators".
        /// </summary>
        public GroupMember(LOCALGROUP_MEMBERS_INFO_2 structure)
        {
            Sid = new SecurityIdentifier(structure.PSID);
            int separatorIndex = structure.DomainAndName.IndexOf('\\');
            if (separatorIndex != -1)
            {
                Name = structure.DomainAndName.Substring(separatorIndex + 1);
                Domain = structure.DomainAndName.Substring(0, separatorIndex);
            }
            else
            {
                // With no backslash the whole string becomes Name and Domain is not assigned.
                Name = structure.DomainAndName;
            }

            SidNameUse = structure.SidNameUse;
        }
    }

    /// <summary>
    /// Value 2 selects normal user accounts in NetUserEnum.
    /// </summary>
    public enum AccountFilter : uint
    {
        Normal = 2
    }

    public sealed class UserAccount
    {
        public string Name;
        public string FullName;
        public string Comment;
        public uint Flags;
        #region Data Members

        SecurityIdentifier sid;

        #endregion

        public UserAccount(UserAccountNative plainUser)
        {
            Name = plainUser.Name;
            FullName = plainUser.FullName;
            Comment = plainUser.Comment;
            Flags = plainUser.Flags;
            // Constructing a SecurityIdentifier from the pointer copies the SID, so the object
            // stays valid after the native buffer is freed.
            sid = new SecurityIdentifier(plainUser.SidPointer);
        }

        #region Methods

        public bool IsDisabled()
        {
            // Tests the account-disabled bit 0x2: Flags 0x0203 gives 0x0203 & 0x2 = 0x2, so the
            // account is disabled, while 0x0201 gives 0.
            return (Flags & 0x00000002) != 0;
        }

        #endregion
    }

    /// <summary>
    /// Managed copy of a level-4 user record, keeping names, comments and the SID in binary form.
    /// </summary>
    public sealed class UserDetails
    {
        #region Data Members

        string name;
        string fullName;
        string comment;
        string userComment;
        byte[] sidBytes;

        #endregion

        public UserDetails(UserDetailsNative plainUser)
        {
            SetName(plainUser.Name);
            SetFullName(plainUser.FullName);
            SetComment(plainUser.Comment);
            SetUserComment(plainUser.UserComment);
            var userSid = new SecurityIdentifier(plainUser.SidPointer);
            // BinaryLength gives the exact size, so GetBinaryForm fills the array from offset 0
            // with no spare bytes.
            byte[] sid = new byte[userSid.BinaryLength];
            userSid.GetBinaryForm(sid, 0);
            SetSidBytes(sid);
        }

        #region Methods

        public string GetName()
        {
            return name;
        }

        public void SetName(String value)
        {
            this.name = value;
        }

        public string GetFullName()
        {
            return fullName;
        }

        public void SetFullName(String value)
        {
            this.fullName = value;
        }

        public string GetComment()
        {
            return comment;
        }

        public void SetComment(String value)
        {
            this.comment = value;
        }

        public string GetUserComment()
        {
            return userComment;
        }

        public void SetUserComment(String value)
        {
            this.userComment = value;
        }

        public byte[] GetSidBytes()
        {
            return sidBytes;
        }

        public void SetSidBytes(byte[] value)
        {
            this.sidBytes = value;
        }

        #endregion
    }
}
