/*
 * Checks a file-system object's security descriptor before update storage or installation paths
 * are used, throwing UnauthorizedAccessException when a check fails. The owner must be
 * LocalSystem, built-in Administrators or the TrustedInstaller SID. Each explicit or inherited
 * allow rule for any other account is then matched against a right set chosen by the ancestor
 * flag.
 */
using System.Security.AccessControl;
using System.Security.Principal;
namespace VelteTix.Updates;

internal static class UpdateSecurity
{
    const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    /// <summary>
    /// Generic rights are given as raw masks. Rename gathers rights that let an account delete an
    /// object, change its permissions or take ownership, and Writes adds data and attribute changes
    /// on top.
    /// </summary>
    const FileSystemRights GenericAll = (FileSystemRights)0x1000_0000, GenericWrite = (FileSystemRights)0x4000_0000,
        Rename = GenericAll | GenericWrite | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership,
        Writes = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteAttributes
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories
        | Rename;
    static bool Trusted(SecurityIdentifier? sid) => sid is not null && (sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
        || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.Value == TrustedInstaller);
    internal static void ValidateAcl(FileSystemSecurity security, bool readable, bool ancestor = false)
    {
        ArgumentNullException.ThrowIfNull(security);
        // Never launch from any object whose access-control list is absent or null.
        var descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        if (descriptor.DiscretionaryAcl is null)
            throw new UnauthorizedAccessException("Update paths cannot have an absent or null access-control list.");
        if (!Trusted(security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier))
            throw new UnauthorizedAccessException("An update storage or installation path has an untrusted owner.");
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny rules, inherit-only rules that do not apply to the object itself, and rules for
            // trusted accounts are skipped.
            if (rule.AccessControlType != AccessControlType.Allow
                || (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0
                || Trusted((SecurityIdentifier)rule.IdentityReference)) continue;
            // Ancestors fail only on Rename rights; the object itself fails on any write right,
            // and with readable false any right at all fails. Example: Users with ReadAndExecute
            // passes when readable is true but fails when it is false.
            if ((rule.FileSystemRights & (ancestor ? Rename : Writes)) != 0
                || !ancestor && !readable && rule.FileSystemRights != 0)
                throw new UnauthorizedAccessException(ancestor
                    ? "An update path ancestor can be replaced by an untrusted account."
                    : "Update storage grants unsafe access outside trusted Windows administrators.");
        }
    }
}
