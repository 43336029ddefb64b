/*
 * Binds straight to one Active Directory object by its SID and loads only the five attributes that
 * AdAccount needs. It hands them to AdAccount.FromDirectory, and a SID the directory does not know
 * yields null.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Lanromex.Service;

/// <summary>Reads the named account from Active Directory over its own directory connection, by its SID.</summary>
/// <remarks>Reading a single object by its SID (the "LDAP://&lt;SID=...&gt;" binding syntax) needs no search at all, so it goes
/// straight to the directory.</remarks>
internal sealed class DirectoryAccounts : IAccountDirectory
{
    private const int NoSuchObject = unchecked((int)0x80072030);

    private static readonly string[] Attributes = ["objectSid", "objectClass", "userAccountControl", "adminCount", "userPrincipalName"];

    public AdAccount? FindBySid(Sid sid)
    {
        using var entry = new DirectoryEntry($"LDAP://<SID={sid.Value}>");
        try
        {
            // The binding is only attempted when data is first fetched, so a missing object shows
            // up here; only the HRESULT held in NoSuchObject becomes null, and any other COM error
            // propagates.
            entry.RefreshCache(Attributes);
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == NoSuchObject)
        {
            return null;
        }

        var properties = entry.Properties;
        var stored = properties["objectSid"].Value as byte[];
        // Converts the binary SID into its string form; an entry without objectSid passes null on.
        var found = stored == null ? null : new System.Security.Principal.SecurityIdentifier(stored, 0).Value;

        var objectClass = new List<string>();
        objectClass.AddRange(
            properties["objectClass"].Cast<object>()
                .Select(value => value.ToString() ?? string.Empty));

        return AdAccount.FromDirectory(new DirectoryAttributes(
            found,
            objectClass,
            properties["userAccountControl"].Value as int?,
            properties["adminCount"].Value as int?,
            properties["userPrincipalName"].Value as string));
    }
}
