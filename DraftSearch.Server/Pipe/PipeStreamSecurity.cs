using System;
using System.Collections;
using System.DirectoryServices;
using System.Security;
using System.Security.Principal;

namespace DraftSearch.Server.Pipe;

public class PipeStreamSecurity
{
    /// <summary>
    /// Passes only when the user is a member of the local built-in Administrators group, directly
    /// or through nested groups (off Windows, only root); otherwise it throws SecurityException.
    /// </summary>
    public void CheckPermissions(string userName)
    {
        if (userName == null)
            throw new SecurityException("Unable to verify user identity.");

        if (!OperatingSystem.IsWindows())
        {
            // There are no local groups to read off Windows: the local administrator is root.
            if (userName == "root")
                return;
        }
        else
        using (var machineDirectoryEntry = new DirectoryEntry("WinNT://" + Environment.MachineName))
        {
            // The group is found by its well-known SID, so localized group names still resolve.
            var sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var adminGroupName = sid.Translate(typeof(NTAccount)).Value;
            // The substring drops the domain and its backslash, e.g. "BUILTIN\\Administrators" gives
            // "Administrators".
            var shortName = adminGroupName.Substring(adminGroupName.LastIndexOf("\\", StringComparison.Ordinal) + 1);

            using (var group = machineDirectoryEntry.Children.Find(shortName, "group"))
            {
                if (FindUserInGroup(group, userName))
                    return;
            }
        }
        throw new SecurityException("Admin permissions is required to execute command.");
    }

    /// <summary>
    /// Walks nested groups recursively and compares member names case-insensitively; a group that
    /// contains itself would recurse without end.
    /// </summary>
    private bool FindUserInGroup(DirectoryEntry group, string userName)
    {
        var members = group.Invoke("members", null);
        foreach (var member in (IEnumerable) members)
        {
            using (var memberDirectoryEntry = new DirectoryEntry(member))
            {
                if (memberDirectoryEntry.SchemaClassName == "Group")
                {
                    if (FindUserInGroup(memberDirectoryEntry, userName))
                        return true;
                }
                else if (string.Equals(memberDirectoryEntry.Name, userName, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }
        }

        return false;
    }
}
