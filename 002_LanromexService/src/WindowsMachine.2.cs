/*
 * Implements IMachine for Windows. It reads machine identity from the environment, network
 * properties and the registry, inspects ACLs and walks folders, and looks up computer accounts in
 * Active Directory. Settings are written to a uniquely named draft, which is checked with
 * SettingsFile.Load and then moved onto SettingsFile.Path. The service is created, described,
 * configured and deleted through sc.exe, and started and watched through ServiceController.
 */
using System.DirectoryServices; // DirectorySearcher
using System.IO; // File APIs, DriveInfo
using System.Net.NetworkInformation; // IPGlobalProperties
using System.Security.AccessControl; // directory ACLs, symlink report
using System.Security.Principal; // SecurityIdentifier, WellKnownSidType, WindowsPrincipal
using Microsoft.Win32; // registry
namespace Lanromex.Service;
 
/// <summary>Windows machine: Win32/ADSI work that must not live in the core.</summary>
internal sealed class WindowsMachine : IMachine
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    private const string ServiceName = "lorvibex On-Premises Gateway";

    public bool IsElevated
    {
        get
        {
            // The identity is disposed after the check; under UAC a non-elevated token is
            // filtered, so this is false until the process runs elevated.
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
    public string Name => Environment.MachineName;
    public string DnsName
    {
        get
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // A qualified name is returned only when a domain is set: host "srv1" with domain
            // "corp.local" gives "srv1.corp.local", and an empty domain gives null.
            return string.IsNullOrEmpty(properties.DomainName) ? null : properties.HostName + "." + properties.DomainName;
        }
    }
    public string ProductType
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions");
            // Null when the key is missing or the value is not a string.
            return key?.GetValue("ProductType") as string;
        }
    }
    public string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    /// <summary>
    /// BaseDirectory ends with a separator; trimming it lets the value be compared with other
    /// folder paths.
    /// </summary>
    public string ProgramFolder => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
    public string ProcessPath => Environment.ProcessPath ?? string.Empty;
    public string SettingsPath => SettingsFile.Path;
    public bool HasSettings => File.Exists(SettingsFile.Path);

    public PathAccess Access(string path)
    {
        // Any path that is not an existing directory is handled as a file.
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        FileSystemSecurity rules = info is DirectoryInfo directory
            ? directory.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
            : ((FileInfo) info).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        // Both explicit and inherited rules are read with SIDs as identities; InheritOnly is kept
        // because such rules reach children but not the object itself.
        var access = rules.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
            .Select(rule => new SettingsAcl.Entry(
                rule.IdentityReference.Value,
                rule.AccessControlType == AccessControlType.Allow,
                (int) rule.FileSystemRights,
                (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0)).ToList();
        return new PathAccess(rules.GetOwner(typeof(SecurityIdentifier))?.Value, access,
            (info.Attributes & FileAttributes.ReparsePoint) != 0, info.LinkTarget);
    }

    public IEnumerable<string> Inside(string folder)
    {
        foreach (var item in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            yield return item.FullName;
            // Depth first, each entry is yielded before its contents; reparse-point directories
            // are listed but not entered, so junctions and links cannot cause loops.
            if (item is DirectoryInfo && (item.Attributes & FileAttributes.ReparsePoint) == 0)
                foreach (var inner in Inside(item.FullName)) yield return inner;
        }
    }

    public void WriteSettings(string text, bool replace)
    {
        // A GUID makes the draft name unique beside the live file, and CreateNew fails rather than
        // reuse an existing file.
        var draft = new FileInfo($"{SettingsFile.Path}.{Guid.NewGuid():N}.new");
        var file = new FileStream(draft.FullName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            // The stream is closed before the ACL change and the move, because FileShare.None
            // would block them while it is open.
            using (file)
            using (var writer = new StreamWriter(file))
                writer.Write(text);
            var security = draft.GetAccessControl(AccessControlSections.Owner);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            draft.SetAccessControl(security);
            SettingsFile.Load(draft.FullName); // validate the finished content before it can become live
            // With replace false an existing settings file makes MoveTo throw IOException, which
            // discards the draft.
            draft.MoveTo(SettingsFile.Path, replace);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LanromexSettingsException)
        {
            Discard(draft);
            throw;
        }
    }

    public LanromexSettings LoadSettings() => SettingsFile.Load();
    public Sid? FindGroup(string name)
    {
        // An unknown name gives null; other translation errors propagate.
        try { return Sid.Parse(new NTAccount(name).Translate(typeof(SecurityIdentifier)).Value); }
        catch (IdentityNotMappedException) { return null; }
    }

    public IReadOnlyList<string> LocalShare(string share)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares");
        // Share definitions are multi-string values and come back as string[]; a missing key or
        // value gives null.
        return key?.GetValue(share) as string[];
    }

    public string RegisteredService()
    {
        using var key = Registry.LocalMachine.OpenSubKey(ServicesKey + @"\" + ServiceName);
        // ImagePath is read raw, so %variables% stay unexpanded.
        return key?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    /// <summary>
    /// The quotes keep a path with spaces as one binary path; sc.exe takes "binPath=" and its value
    /// as separate arguments.
    /// </summary>
    public void CreateService(string programPath) => ServiceControl("create", ServiceName, "binPath=",
        "\"" + programPath + "\"", "start=", "auto", "DisplayName=", ServiceName);

    public void ConfigureService()
    {
        ServiceControl("description", ServiceName, "Reads file shares for lorvibex with the permissions of the asking user.");
        // The failure count resets after 86400 seconds (one day), and the first two failures each
        // restart the service after 60000 ms.
        ServiceControl("failure", ServiceName, "reset=", "86400", "actions=", "restart/60000/restart/60000");
    }

    private static readonly TimeSpan ServiceWait = TimeSpan.FromSeconds(30);

    public ServiceStart StartService()
    {
        using var controller = new System.ServiceProcess.ServiceController(ServiceName);
        // A service that cannot start throws InvalidOperationException; the inner exception's
        // message is preferred because it usually holds the system error.
        try { controller.Start(); }
        catch (InvalidOperationException failure)
        {
            return new ServiceStart(false, (failure.InnerException ?? failure).Message);
        }
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 250 ms for up to 30 seconds: Running succeeds, Stopped ends early, and a
        // timeout also fails, with a null message.
        while (stopwatch.Elapsed < ServiceWait)
        {
            controller.Refresh();
            if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                return ServiceStart.Started;
            if (controller.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                break;
            Thread.Sleep(250);
        }
        return new ServiceStart(false, null);
    }

    public void DeleteService() => ServiceControl("delete", ServiceName);

    public ComputerAccount FindComputer(string name)
    {
        // Computer sAMAccountNames end in "$", so it is appended after escaping the given name.
        using var searcher = new DirectorySearcher(
            "(&(objectCategory=computer)(sAMAccountName=" + EscapeFilter(name) + "$))",
            ["objectSid", "sAMAccountName", "dNSHostName", "userAccountControl", "msDS-AllowedToActOnBehalfOfOtherIdentity"]);
        var found = searcher.FindOne();
        if (found == null)
            return null;
        string account = (string) found.Properties["sAMAccountName"][0];
        var delegated = found.Properties["msDS-AllowedToActOnBehalfOfOtherIdentity"];
        // The delegation attribute holds a binary security descriptor; only access-allowed ACE
        // SIDs are kept, and a missing attribute or DACL gives an empty list.
        var allowed = delegated.Count == 0 ? []
            : new RawSecurityDescriptor((byte[]) delegated[0], 0).DiscretionaryAcl
              ?.OfType<CommonAce>().Where(entry => entry.AceQualifier == AceQualifier.AccessAllowed)
              .Select(entry => entry.SecurityIdentifier.Value).ToList()
              ?? [];
        // The trailing "$" is removed so the name matches the form used for the lookup.
        return new ComputerAccount(account.TrimEnd('$'), new SecurityIdentifier((byte[]) found.Properties["objectSid"][0], 0).Value,
            First(found, "dNSHostName") as string, First(found, "userAccountControl") as int?, allowed);
    }

    private static void Discard(FileInfo draft)
    {
        try { draft.Delete(); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }

    private static object First(SearchResult found, string attribute)
    {
        var values = found.Properties[attribute];
        // Null when the attribute is absent or has no values.
        return values is { Count: > 0 } ? values[0] : null;
    }

    private static string EscapeFilter(string value)
    {
        var escaped = new System.Text.StringBuilder();
        foreach (char c in value ?? string.Empty)
            escaped.Append(c is '\\' or '*' or '(' or ')' or '\0' ? $"\\{(int) c:x2}" : c.ToString());
        return escaped.ToString();
    }

    private static void ServiceControl(params string[] arguments)
    {
        // The full system-directory path is used, so no other sc.exe on PATH is picked.
        var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new InvalidOperationException("sc.exe did not start.");
        // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        // A nonzero exit throws with the subcommand name and sc.exe's output.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"sc.exe {arguments[0]} failed with {process.ExitCode}: {output}");
    }
}
