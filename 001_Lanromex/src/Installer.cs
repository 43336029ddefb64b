using System.Text.Json;

namespace Lanromex;

/// <summary>Everything the installer decides, behind <see cref="IMachine"/>. The service runs as <c>LocalSystem</c>,
/// so this must run elevated; the writes into <c>%ProgramFiles%</c> and the registration
/// are the proof that it is.</summary>
public sealed class Installer(IMachine machine, IUpdateMachine updates, TextWriter output)
{
    public const string ServiceName = "lorvibex On-Premises Gateway";
    public const string ProgramName = "lorvibex-gateway.exe";
    private const string Unchanged = "Nothing was changed.";
    private const string DomainController = "LanmanNT";
    private const string MemberServer = "ServerNT";
    private const string Workstation = "WinNT";

    private readonly IMachine machine = machine;
    private readonly IUpdateMachine updates = updates;
    private readonly TextWriter output = output;

    public int Run(InstallRequest request)
    {
        if (!machine.IsElevated)
        {
            return Refuse("Installing needs administrator rights: run this from an elevated prompt (Run as administrator). Nothing was changed.");
        }

        // the gateway impersonates users; a domain controller must never do that, and the client does
        // not tolerate one in the process chain — refuse, however the install was started
        if (machine.ProductType == DomainController)
        {
            return Refuse("This machine is a domain controller. The gateway must never run on one: it acts for users, and nothing may do that from a domain controller. Nothing was changed.");
        }
        // This is an allow-list: an empty or unknown product type is refused along with a domain
        // controller.
        if (machine.ProductType is not (MemberServer or Workstation))
        {
            return Refuse($"Windows does not say what kind of machine this is (product type '{machine.ProductType}'), so it cannot be ruled out that it is a domain controller, where the gateway must never run. Nothing was changed.");
        }

        // a program folder the local account above the service could edit hands that account this machine once the
        // wizard has run as SYSTEM; refused up front, however the install was started
        if (ProgramFolderRule.Problem(machine, "install") is { } folderProblem)
        {
            return Refuse(folderProblem + " Nothing was changed.");
        }

        var program = ProgramPath(machine);
        var registered = machine.RegisteredService();
        // A service of this name that runs this same program is reused, not refused.
        if (registered is not null && !RunsProgram(registered, program))
        {
            // never point a service that already exists at a different program
            return Refuse($"A service named '{ServiceName}' is already registered and runs {registered}. Remove it first: run 'lorvibex-gateway uninstall' in that folder. {Unchanged}");
        }

        // the note is about the install in hand: only the installer's install records the updater's variant
        var note = request.FromInstaller ? InstallNote.Begin(machine, updates) : null;

        // the package places the settings file itself: there is nothing to write, or decide, and an
        // existing file is kept, so update, uninstall and re-install keep what was installed
        if (request is { FromInstaller: true, Settings: not null } && machine.HasSettings)
        {
            // The given settings are never composed in this case, so a bad group or share in them
            // goes unreported.
            output.WriteLine($"{machine.SettingsPath} is already there and was kept: the settings the installer was given were not used. To change it, run in {machine.ProgramFolder}: lorvibex-gateway install with the settings and --overwrite");
        }
        else if (request.Settings is { } arguments)
        {
            // Without --overwrite an existing file is refused before any group lookup or share
            // resolution takes place.
            if (machine.HasSettings && !request.Overwrite)
            {
                return Refuse($"{machine.SettingsPath} already exists. Run install without settings to use it as it is, or add --overwrite to replace it. Nothing was changed.");
            }

            if (Compose(arguments) is not { } settings)
            {
                // Compose has already printed its problems, so only the exit code remains.
                return 1;
            }

            try
            {
                // holds foreign shortcuts out of the settings, atomically:
                // without --overwrite an existing file is never clobbered, and a same-name install is not refused
                machine.WriteSettings(settings, request.Overwrite);
            }
            catch (LanromexSettingsException exception)
            {
                return Refuse($"{exception.Message}{Environment.NewLine}The settings were not put in place. Nothing was changed.");
            }

            output.WriteLine($"Wrote {machine.SettingsPath}.");
        }
        else if (!machine.HasSettings)
        {
            // an installer package without the settings application files: the lorvibex files are there, the
            // settings come from the lorvibex API later
            if (request.FromInstaller)
            {
                output.WriteLine($"The gateway's files are in place. There are no settings yet, so no service was registered. In {machine.ProgramFolder}, run: lorvibex-gateway install --tenant <tenant id> --group <AD group> --share \\\\server\\share");
                // With no settings, the installer's run still ends with 0 so the package does not
                // fail, even though no service was registered.
                return 0;
            }

            return Refuse($"There is no settings file at {machine.SettingsPath}. Name the settings: --tenant <tenant id> --group <AD group> --share \\\\server\\share. Nothing was changed.");
        }

        LanromexSettings settingsFile;
        try
        {
            // Both a kept file and a freshly written one must load here before the service is
            // touched.
            settingsFile = machine.LoadSettings();
        }
        catch (LanromexSettingsException exception)
        {
            // The wording depends on whether a service of this name already existed.
            return Refuse($"{exception.Message}{Environment.NewLine}The service was not {(registered is null ? "registered" : "restarted")}.");
        }

        // backed out after a failure: never what the machine had before, never a machine without the gateway
        var starter = new ServiceStarter(machine, note);
        if (starter.Start(program, registered, request.FromInstaller) is { } error)
        {
            return Refuse(error);
        }

        output.WriteLine($"The service '{ServiceName}' is running.");
        // the installer's install offers unattended updates, silently: the files, the settings and the
        // service are already in place, so a failed registration is reported, not fatal
        UpdateTaskSetup.Register(machine, updates, settingsFile, request.FromInstaller, note, output);
        // the come-in in a confirmation box, where the package request is going to ask for it: from here
        // on there is no console to write it to
        InstallReport.Write(output, settingsFile, machine, askDirectory: !request.FromInstaller);
        return 0;
    }

