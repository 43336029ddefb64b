/*
 * Keeps the gateway's enrollment credential in a file beside the executable, encrypted with DPAPI
 * at machine scope. Load checks the file's owner and access rules through CredentialAcl.Problem
 * before decrypting anything. Save creates a scratch file that already carries its final security,
 * then moves it over the real path.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Lanromex.Service;

/// <summary>Keeps the credential where only the machine can read it, and protected by the operating system.</summary>
internal sealed class CredentialFile : ICredentialStore
{
    private static readonly SecurityIdentifier LocalSystem =
        new(WellKnownSidType.LocalSystemSid, null);

    private static readonly SecurityIdentifier Administrators =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    public string Path { get; } =
        System.IO.Path.Combine(System.AppContext.BaseDirectory, "credential.bin");

    public GatewayCredential? Load()
    {
        // A missing file means the gateway is not enrolled, so Load returns null; a file that is
        // present but bad always throws instead.
        var file = new FileInfo(Path);
        if (!file.Exists)
        {
            return null;
        }

        var security = file.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        var owner = security.GetOwner(typeof(SecurityIdentifier))?.Value;
        // Inherited rules are read along with explicit ones, so a loose rule coming from the
        // folder counts against the file too.
        var entries = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
            .Select(rule => new SettingsAcl.Entry(
                rule.IdentityReference.Value,
                rule.AccessControlType == AccessControlType.Allow,
                (int)rule.FileSystemRights,
                false));
        var problem = CredentialAcl.Problem(owner, entries);
        if (problem != null)
        {
            throw new LanromexSettingsException($"{Path} is not protected: {problem} Nobody but SYSTEM and Administrators may be able to open it.", null);
        }

        try
        {
            // A failed decryption and a payload that FromStored rejects both fall through to the
            // same exception below.
            var stored = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path), null, DataProtectionScope.LocalMachine));
            var credential = GatewayCredential.FromStored(stored);
            if (credential != null)
            {
                return credential;
            }
        }
        catch (CryptographicException)
        {
        }

        throw new LanromexSettingsException($"{Path} cannot be read: it was written on another machine or by another version, or it is damaged.", null);
    }

    public void Save(GatewayCredential credential)
    {
        var security = new FileSecurity();
        // Turns off inheritance without keeping copies of inherited rules, so the two rules below
        // are the whole access list.
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(Administrators);
        security.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, AccessControlType.Allow));

        // Written to a file of its own and moved into place, so that a reader never sees a half-written one.
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(credential.ToStored()), null, DataProtectionScope.LocalMachine);
        var scratch = $"{Path}.{Guid.NewGuid():N}.new";
        try
        {
            // CreateNew on a GUID-suffixed name never opens an existing file, and the security is
            // applied at creation, so the bytes never sit under inherited permissions.
            using (var stream = new FileInfo(scratch).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None, security))
            {
                stream.Write(bytes);
            }

            File.Move(scratch, Path, true);
        }
        finally
        {
            // After a successful move the scratch name is gone and File.Delete does nothing; after
            // a failure it removes the leftover file.
            File.Delete(scratch);
        }
    }
}
