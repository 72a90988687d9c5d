using System.Security.AccessControl;
using System.Security.Principal;

namespace TelreRen.Setup.Installation;

/// <summary>A folder only SYSTEM and Administrators may open: where the device credential is kept.</summary>
internal static class PrivateStore
{
    private static readonly SecurityIdentifier[] Owners =
    [
        new(WellKnownSidType.LocalSystemSid, null),
        new(WellKnownSidType.BuiltinAdministratorsSid, null),
    ];

    /// <summary>
    /// Creates the folder if needed and returns false instead of throwing on these three exception
    /// types.
    /// </summary>
    public static bool Secure(string path)
    {
        try
        {
            var security = new DirectorySecurity();
            // isProtected cuts inherited rules off, and preserveInheritance false drops them
            // rather than copying them in as explicit ones.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var owner in Owners)
            {
                // Both inheritance flags carry the rule to every subfolder and file.
                security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }

            Directory.CreateDirectory(path).SetAccessControl(security);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>True when inheritance is cut and every rule on the folder is for SYSTEM or Administrators.</summary>
    public static bool IsPrivate(string path)
    {
        var security = new DirectoryInfo(path).GetAccessControl();
        // Rules are read as SIDs so they compare with Owners. Explicit and inherited rules are
        // both checked.
        return security.AreAccessRulesProtected && security.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>().All(rule => Owners.Contains(rule.IdentityReference));
    }
}
