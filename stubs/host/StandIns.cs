/*
 * STAND-IN, not product code: picks the stand-ins for the Windows host on a machine that is not
 * Windows. Their state is plain files in the folder LANROMEX_MACHINE names (see the README).
 */
using Lanromex.Service;

namespace Lanromex.Stubs;

internal static class StandIns
{
    public static HostParts Host()
    {
        var machine = new FileMachine();
        var log = new FileEventLog();
        return new HostParts(machine, new FileUpdateMachine(), new FileCredentialStore(), () => log, () => log, () => log,
            new FileAccounts(), new FileAccounts(), new FileIndex());
    }
}

/// <summary>The machine folder, and how the Windows paths the gateway names are found in it: C:\X\Y is C/X/Y there.</summary>
internal static class MachineFolder
{
    public const string Setting = "LANROMEX_MACHINE";

    public static string Root => Environment.GetEnvironmentVariable(Setting) is { Length: > 0 } folder
        ? Path.GetFullPath(folder)
        : throw new InvalidOperationException($"{Setting} names no folder: the stand-ins for the Windows host keep their state there.");

    /// <summary>The local path of a Windows path; any other path is taken as it is, with back slashes as slashes.</summary>
    public static string Local(string path) =>
        path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\'
            ? Path.Combine(Root, path[..1].ToUpperInvariant(), path[3..].Replace('\\', '/'))
            : path.Replace('\\', '/');

    /// <summary>The Windows path of a local path within the machine folder; any other path as it is.</summary>
    public static string Windows(string local)
    {
        var relative = Path.GetRelativePath(Root, Path.GetFullPath(local));
        return relative.Length >= 1 && char.IsAsciiLetter(relative[0]) && (relative.Length == 1 || relative[1] == '/') && !relative.StartsWith("..", StringComparison.Ordinal)
            ? relative[..1] + @":\" + (relative.Length > 2 ? relative[2..].Replace('/', '\\') : string.Empty)
            : local;
    }

    /// <summary>The rows of a file of the folder, split at tabs where a line has one, at spaces otherwise; blank lines and # comments
    /// left out, none when the file is not there.</summary>
    public static IEnumerable<string[]> Rows(string name)
    {
        var path = Path.Combine(Root, name);
        return File.Exists(path)
            ? File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#'))
                .Select(line => line.Split(line.Contains('\t') ? ['\t'] : [' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            : [];
    }

    /// <summary>A comma list of a row, where "-" is none.</summary>
    public static string[] List(string field) => field == "-" ? [] : field.Split(',', StringSplitOptions.RemoveEmptyEntries);
}
