/*
 * Turns the install command's arguments into an install request, or into the full list of problems
 * with them, reading every argument before deciding. Parse walks the list once, sorting names into
 * flags, single-use settings and the repeatable share and DMS-endpoint arguments. ReadShare checks
 * each share as it is met, while ReadId and ReadEndpoints run afterwards on what was collected. A
 * request comes back only when no problem was found. Without any settings argument, the request
 * carries no settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanromex;

/// <summary>One <c>--share</c> argument of the install command: a share the gateway serves, and the folder it is served from.</summary>
/// <param name="LocalFolder">The folder the share is served from; <see langword="null"/> when it is served from the folder it is installed into.</param>
public sealed record ShareArgument(SharePath Share, string? LocalFolder, bool Writable = false);

/// <summary>The settings the gateway gets when it is installed: what the installer writes when this Lanromex is installed beside a DMS, so that nobody writes these files by hand.</summary>
/// <param name="Api">The lorvibex API; <see langword="null"/> when none was given.</param>
public sealed record SettingsArguments(
    Guid Tenant,
    Guid Client,
    Guid LorvibexClient,
    string Group,
    bool RequireUpnMatch,
    IReadOnlyList<ShareArgument> Shares,
    IReadOnlyList<DmsEndpoint> DmsEndpoints,
    Uri? Api = null,
    bool AutoUpdate = true);

/// <summary>A Lanromex install request: the settings to write, whether to write them over a file that is already there, and whether the request comes from the installer package.</summary>
public sealed record InstallRequest(SettingsArguments? Settings, bool Overwrite, bool FromInstaller = false);

/// <summary>The arguments of the install command, and what they amount to: the settings the installer writes when this Lanromex is installed beside a DMS.</summary>
public static class InstallArguments
{
    /// <summary>The production client registration.</summary>
    public static readonly Guid ProductionClient = new("11111111-1111-1111-1111-111111111111");

    /// <summary>The production Lorvibex cloud's client.</summary>
    public static readonly Guid ProductionLorvibexClient = new("22222222-2222-2222-2222-222222222222");

    /// <summary>
    /// Names are matched ordinally, so only these exact lower-case spellings are known; anything
    /// else is reported as not an argument of install.
    /// </summary>
    private const string Tenant = "--tenant";
    private const string Group = "--group";
    private const string Share = "--share";
    private const string WritableShare = "--writable-share";
    private const string DmsEndpointArgument = "--dms-endpoint";
    private const string WritableDmsEndpoint = "--writable-dms-endpoint";
    private const string DmsAuthArgument = "--dms-auth";
    private const string Client = "--client-id";
    private const string LorvibexClient = "--lorvibex-client-id";
    private const string ApiUrl = "--api-url";
    private const string AllowUpnMismatch = "--allow-upn-mismatch";
    private const string NoAutoUpdate = "--no-auto-update";
    private const string Overwrite = "--overwrite";

    /// <summary>Passed when the installer package runs the install; such a request never replaces a settings file.</summary>
    public const string FromInstaller = "--from-installer";

    /// <summary>The event id used for install requests that come from the installer package.</summary>
    public const int FromInstallerEventId = 1101;

    /// <summary>Reads the arguments of the install command: every argument with a problem becomes something the admin is told in one go, not one that stops the reading on its own.</summary>
    public static (InstallRequest? Request, IReadOnlyList<string> Problems) Parse(IReadOnlyList<string> arguments)
    {
        var problems = new List<string>();
        // Holds the value of each single-use argument; only its first occurrence is stored, and
        // later ones are reported as given twice.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var shares = new List<ShareArgument>();
        var endpoints = new List<(string Url, bool Writable)>();
        // Records every known name seen, flags and valued arguments alike, even when the value
        // turned out to be missing; the later checks ask this set, not the values, whether an
        // argument was given.
        var switches = new HashSet<string>(StringComparer.Ordinal);
        for (var position = 0; position < arguments.Count; position++)
        {
            var name = arguments[position];
            switch (name)
            {
                case AllowUpnMismatch or NoAutoUpdate or FromInstaller or Overwrite:
                    switches.Add(name);
                    break;
                case Tenant or Group or Share or WritableShare or DmsEndpointArgument or WritableDmsEndpoint or DmsAuthArgument
                    or Client or LorvibexClient or ApiUrl:
                    var repeated = !switches.Add(name);
                    // Takes the next argument as the value, whatever it is: '--group --share x'
                    // makes '--share' the group name and reports 'x' as unknown. A name at the
                    // very end has no value, and the loop then ends because position has passed
                    // the count.
                    if (++position >= arguments.Count)
                    {
                        problems.Add(name + " needs a value.");
                        break;
                    }
                    if (name == Share || name == WritableShare)
                    {
                        ReadShare(name, arguments[position], shares, problems);
                    }
                    else if (name == DmsEndpointArgument || name == WritableDmsEndpoint)
                    {
                        // Endpoint addresses are kept raw and checked later in ReadEndpoints, once
                        // the single --dms-auth is known.
                        endpoints.Add((arguments[position], name == WritableDmsEndpoint));
                    }
                    else if (repeated)
                    {
                        problems.Add(name + " is given twice.");
                    }
                    else
                    {
                        values[name] = arguments[position];
                    }
                    break;
                default:
                    // Reading goes on after an unknown name, and the item after it is read as a
                    // new name.
                    problems.Add("'" + name + "' is not an argument of install.");
                    break;
            }
        }
        var installer = switches.Contains(FromInstaller);
        // Any argument other than --overwrite and --from-installer counts as settings, including
        // the flags --allow-upn-mismatch and --no-auto-update. Every one of them then requires
        // tenant, group and something to serve.
        var settings = switches.Any(name => name != Overwrite && name != FromInstaller);
        if (installer && switches.Contains(Overwrite))
        {
            // It never comes from the installer package, which never replaces a settings file.
            problems.Add("--overwrite cannot come from the installer package, which never replaces a settings file. On the server, run: lorvibex-gateway install with the settings and --overwrite");
        }
        else if (!settings && switches.Contains(Overwrite))
        {
            // It has nothing to write.
            problems.Add("--overwrite needs the settings to write: --tenant, --group and --share.");
        }
        // With no settings, the request is valid only when nothing went wrong. No arguments at all
        // give a request with no settings and Overwrite false, while an unknown name or a stray
        // --overwrite gives no request.
        if (!settings)
        {
            return problems.Count > 0
                ? (null, problems)
                : (new InstallRequest(null, false, installer), problems);
        }
        // A --tenant whose value was missing is still in switches, so only 'needs a value' is
        // reported for it and not this.
        if (!switches.Contains(Tenant))
        {
            problems.Add("--tenant is missing: your Microsoft Entra tenant ID.");
        }
        if (!switches.Contains(Group))
        {
            problems.Add("--group is missing: the name or the SID of the AD group whose members the gateway may serve.");
        }
        // A share that failed to parse still counts here, because its name is in switches; its own
        // problem is already in the list.
        if (!switches.Overlaps(new[] { Share, WritableShare, DmsEndpointArgument, WritableDmsEndpoint }))
        {
            problems.Add("Nothing to serve: give at least one --share \\\\server\\share, --writable-share, --dms-endpoint <url> or --writable-dms-endpoint.");
        }
        // The tenant has no real fallback; when it is missing, the problem added above stops a
        // request from being built with this value.
        var tenant = ReadId(values, Tenant, Guid.Empty, problems);
        var client = ReadId(values, Client, ProductionClient, problems);
        var lorvibexClient = ReadId(values, LorvibexClient, ProductionLorvibexClient, problems);
        // An empty group value is stored rather than missing, so it needs its own check.
        if (values.TryGetValue(Group, out var group) && group.Length == 0)
        {
            problems.Add("--group is empty.");
        }
        // apiText stays null when --api-url was not given, so Api is then null.
        _ = values.TryGetValue(ApiUrl, out var apiText);
        Uri? api = null;
        if (apiText is not null && !LanromexSettings.TryApi(apiText, out api))
        {
            problems.Add("--api-url '" + apiText + "' is not the address of an lorvibex API: https, a host, and nothing after it (https://<tenant id>.api.lorvibex.ai).");
        }
        // Endpoints are checked even when earlier problems exist, so wrong addresses are listed
        // alongside them.
        var dmsEndpoints = ReadEndpoints(values, endpoints, problems);
        if (problems.Count > 0)
        {
            return (null, problems);
        }
        // group is non-null here, because an absent or valueless --group has already added a
        // problem. UPN matching and auto-update are on unless their opt-out flag was passed, and
        // the problem list returned is empty.
        return (new InstallRequest(new SettingsArguments(
                tenant, client, lorvibexClient, group!,
                !switches.Contains(AllowUpnMismatch), shares, dmsEndpoints, api, !switches.Contains(NoAutoUpdate)),
            switches.Contains(Overwrite), installer), problems);
    }

    /// <summary>Reads one <c>--share</c>: <c>\\server\share</c>, or <c>\\server\share=folder</c> for a share the gateway serves from another folder of the DMS machine than the one it is installed into.</summary>
    private static void ReadShare(string name, string value, List<ShareArgument> shares, List<string> problems)
    {
        // Splits at the first '=', so a folder may itself contain '='. For example,
        // \\srv\docs=D:\data gives the share \\srv\docs and the folder D:\data.
        var equals = value.IndexOf('=', StringComparison.Ordinal);
        var sharePath = equals < 0 ? value : value[..equals];
        var localFolder = equals < 0 ? null : value[(equals + 1)..];
        // The part before '=' must parse and be a root; otherwise nothing of this argument is
        // kept.
        if (!SharePath.TryParse(sharePath, out var share) || !share.IsRoot)
        {
            problems.Add(name + " '" + sharePath + "' is not a share (\\\\server\\share).");
            return;
        }
        // '\\srv\docs=' has nothing after the '='. It is reported rather than read as the
        // installation folder; only an absent '=' gives a null folder.
        if (localFolder is { Length: 0 })
        {
            problems.Add(name + " '" + value + "' names no folder after '=' (\\\\server\\share=D:\\folder).");
            return;
        }
        // Writable follows which argument name was used, and the same share given twice is added
        // twice.
        shares.Add(new ShareArgument(share, localFolder, name == WritableShare));
    }

    /// <summary>The DMS endpoints of the gateway: each <c>--dms-endpoint</c> / <c>--writable-dms-endpoint</c>, with the <c>--dms-auth</c> saying how to sign in at them. Every problem is reported: one wrong address does not hide the next.</summary>
    private static List<DmsEndpoint> ReadEndpoints(Dictionary<string, string> values, List<(string Url, bool Writable)> urls,
        List<string> problems)
    {
        var endpoints = new List<DmsEndpoint>();
        // Negotiate is the default.
        var auth = DmsAuth.Negotiate;
        // One --dms-auth applies to every endpoint; a second one was already reported as given
        // twice in Parse.
        if (values.TryGetValue(DmsAuthArgument, out var authText))
        {
            if (DmsEndpoint.ParseAuth(authText) is { } parsed)
            {
                auth = parsed;
            }
            else
            {
                problems.Add("--dms-auth '" + authText + "' is neither negotiate nor passthrough.");
                // An unreadable auth ends the reading with an empty list, so the addresses are not
                // checked in this run; this problem already fails the request.
                return endpoints;
            }
            // Auth without any endpoint is reported, and the loop below then has nothing to read.
            if (urls.Count == 0)
            {
                problems.Add("--dms-auth needs a DMS to sign in at: --dms-endpoint or --writable-dms-endpoint.");
            }
        }
        foreach (var (url, writable) in urls)
        {
            if (DmsEndpoint.TryParse(url, auth, writable, out var endpoint, out var problem))
            {
                endpoints.Add(endpoint);
            }
            else
            {
                // The text from TryParse is prefixed with the argument it came from, giving for
                // example '--writable-dms-endpoint ' followed by that text.
                problems.Add((writable ? WritableDmsEndpoint : DmsEndpointArgument) + " " + problem);
            }
        }
        return endpoints;
    }

    /// <summary>Reads one of the arguments that are ids: the fallback when it is not given, otherwise it has to be one.</summary>
    private static Guid ReadId(Dictionary<string, string> values, string name, Guid fallback, List<string> problems)
    {
        // An absent argument takes the fallback, so --client-id and --lorvibex-client-id default to
        // the production registrations.
        if (!values.TryGetValue(name, out var text))
        {
            return fallback;
        }
        // A value that parses but equals Guid.Empty is rejected, just like text that does not
        // parse.
        if (Guid.TryParse(text, out var id) && id != Guid.Empty)
        {
            return id;
        }
        problems.Add(name + " '" + text + "' is not an ID (00000000-0000-0000-0000-000000000000).");
        // This return value does not reach a request, because the added problem stops Parse from
        // building one.
        return Guid.Empty;
    }
}
