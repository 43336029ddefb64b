namespace Lanromex;

/// <summary>Everything <c>install</c> takes, as given on the command line. The installer writes exactly these;
/// nobody edits <c>lanromex.json</c> by hand.</summary>
public sealed record SettingsArguments(
    Guid Tenant,
    Guid Client,
    Guid LorvibexClient,
    string Group,
    bool RequireUpnMatch,
    IReadOnlyList<ShareArgument> Shares,
    Uri? Api = null,
    bool AutoUpdate = true);

/// <summary><c>install</c>, without the word itself. Settings and <see cref="Overwrite"/> are taken together or
/// not at all, so <see cref="Overwrite"/> without settings is an error rather than a silent no-op.
/// <see cref="FromInstaller"/> marks the install the lorvibex installer performs: the settings are the file's, any
/// other switches are ignored, and <c>--overwrite</c> is refused.</summary>
public sealed record InstallRequest(
    SettingsArguments? Settings,
    bool Overwrite,
    bool FromInstaller = false);

/// <summary>Reads <c>install</c>'s command line. Every problem is collected, so one run
/// names all of them: <c>install --share a --clientid x</c> reports the unknown switch, the missing tenant and
/// the missing group together.</summary>
public static class InstallArguments
{
    private const string Tenant        = "--tenant";
    private const string Group         = "--group";
    private const string Share         = "--share";
    private const string WritableShare = "--writable-share";
    private const string Client        = "--client-id";
    private const string LorvibexClient  = "--lorvibex-client-id";
    private const string ApiUrl        = "--api-url";
    private const string AllowUpnMismatch = "--allow-upn-mismatch";
    private const string NoAutoUpdate     = "--no-auto-update";
    private const string Overwrite        = "--overwrite";
    public const string FromInstaller     = "--from-installer";

    /// <summary>The windows event log id for a completed install.</summary>
    public const int FromInstallerEventId = 1101;

    public static readonly Guid ProductionClient = new("11111111-1111-1111-1111-111111111111");
    public static readonly Guid ProductionLorvibexClient = new("22222222-2222-2222-2222-222222222222");

