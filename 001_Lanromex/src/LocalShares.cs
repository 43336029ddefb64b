/*
 * Decides whether a share's host names this machine, and reads a local share's backing folder from
 * the share's registry value lines.
 */
namespace Lanromex;

/// <summary>Which of the names a share's host can take is of this machine (<see cref="IsThisMachine"/>), and where a
/// local share is backed by a folder (<see cref="FolderOf"/>).</summary>
public static class LocalShares
{
    private const string PathPrefix = "Path=";

    /// <summary><c>true</c> when an allowlisted server names this machine under either of the names it is reachable by:
    /// the NetBIOS name Windows reports, or its DNS name where it has one. A share addressed by its IP address, or by any
    /// other name, is left the network path.</summary>
    public static bool IsThisMachine(string server, string machineName, string? dnsName)
        => string.Equals(server, machineName, StringComparison.OrdinalIgnoreCase)
        || (dnsName is not null && string.Equals(server, dnsName, StringComparison.OrdinalIgnoreCase));

    /// <summary>The folder a share is backed by, as the share's own <c>Path</c> value keeps it: a drive root whole
    /// (<c>D:\</c>), any other folder without a trailing back slash. Where there is no such value, <c>null</c>.</summary>
    public static string? FolderOf(IEnumerable<string> registryLines)
    {
        // Only the first line that starts with Path=, in any letter case, is used.
        var line = registryLines.FirstOrDefault(line => line.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase));
        if (line is null) return null;
        var value = line[PathPrefix.Length..];
        // A Path= line with nothing after it counts as no folder.
        if (value.Length == 0) return null;
        // A value of three characters or fewer is kept as it is, so D:\ stays a root; D:\Data\
        // becomes D:\Data.
        return value.Length <= 3 ? value : value.TrimEnd('\\');
    }
}