    private string? Compose(SettingsArguments arguments)
    {
        var problems = new List<string>();

        // A group given as a SID is used without lookup; anything else is looked up by name.
        if (!Sid.TryParse(arguments.Group, out var group))
        {
            if (machine.FindGroup(arguments.Group) is Sid sid)
            {
                group = sid;
            }
            else
            {
                problems.Add($"Windows knows no group named '{arguments.Group}'. Create it first, or give its SID.");
            }
        }

        // A share given twice keeps the last folder, and a share on another machine without a
        // folder never enters this map.
        var shares = new Dictionary<SharePath, string>();
        foreach (var share in arguments.Shares)
        {
            if (FolderBehind(share, problems) is { } folder)
            {
                shares[share.Share] = folder;
            }
        }

        if (problems.Count == 0)
        {
            var text = SettingsText.Write(arguments, group, shares);
            try
            {
                // The composed text goes through the settings parser first, so text it rejects is
                // reported and never written.
                LanromexSettings.Parse(text);
                return text;
            }
            catch (LanromexSettingsException exception)
            {
                problems.Add(exception.Message);
            }
        }

        // Every problem is printed in one go; the caller then returns 1.
        Refuse(string.Join(Environment.NewLine, problems) + Environment.NewLine + Unchanged);
        return null;
    }

    /// <summary>The folder behind a share: the one <c>install</c> was given, or — for a share this machine itself
    /// is named in — the one Windows knows, which stops the gateway's check arguing with what the
    /// installer wrote. A share on another machine that is not given is left for the gateway to resolve.</summary>
    private string? FolderBehind(ShareArgument share, List<string> problems)
    {
        // A given folder is used as is, even for a share on this machine, without asking Windows.
        if (share.LocalFolder is not null)
        {
            return share.LocalFolder;
        }

        // The server is compared against both the NetBIOS and the DNS name of this machine.
        if (!LocalShares.IsThisMachine(share.Share.Server, machine.Name, machine.DnsName))
        {
            return null;
        }

        if (machine.LocalShare(share.Share.Share) is not { } paths
            || LocalShares.FolderOf(paths) is not { } folder)
        {
            problems.Add($"{share.Share} names this machine, which has no share '{share.Share.Share}'. Name the folder yourself if it has: --share {share.Share}=D:\\folder");
            return null;
        }

        return folder;
    }

    /// <summary>The executable the installer writes the service's image path to, and that a same-name install
    /// must match before it is overwritten, as given after the program in the registered value.</summary>
    public static bool RunsProgram(string registered, string programPath)
    {
        var image = registered.Trim();
        // An unquoted path is only accepted when it has no space, because Windows splits an
        // unquoted image path at spaces; anything after the program, such as arguments, fails the
        // match.
        return image.Equals($"\"{programPath}\"", StringComparison.OrdinalIgnoreCase)
            || (!programPath.Contains(' ', StringComparison.Ordinal) && image.Equals(programPath, StringComparison.OrdinalIgnoreCase));
    }