    public static (InstallRequest? Request, IReadOnlyList<string> Problems) Parse(IReadOnlyList<string> arguments)
    {
        // the shares are list-valued, so the occurrence count below would reject a second <c>--share</c>
        var problems = new List<string>();
        // Switch names match case-sensitively, so "--Tenant" is reported as unknown rather than
        // read as the tenant.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var shares = new List<ShareArgument>();
        // Every switch given is recorded here even when its value is missing or bad, so the "is
        // missing" checks below never repeat a problem already reported for that switch.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < arguments.Count; i++)
        {
            var name = arguments[i];
            switch (name)
            {
                // Flags take no value, and a repeated flag is accepted without a problem.
                case AllowUpnMismatch or NoAutoUpdate or FromInstaller or Overwrite:
                    seen.Add(name);
                    continue;
                case ApiUrl or Client or LorvibexClient or Tenant or Group or Share or WritableShare:
                    // The switch is recorded before its value is checked, so a second occurrence
                    // counts as a repeat even if the first one had no value.
                    var repeated = !seen.Add(name);
                    // The next argument is taken as the value whatever it looks like: in "--tenant
                    // --group x", "--group" becomes the tenant, and "x" is then reported as
                    // unknown.
                    if (++i >= arguments.Count)
                    {
                        problems.Add($"{name} needs a value.");
                    }
                    else if (name is Share or WritableShare)
                    {
                        // Shares may repeat; each occurrence is read and added on its own.
                        ReadShare(name, arguments[i], shares, problems);
                    }
                    else if (repeated)
                    {
                        // The first value is kept and the second is reported, not used.
                        problems.Add($"{name} is given twice.");
                    }
                    else
                    {
                        values[name] = arguments[i];
                    }
                    continue;
            }

            // Only arguments that match no case reach this line, including stray values.
            problems.Add($"'{name}' is not an argument of install.");
        }

        var fromInstaller = seen.Contains(FromInstaller);
        // Any switch besides the two mode switches counts as settings, so "install
        // --no-auto-update" alone reports the missing tenant, group and share.
        var settingsGiven = seen.Any(name => name is not (Overwrite or FromInstaller));
        // From the installer, this message replaces the "needs the settings" one below, so only
        // one problem is reported for --overwrite.
        if (fromInstaller && seen.Contains(Overwrite))
        {
            problems.Add("--overwrite cannot come from the installer package, which never replaces a settings file. On the server, run: lorvibex-gateway install with the settings and --overwrite");
        }
        else if (!settingsGiven && seen.Contains(Overwrite))
        {
            problems.Add("--overwrite needs the settings to write: --tenant, --group and --share.");
        }

        if (!settingsGiven)
        {
            // Overwrite is always false here, because --overwrite without settings has already
            // added a problem.
            return (problems.Count > 0 ? null : new InstallRequest(null, false, fromInstaller), problems);
        }

        if (!seen.Contains(Tenant))
        {
            problems.Add($"{Tenant} is missing: your Microsoft Entra tenant ID.");
        }
        if (!seen.Contains(Group))
        {
            problems.Add($"{Group} is missing: the name or the SID of the AD group whose members the gateway may serve.");
        }
        // Either kind of share meets the need for at least one share.
        if (!seen.Contains(Share) && !seen.Contains(WritableShare))
        {
            problems.Add($"{Share} is missing: at least one share (\\\\server\\share).");
        }

        // The empty fallback is only returned when --tenant is absent, which was reported above,
        // so an empty tenant never reaches a request.
        var tenant = ReadId(values, Tenant, Guid.Empty, problems);
        // The client IDs fall back to the production ones when not given.
        var client = ReadId(values, Client, ProductionClient, problems);
        var lorvibexClient = ReadId(values, LorvibexClient, ProductionLorvibexClient, problems);
        // An empty group passes the presence check above and is refused here instead.
        if (values.TryGetValue(Group, out var group) && group.Length == 0)
        {
            problems.Add($"{Group} is empty.");
        }

        Uri? api = null;
        // Without --api-url, api stays null.
        if (values.TryGetValue(ApiUrl, out var url) && !LanromexSettings.TryApi(url, out api))
        {
            problems.Add($"{ApiUrl} '{url}' is not the address of an lorvibex API: https, a host, and nothing after it (https://<tenant id>.api.lorvibex.ai).");
        }

        // A single problem discards the whole request; the caller gets every problem instead.
        return problems.Count > 0
            ? (null, problems)
            : (new InstallRequest(
                new SettingsArguments(
                    tenant,
                    client,
                    lorvibexClient,
                    group,
                    RequireUpnMatch: !seen.Contains(AllowUpnMismatch),
                    shares,
                    api,
                    AutoUpdate: !seen.Contains(NoAutoUpdate)),
                Overwrite: seen.Contains(Overwrite),
                fromInstaller),
              problems);
    }

    /// <summary><c>\\server\share</c>, alone for <see cref="Share"/> and <see cref="WritableShare"/>: read-write
    /// for owners and members. Optionally followed by the folder behind it: <c>=D:\folder</c>.</summary>
    private static void ReadShare(string name, string value, List<ShareArgument> shares, List<string> problems)
    {
        // The value is split at the first '=': "\\srv\data=D:\data" gives the share "\\srv\data"
        // and the folder "D:\data"; without '=' the folder is null.
        var cut = value.IndexOf('=', StringComparison.Ordinal);
        var share = cut < 0 ? value : value[..cut];
        var folder = cut < 0 ? null : value[(cut + 1)..];
        // Only a share root is accepted, so a path below the share is refused.
        if (!SharePath.TryParse(share, out var noun) || !noun.IsRoot)
        {
            problems.Add($"{name} '{share}' is not a share (\\\\server\\share).");
        }
        else if (folder is { Length: 0 })
        {
            // A trailing '=' yields an empty folder, which is refused rather than read as "no
            // folder".
            problems.Add($"{name} '{value}' names no folder after '=' (\\\\server\\share=D:\\folder).");
        }
        else
        {
            shares.Add(new ShareArgument(noun, folder, Writable: name == WritableShare));
        }
    }

    private static Guid ReadId(Dictionary<string, string> values, string name, Guid fallback, List<string> problems)
    {
        if (!values.TryGetValue(name, out var value))
        {
            return fallback;
        }

        // An all-zero ID is refused just like text that does not parse.
        if (Guid.TryParse(value, out var id) && id != Guid.Empty)
        {
            return id;
        }

        problems.Add($"{name} '{value}' is not an ID (00000000-0000-0000-0000-000000000000).");
        // Empty is only returned together with a problem, so the caller's request is discarded.
        return Guid.Empty;
    }
}
