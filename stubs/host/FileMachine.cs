/*
 * STAND-IN for the Windows machine the installer works on: its facts come from machine.json, its
 * files lie in the machine folder (C:\X is C/X there), the registered service is service.txt,
 * local shares are shares.txt, file owners and access entries acl.txt, AD groups groups.txt,
 * computer and service accounts computers.txt, and DNS names dns.txt.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace Lanromex.Stubs;

internal sealed class FileMachine : IMachine
{
    private const string FullControl = "2032127";

    /// <summary>machine.json: name, dnsName, productType, elevated; read anew each time, so a change applies at once.</summary>
    internal static JsonElement Facts
    {
        get
        {
            var path = Path.Combine(MachineFolder.Root, "machine.json");
            using var document = JsonDocument.Parse(File.Exists(path) ? File.ReadAllText(path) : "{}");
            return document.RootElement.Clone();
        }
    }

    private static string? Fact(string name) => Facts.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public bool IsElevated => !Facts.TryGetProperty("elevated", out var value) || value.ValueKind != JsonValueKind.False;

    public string Name => Fact("name") ?? "GATEWAY";

    public string DnsName => Fact("dnsName")!;

    public string ProductType => Fact("productType") ?? "ServerNT";

    public string ProgramFiles => @"C:\Program Files";

    public string ProgramFolder => MachineFolder.Windows(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));

    /// <summary>The running program under its Windows name: the apphost lorvibex-gateway is lorvibex-gateway.exe.</summary>
    public string ProcessPath =>
        MachineFolder.Windows(Path.GetDirectoryName(Environment.ProcessPath)!) + @"\" + Path.GetFileNameWithoutExtension(Environment.ProcessPath) + ".exe";

    /// <summary>acl.txt rows, tab-separated: Windows path, owner SID, then access entries SID:allow|deny:mask; a path not listed is owned
    /// by Administrators, with full control for SYSTEM and Administrators.</summary>
    public PathAccess Access(string path)
    {
        var row = MachineFolder.Rows("acl.txt").FirstOrDefault(row => row.Length >= 2 && string.Equals(row[0], path, StringComparison.OrdinalIgnoreCase))
            ?? ["", "S-1-5-32-544", $"S-1-5-18:allow:{FullControl}", $"S-1-5-32-544:allow:{FullControl}"];
        var entries = row.Skip(2).Select(entry => entry.Split(':')).Select(entry => new SettingsAcl.Entry(entry[0], entry[1] == "allow", int.Parse(entry[2], System.Globalization.CultureInfo.InvariantCulture))).ToList();
        var info = new FileInfo(MachineFolder.Local(path));
        return new PathAccess(row[1], entries, info.LinkTarget is not null, info.LinkTarget!);
    }

    public IEnumerable<string> Inside(string folder) =>
        Directory.EnumerateFileSystemEntries(MachineFolder.Local(folder), "*", SearchOption.AllDirectories).Select(MachineFolder.Windows);

    public string SettingsPath => ProgramFolder + @"\settings.json";

    public bool HasSettings => File.Exists(MachineFolder.Local(SettingsPath));

    public void WriteSettings(string text, bool replace)
    {
        var path = MachineFolder.Local(SettingsPath);
        var pending = $"{path}.{Guid.NewGuid():N}.new";
        try
        {
            File.WriteAllText(pending, text);
            LanromexSettings.Parse(text);
            File.Move(pending, path, replace);
        }
        finally
        {
            File.Delete(pending);
        }
    }

    public LanromexSettings LoadSettings() => Service.SettingsFile.Load(MachineFolder.Local(SettingsPath));

    /// <summary>groups.txt rows: SID, then the group's name.</summary>
    public Sid? FindGroup(string name) =>
        MachineFolder.Rows("groups.txt").Where(row => row.Length >= 2 && string.Equals(string.Join(' ', row[1..]), name, StringComparison.OrdinalIgnoreCase))
            .Select(row => Sid.Parse(row[0])).FirstOrDefault();

    /// <summary>shares.txt rows: share name, then its folder; answered as the share's registry value lines.</summary>
    public IReadOnlyList<string> LocalShare(string share) =>
        MachineFolder.Rows("shares.txt").Where(row => row.Length >= 2 && string.Equals(row[0], share, StringComparison.OrdinalIgnoreCase))
            .Select(row => (IReadOnlyList<string>)["Path=" + string.Join(' ', row[1..])]).FirstOrDefault()!;

    /// <summary>service.txt: the image path on its first line, the state (running, stopped) on its second.</summary>
    internal static string ServiceFile => Path.Combine(MachineFolder.Root, "service.txt");

    public string RegisteredService() => File.Exists(ServiceFile) ? File.ReadAllLines(ServiceFile)[0] : null!;

    public void CreateService(string programPath)
    {
        if (File.Exists(ServiceFile))
        {
            throw new InvalidOperationException("[SC] CreateService FAILED 1073: The specified service already exists.");
        }

        File.WriteAllLines(ServiceFile, ["\"" + programPath + "\"", "stopped"]);
    }

    public void ConfigureService() => State(File.ReadAllLines(ServiceFile)[1], "configured");

    public void StopService() => State("stopped");

    public ServiceStart StartService()
    {
        if (!File.Exists(ServiceFile))
        {
            return new ServiceStart(false, "The specified service does not exist as an installed service.");
        }

        State("running");
        return ServiceStart.Started;
    }

    public void DeleteService() => File.Delete(ServiceFile);

    private static void State(params string[] lines) => File.WriteAllLines(ServiceFile, [File.ReadAllLines(ServiceFile)[0], .. lines]);

    /// <summary>computers.txt rows: sAMAccountName (no $), SID, DNS host name, userAccountControl, the SIDs it may be
    /// delegated to from (comma list or -), its service principal names (comma list or -) and, for a service's user
    /// account, the word user.</summary>
    public ComputerAccount FindComputer(string name) =>
        Accounts().FirstOrDefault(account => !account.IsUser && string.Equals(account.Name, name, StringComparison.OrdinalIgnoreCase))!;

    public ComputerAccount? FindServiceAccount(string servicePrincipalName) =>
        MachineFolder.Rows("computers.txt").Where(row => row.Length >= 6 && MachineFolder.List(row[5]).Contains(servicePrincipalName, StringComparer.OrdinalIgnoreCase))
            .Select(Account).FirstOrDefault();

    private static IEnumerable<ComputerAccount> Accounts() => MachineFolder.Rows("computers.txt").Where(row => row.Length >= 5).Select(Account);

    private static ComputerAccount Account(string[] row) =>
        new(row[0], row[1], row[2], int.Parse(row[3], System.Globalization.CultureInfo.InvariantCulture), MachineFolder.List(row[4]), row.Length > 6 && row[6] == "user");

    /// <summary>dns.txt rows: a name, then the canonical name it resolves to; a name not listed does not resolve.</summary>
    public string CanonicalHostName(string host) =>
        MachineFolder.Rows("dns.txt").Where(row => row.Length >= 2 && string.Equals(row[0], host, StringComparison.OrdinalIgnoreCase)).Select(row => row[1]).FirstOrDefault()
            ?? throw new SocketException((int)SocketError.HostNotFound);
}