    public static string ProgramPath(IMachine machine)
    {
        // Trimming first avoids a doubled separator when the folder is given as "C:\Gw\": the
        // result is "C:\Gw\lorvibex-gateway.exe".
        return $@"{machine.ProgramFolder.TrimEnd('\\')}\{ProgramName}";
    }

    /// <summary>Every folder level below the program folder, the program folder's own level first — what a test
    /// run has to be able to look at, to open the same files the service uses. That includes
    /// the folders the installer just created, which do not exist at the time such a list is taken.</summary>
    public static IEnumerable<string> Chain(string folder, string root)
    {
        // Folder must lie strictly below root, and nothing here touches the disk. For root "C:\P"
        // and folder "C:\P\A\B", the result is "C:\P\A", then "C:\P\A\B".
        var path = root.TrimEnd('\\');
        foreach (var part in folder[(path.Length + 1)..].Split('\\'))
        {
            yield return path = $@"{path}\{part}";
        }
    }

    /// <summary>Whether <paramref name="folder"/> is below <paramref name="root"/> — what a folder has to be for the
    /// gateway to be allowed to open it, so one under the program folder is not even asked about.</summary>
    public static bool IsBelow(string folder, string root)
    {
        var prefix = root.TrimEnd('\\') + '\\';
        // An empty root gives the prefix "\", which is rejected. The root itself is not below
        // itself, and a ".." segment makes "C:\A\..\Windows" not below "C:\A".
        return prefix.Length > 1
            && folder.Length > prefix.Length
            && folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !folder[prefix.Length..].Split('\\').Contains("..", StringComparer.Ordinal);
    }

    private int Refuse(string message)
    {
        output.WriteLine(message);
        return 1;
    }
}

/// <summary>What the installer wrote, so an update it cannot continue and an uninstall it did not
/// perform are told apart, and so <c>uninstall</c> takes back exactly what it put: the service at once, the
/// task first and the folder last — a loose task action would start the gateway against a missing executable.</summary>
public sealed class InstallNote
{
    /// <summary>
    /// Properties are written in camelCase. A note that lacks any constructor field fails to
    /// deserialize, so Read returns null for it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectRequiredConstructorParameters = true,
    };

    private readonly IUpdateMachine updates;
    private readonly string path;
    private Entry entry;

    private InstallNote(IUpdateMachine updates, string path, Entry entry)
    {
        this.updates = updates;
        this.path = path;
        this.entry = entry;
        // The note is saved as soon as it is made, so Begin leaves a file on disk with every step
        // false.
        Save();
    }

    /// <summary>Where the note is, in the gateway's own files; its folder is always there when the gateway can start.</summary>
    public static string PathIn(IMachine machine)
    {
        return $@"{machine.ProgramFolder.TrimEnd('\\')}\rollback.json";
    }

    public static InstallNote Begin(IMachine machine, IUpdateMachine updates)
    {
        return new InstallNote(updates, PathIn(machine), new Entry(updates.Version, false, false, false));
    }

    /// <summary>
    /// Each step is saved immediately, so the file always holds the last step reached.
    /// </summary>
    public void ServiceCreated() => Change(entry with { Service = true });
    public void ServiceStarting() => Change(entry with { Started = true });
    public void UpdateTaskCreated() => Change(entry with { UpdateTask = true });

    /// <summary><c>uninstall</c>: what is left stops pretending that the gateway is installed.</summary>
    public void ServiceRemoved()
    {
        try
        {
            // Only the service flags are cleared; UpdateTask keeps its value.
            Change(entry with { Service = false, Started = false });
        }
        catch (Exception)
        {
            // the service is gone; a note that stayed cannot put it back
        }
    }

    public static Entry? Read(string text)
    {
        try
        {
            // The JSON text "null" also yields null; only JsonException is caught.
            return JsonSerializer.Deserialize<Entry>(text, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Change(Entry changed)
    {
        // The entry changes in memory before the save, so a failed save leaves memory ahead of the
        // file.
        entry = changed;
        Save();
    }

    private void Save()
    {
        updates.WriteText(path, JsonSerializer.Serialize(entry, Json));
    }

    /// <summary>What was there, for the update to carry on with.</summary>
    public sealed record Entry(string Version, bool Service, bool Started, bool UpdateTask);
}
