using System.Security.Claims;

namespace Lanromex;

/// <summary>Shares that live on this machine.</summary>
public static class LocalShares
{
    /// <summary>
    /// Server names compare without case; a null DNS name matches only the machine name.
    /// </summary>
    public static bool IsThisMachine(string server, string machineName, string? dnsName)
        => String.Equals(server, machineName, StringComparison.OrdinalIgnoreCase)
        || dnsName is not null && String.Equals(server, dnsName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The folder a share-info record points at. Null when the record holds no folder.
    /// </summary>
    /// <remarks>
    /// Back slashes are not trimmed from a share at the root of a volume: it keeps "D:\".
    /// </remarks>
    public static string? FolderOf(IEnumerable<string> registryLines)
    {
        // Only the first Path= line counts, and the prefix match ignores case.
        var line = registryLines.FirstOrDefault(l => l.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase));
        if (line is null)
            return null;

        var folder = line[PathPrefix.Length..];
        if (folder.Length == 0)
            return null;

        // A root share such as "D:\" is three characters; trimming it would leave "D:", which
        // names the drive's current folder rather than its root. Longer folders lose trailing back
        // slashes.
        return folder.Length <= 3 ? folder : folder.TrimEnd('\\');
    }

    const string PathPrefix = "Path=";
}

public static class LogonToken
{
    /// <summary>
    /// A logon token must allow impersonation or delegation to be able to open files.
    /// </summary>
    public static void RequireImpersonation(System.Security.Principal.TokenImpersonationLevel level)
    {
        if (level is System.Security.Principal.TokenImpersonationLevel.Impersonation
                or System.Security.Principal.TokenImpersonationLevel.Delegation)
            return;

        throw new InvalidOperationException(
            $"Windows returned a logon of level {level}, which cannot open files. The gateway must run as LocalSystem.");
    }

    /// <summary>
    /// Deny-only SIDs are included too, so membership in this set does not by itself grant access.
    /// </summary>
    public static IReadOnlySet<Sid> Groups(IEnumerable<System.Security.Claims.Claim> claims)
        => claims.Where(claim => claim.Type is ClaimTypes.GroupSid or ClaimTypes.DenyOnlySid or ClaimTypes.PrimaryGroupSid or ClaimTypes.DenyOnlyPrimaryGroupSid)
                 .Select(claim => Sid.Parse(claim.Value))
                 .ToHashSet();
}

public static class LocalTrust
{
    /// <summary>
    /// Whether the SID is LocalSystem or the local Administrators group.
    /// </summary>
    public static bool ControlsTheMachine(string sid)
        => sid is LocalSystem or Administrators;

    const string LocalSystem = "S-1-5-18", Administrators = "S-1-5-32-544";
}
