namespace Lanromex;

/// <summary>
/// What <c>install</c> says once the settings have been checked:
/// which folders the gateway serves, and how the directory should be asked about - a
/// setup-only step. Kept apart from the machine and the file system so it can be tested.
/// </summary>
public static class InstallReport
{
    /// <summary>
    /// What one Windows Event Log message is allowed to carry here; a longer report is cut.
    /// </summary>
    public const int EventLogLimit = 30000;

    private const string Cut = "(Cut here: one Event Log entry holds no more.)";

    /// <summary>
    /// Shares are listed sorted case-insensitively. Only servers of shares not mounted locally go
    /// on to the delegation check, and only when askDirectory is set.
    /// </summary>
    public static void Write(
        TextWriter output,
        LanromexSettings settings,
        IMachine machine,
        bool askDirectory)
    {
        output.WriteLine();
        output.WriteLine("It serves:");

        var remote = new List<string>();
        foreach (var share in settings.Allowlist.Shares
            .OrderBy(share => share.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            var writable = settings.Allowlist.IsWritable(share)
                ? $" Writable: lorvibex moves, makes and trashes items there, into {share}\\{SettingsAcl.DeletedFolder}."
                : "";

            if (settings.Mounts.LocalFolder(share) is { } folder)
            {
                output.WriteLine($"  {share}  opened as {folder} on this machine. NTFS permissions apply; share permissions do not.{writable}");
                continue;
            }

            output.WriteLine($"  {share}  opened over the network. NTFS and share permissions apply.{writable}");
            // A server is added once for each of its remote shares, so it may appear more than
            // once.
            remote.Add(share.Server);
        }

        if (!askDirectory)
        {
            // With every share local there is no server to ask about, so nothing is said.
            if (remote.Count > 0)
            {
                output.WriteLine();
                output.WriteLine("Whether the file servers let this machine act for users was not looked at. In " + machine.ProgramFolder + ", run: lorvibex-gateway install");
            }
            return;
        }
        foreach (var finding in Delegation.Check(remote, machine))
        {
            output.WriteLine();
            output.WriteLine(finding.State switch
            {
                Delegation.State.Set => finding.Server +
                    " lets this machine act for users (delegation is set).",
                Delegation.State.NotFound =>
                    $"No delegation from {finding.Server} to this machine was found. Without it the gateway opens nothing there. As someone who may read and change {finding.Server}'s computer object, run in PowerShell (the two SIDs are {finding.Server}'s and this machine's):" +
                    Environment.NewLine + Indent(finding.Detail),
                Delegation.State.DomainController =>
                    finding.Server + " is a domain controller. Nothing may act for users towards a domain controller, so the gateway cannot serve its shares. Do not set a delegation to it.",
                _ =>
                    $"Whether {finding.Server} lets this machine act for users could not be read. {finding.Detail} Step 3 of the guide says how to set it.",
            });
        }

        output.WriteLine();
        output.WriteLine("Next, try a request with a user's access token, in a Command Prompt (cmd.exe, not PowerShell): lorvibex-gateway check list < token.txt");
    }

    /// <summary>
    /// Braces are doubled for the interpolated string. The command shows the three newest
    /// Application events with this id.
    /// </summary>
    public static string EventLogCommand(int id) =>
        $"Get-WinEvent -FilterHashtable @{{ LogName = 'Application'; Id = {id} }} -MaxEvents 3 | Format-List TimeCreated, @{{ Name = 'Message'; Expression = {{ $_.Properties[0].Value }} }}";

    /// <summary>
    /// What of an interactive summary goes into the Event Log: cut at the last newline within
    /// <see cref="EventLogLimit"/>, at that limit otherwise, with a note that more is not.
    /// </summary>
    public static string ForEventLog(string said)
    {
        if (said.Length <= EventLogLimit)
        {
            return said;
        }

        // Example: a 30,050-character text whose last newline within the limit is at index 29,980
        // keeps 29,981 characters, then the note. The result can run past the limit by the note's
        // length and a newline.
        var head = said[..EventLogLimit];
        var end = head.LastIndexOf('\n');
        // With no newline past index 0, the cut falls mid-line at the limit and a newline is added
        // before the note.
        return (end > 0 ? head[..(end + 1)] : head + Environment.NewLine) + Cut;
    }

    /// <summary>
    /// Splitting on '\n' and trimming '\r' indents CRLF and LF detail lines alike.
    /// </summary>
    private static string Indent(string lines) => string.Join(
        Environment.NewLine,
        lines.Split('\n').Select(line => "  " + line.TrimEnd('\r')));
}
