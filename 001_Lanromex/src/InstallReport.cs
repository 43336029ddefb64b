/*
 * Writes the closing install report to a text writer: the allowlisted shares and how each is
 * opened, then the DMS endpoints relayed to. Without askDirectory it ends with one hint that
 * delegation was not looked at; with it, one message per delegation finding and a closing hint to
 * try a token. Shares opened over the network and Kerberos endpoints are gathered while they are
 * listed and are what Delegation's checks receive. ForEventLog trims such text to one Event Log
 * entry, and EventLogCommand gives the PowerShell that reads it back.
 */
namespace Lanromex;

/// <summary>The install's last word: what the gateway can now serve, and what remains for someone else (<see cref="Delegation"/>).</summary>
public static class InstallReport
{
    /// <summary>How much text one Application Event Log entry is given.</summary>
    public const int EventLogLimit = 30_000;

    private const string Cut = "(Cut here: one Event Log entry holds no more.)";

    public static void Write(TextWriter output, LanromexSettings settings, IMachine machine, bool askDirectory)
    {
        // Servers of the shares opened over the network; only these go to the file-server
        // delegation check, while shares opened as a local folder go to none.
        var file = new List<string>();
        if (settings.Allowlist.Shares.Count > 0)
        {
            output.WriteLine();
            output.WriteLine("It serves:");
        }
        // Listed in case-insensitive order of their text, so the report reads the same whatever
        // order the allowlist holds the shares in.
        foreach (var share in settings.Allowlist.Shares.OrderBy(share => share.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            var writable = settings.Allowlist.IsWritable(share) ? $" Writable: lorvibex moves, makes and trashes items there, into {share}\\lorvibex-trash." : "";
            if (settings.Mounts.LocalFolder(share) is { } folder)
                output.WriteLine($"  {share}  opened as {folder} on this machine. NTFS permissions apply; share permissions do not.{writable}");
            else
            {
                output.WriteLine($"  {share}  opened over the network. NTFS and share permissions apply.{writable}");
                file.Add(share.Server);
            }
        }
        // Lists the endpoints and keeps the origins of the Kerberos ones, the only DMS targets
        // handed to the delegation check.
        var web = WriteEndpoints(output, settings.DmsEndpoints);
        if (!askDirectory)
        {
            if (file.Count > 0 || web.Count > 0)
            {
                // Names only the kinds present: network shares alone give "the file servers", both
                // give "the file servers and the DMSs"; OfType drops the null of an absent kind.
                var names = string.Join(" and ", new[] { file.Count > 0 ? "the file servers" : null, web.Count > 0 ? "the DMSs" : null }.OfType<string>());
                output.WriteLine();
                output.WriteLine($"Whether {names} let this machine act for users was not looked at. In {machine.ProgramFolder}, run: lorvibex-gateway install");
            }
            // Returns before any delegation check, so no directory is asked and the token hint at
            // the end is not written.
            return;
        }
        foreach (var finding in Delegation.Check(file, machine))
        {
            output.WriteLine();
            // Each finding state maps to one message; any state other than Set, NotFound and
            // DomainController falls to the last arm, which passes on the finding's detail.
            output.WriteLine(finding.State switch
            {
                Delegation.State.Set => finding.Server + " lets this machine act for users (delegation is set).",
                Delegation.State.NotFound => $"No delegation from {finding.Server} to this machine was found. Without it the gateway opens nothing there. As someone who may read and change {finding.Server}'s computer object, run in PowerShell (the two SIDs are {finding.Server}'s and this machine's):{Environment.NewLine}{Indent(finding.Detail)}",
                Delegation.State.DomainController => finding.Server + " is a domain controller. Nothing may act for users towards a domain controller, so the gateway cannot serve its shares. Do not set a delegation to it.",
                _ => $"Whether {finding.Server} lets this machine act for users could not be read. {finding.Detail} Step 3 of the guide says how to set it.",
            });
        }
        foreach (var finding in Delegation.CheckWeb(web, machine))
        {
            output.WriteLine();
            output.WriteLine(finding.State switch
            {
                Delegation.State.Set => "HTTP/" + finding.Server + " lets this machine act for users (delegation is set).",
                Delegation.State.NotFound => $"No delegation from HTTP/{finding.Server} to this machine was found. Without it the gateway signs in at {finding.Server} as nobody. As someone who may read and change the account behind HTTP/{finding.Server}, run in PowerShell (the two SIDs are that account's and this machine's):{Environment.NewLine}{Indent(finding.Detail)}",
                Delegation.State.DomainController => "HTTP/" + finding.Server + " belongs to a domain controller. Nothing may act for users towards a domain controller, so the gateway cannot relay there. Do not set a delegation to it.",
                _ => "Whether HTTP/" + finding.Server + " lets this machine act for users could not be read. " + finding.Detail,
            });
        }
        output.WriteLine();
        output.WriteLine("Next, try a request with a user's access token, in a Command Prompt (cmd.exe, not PowerShell): lorvibex-gateway check list < token.txt");
    }

    private static List<Uri> WriteEndpoints(TextWriter output, IReadOnlyList<DmsEndpoint> endpoints)
    {
        // With no endpoints there is no heading and the list is empty, so no DMS is checked for
        // delegation.
        if (endpoints.Count == 0) return [];
        output.WriteLine();
        output.WriteLine("It relays to:");
        foreach (var endpoint in endpoints)
        {
            var auth = endpoint.Auth == DmsAuth.Negotiate ? "signed in as the user (Kerberos)" : "signed in with the user's own DMS login";
            var writable = endpoint.Writable ? " Writable: lorvibex files and changes documents there, and never sends a CMIS delete, ACL or policy call." : "";
            output.WriteLine($"  {endpoint.Url}  {auth}.{writable}");
        }
        return endpoints.Where(endpoint => endpoint.Auth == DmsAuth.Negotiate).Select(endpoint => endpoint.Origin).ToList();
    }

    /// <summary>The PowerShell command that shows the latest Application Event Log entries with the given id, each
    /// with its message in full.</summary>
    public static string EventLogCommand(int id)
        => $"Get-WinEvent -FilterHashtable @{{ LogName = 'Application'; Id = {id} }} -MaxEvents 3 | Format-List TimeCreated, @{{ Name = 'Message'; Expression = {{ $_.Properties[0].Value }} }}";

    /// <summary>Returns <paramref name="said"/> untouched if it fits in one Event Log entry (<see cref="EventLogLimit"/>),
    /// and otherwise that much of it, at a line end, with a plain notice of the cut (<see cref="Cut"/>).</summary>
    public static string ForEventLog(string said)
    {
        if (said.Length <= EventLogLimit) return said;
        var kept = said[..EventLogLimit];
        var line = kept.LastIndexOf('\n');
        // Example: for a 40,000-character text whose last newline within the first 30,000
        // characters is at index 29,950, the first 29,951 characters are kept, ending on that
        // newline, then the notice; with no newline after index 0, all 30,000 are kept and a
        // newline goes before the notice.
        return (line > 0 ? kept[..(line + 1)] : kept + Environment.NewLine) + Cut;
    }

    /// <summary>
    /// Splits on line feeds and trims a trailing carriage return, so CRLF and LF text both come out
    /// as two-space-indented lines joined by this platform's newline.
    /// </summary>
    private static string Indent(string lines)
        => string.Join(Environment.NewLine, lines.Split('\n').Select(line => "  " + line.TrimEnd('\r')));
}
