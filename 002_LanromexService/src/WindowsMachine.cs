/*
 * Gives the rest of the gateway one Windows-specific object for machine facts, file security,
 * settings storage, service registration, directory lookups and host name resolution. Most members
 * are independent reads of the registry, environment, file system or domain. The service members
 * address the same fixed service name, so a service has to be created before it can be configured
 * or started. Settings are written to a uniquely named temporary file, which is parsed and given
 * an administrators owner before it replaces the settings path. Creation, configuration and
 * deletion of the service go through sc.exe, and its failures surface as exceptions; directory
 * lookups return null when nothing matches.
 */
using System.Collections;
using System.Diagnostics;
using System.DirectoryServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Lanromex.Service;

/// <summary>
/// Windows command surface.
/// </summary>
internal sealed class WindowsMachine : IMachine
{
    /// <summary>
    /// Services root under HKLM, used by both the share lookup and the service registration lookup.
    /// </summary>
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// Serves as both the service key name and the display name, so every service method and
    /// RegisteredService address the same registration.
    /// </summary>
    private const string ServiceName = Installer.ServiceName;

    public bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            // True only when the current token holds the Administrators role; under UAC a
            // non-elevated administrator's filtered token does not, which is what makes this an
            // elevation test.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public string Name => Environment.MachineName;

    /// <summary>Host and domain name. Null on a machine that was never given a domain.</summary>
    public string? DnsName
    {
        get
        {
            IPGlobalProperties global = IPGlobalProperties.GetIPGlobalProperties();
            // An empty domain yields null rather than a name ending in a dot; with host "srv1" and
            // domain "corp" the result is "srv1.corp".
            return string.IsNullOrEmpty(global.DomainName)
                ? null : global.HostName + "." + global.DomainName;
        }
    }

    public string? ProductType
    {
        get
        {
            using RegistryKey? options = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\ProductOptions");
            // Null when the key is missing, the value is missing, or the value is not a string.
            return options?.GetValue("ProductType") as string;
        }
    }

    public string ProgramFiles
        => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    /// <summary>The folder the program image is in, with no trailing separator.</summary>
    public string ProgramFolder
        => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    /// <summary>The running image — <c>ProcessPath</c> is the apphost itself under Windows
    /// Service, which is what <c>sc</c> must be pointed at.</summary>
    public string ProcessPath => Environment.ProcessPath ?? string.Empty;

    public string SettingsPath => SettingsFile.Path;
    /// <summary>
    /// Only checks existence; the file may still fail to parse in LoadSettings.
    /// </summary>
    public bool HasSettings => File.Exists(SettingsFile.Path);

    /// <summary>Owner, access rules and reparse facts of a file or folder.
    /// <see cref="FileSystemInfo.LinkTarget"/> is the junction.</summary>
    public PathAccess Access(string path)
    {
        // A path that is not an existing directory takes the file branch, including a path that
        // does not exist at all.
        FileSystemInfo info = Directory.Exists(path)
            ? new DirectoryInfo(path)
            : new FileInfo(path);

        FileSystemSecurity security = info is DirectoryInfo directory
            ? directory.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
            : ((FileInfo)info).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);

        // Both explicit and inherited rules are read, with identities translated to SIDs. Each
        // rule becomes an entry of SID, allow flag, raw rights mask, and whether the rule is
        // inherit-only, meaning it applies to children but not to this object.
        List<SettingsAcl.Entry> access = security.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Select(rule => new SettingsAcl.Entry(
                rule.IdentityReference.Value,
                rule.AccessControlType == AccessControlType.Allow,
                (int)rule.FileSystemRights,
                (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0))
            .ToList();

        // The owner may be null; LinkTarget is null unless the object is a link or junction.
        return new PathAccess(
            security.GetOwner(typeof(SecurityIdentifier))?.Value,
            access,
            (info.Attributes & FileAttributes.ReparsePoint) != 0,
            info.LinkTarget);
    }

    /// <summary>Contained folders and files, recursively, not following reparse points.</summary>
    public IEnumerable<string> Inside(string folder)
    {
        // Enumeration is lazy and depth-first. For folder A holding folder B with file f, the
        // order is A\B then A\B\f, and A itself is not yielded.
        foreach (FileSystemInfo entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            yield return entry.FullName;
            // A reparse directory is still yielded but not entered, so a junction pointing back up
            // the tree cannot cause endless recursion.
            if (entry is DirectoryInfo directory
                && (entry.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                foreach (string nested in Inside(directory.FullName)) yield return nested;
            }
        }
    }

    /// <summary>Write to a temporary owned by the administrators group, then move it in place.</summary>
    public void WriteSettings(string text, bool replace)
    {
        // The GUID in "N" form gives a unique temporary name beside the settings file, so the
        // final move stays within one folder.
        var pending = new FileInfo(SettingsFile.Path + "." + Guid.NewGuid().ToString("N") + ".new");
        // Created outside the try: if CreateNew fails there is no file of ours to discard, and an
        // existing file of that name is never overwritten.
        var stream = new FileStream(pending.FullName,
            FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            // The writer and stream are closed here, before the ACL change and the move, so no
            // open handle of ours blocks either step.
            using (stream)
            using (var writer = new StreamWriter(stream))
                writer.Write(text);

            FileSecurity security = pending.GetAccessControl(AccessControlSections.Owner);
            // Ownership is set before the move, so the settings path does not receive the file
            // until it has this owner.
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            pending.SetAccessControl(security);

            // Parse the exact bytes about to become the file, so the two can never disagree.
            SettingsFile.Load(pending.FullName);
            // With replace false, an existing settings file makes the move fail with an
            // IOException, which the catch turns into a discard and rethrow.
            pending.MoveTo(SettingsFile.Path, replace);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or LanromexSettingsException)
        {
            Discard(pending);
            // A bare throw keeps the original stack trace after the temporary file is removed.
            throw;
        }
    }

    public LanromexSettings LoadSettings() => SettingsFile.Load();

    /// <summary>The SID of a named group, or null when the name does not resolve.</summary>
    public Sid? FindGroup(string name)
    {
        try
        {
            // The name is translated to a SID and parsed into Sid; only a name that does not map
            // returns null, and other failures propagate.
            return Sid.Parse(new NTAccount(name).Translate(typeof(SecurityIdentifier)).Value);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }

    /// <summary>The registry entry of a local share, if any.</summary>
    public IReadOnlyList<string>? LocalShare(string share)
    {
        using RegistryKey? view = Registry.LocalMachine.OpenSubKey(
            ServicesKey + @"\LanmanServer\Shares");
        // Share entries are multi-string values read as string[]; a missing key, a missing share
        // or a value of another type gives null.
        return view?.GetValue(share) as string[];
    }

    /// <summary>The service registration currently on this machine, if any. Not proof the program
    /// there is the program running.</summary>
    public string? RegisteredService()
    {
        using RegistryKey? service = Registry.LocalMachine.OpenSubKey(
            ServicesKey + @"\" + ServiceName);
        // Returns the raw ImagePath, with environment names such as %SystemRoot% left unexpanded
        // and any quotes as written.
        return service?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames)
            as string;
    }

    /// <summary><c>sc create</c>, started automatically.</summary>
    public void CreateService(string programPath) => ServiceControl(
        "create", ServiceName,
        "binPath=", "\"" + programPath + "\"",
        "start=", "auto",
        "DisplayName=", ServiceName);

    /// <summary>Description and recovery.</summary>
    public void ConfigureService()
    {
        ServiceControl("description", ServiceName,
            "Reads file shares for lorvibex with the permissions of the asking user.");
        // In sc syntax, the failure count resets after 86400 seconds (one day), and each of the
        // first two failures restarts the service after 60000 ms (one minute).
        ServiceControl("failure", ServiceName,
            "reset=", "86400", "actions=", "restart/60000/restart/60000");
    }

    /// <summary>The upper bound on how long the service is given to reach the running state.</summary>
    private static readonly TimeSpan ServiceWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Start, and wait up to <see cref="ServiceWait"/> for the running state, so that a start
    /// that is slow but succeeds is not reported as a failure.
    /// </summary>
    public ServiceStart StartService()
    {
        using var service = new ServiceController(ServiceName);
        // Start only asks the service manager to start the service; the resulting state is polled
        // below.
        try { service.Start(); }
        catch (InvalidOperationException exception)
        {
            // The inner exception's message is preferred when there is one, with the outer message
            // as the fallback.
            return new(false, (exception.InnerException ?? exception).Message);
        }

        Stopwatch waited = Stopwatch.StartNew();
        while (waited.Elapsed < ServiceWait)
        {
            // ServiceController caches Status, so without Refresh the loop would keep seeing the
            // state from its first read.
            service.Refresh();
            switch (service.Status)
            {
                case ServiceControllerStatus.Running:
                    return ServiceStart.Started;
                case ServiceControllerStatus.Stopped:
                    // Not still starting: a refused start is a stop, not a check that is slow.
                    return new(false, null);
            }
            // At 250 ms per poll, the 30-second bound allows about 120 checks; StartPending and
            // other states keep the loop waiting.
            Thread.Sleep(250);
        }
        // Timing out is reported as failure with no message, the same as a stop.
        return new(false, null);
    }

    public void StopService() => ServiceControl("stop", ServiceName);

    public void DeleteService() => ServiceControl("delete", ServiceName);

    /// <summary>The read the delegation setting is made on.</summary>
    public ComputerAccount? FindComputer(string name)
        => FindAccount("(&(objectCategory=computer)(sAMAccountName=" + Escape(name) + "$))");

    /// <summary>The canonical name: a DNS alias must not hand the wrong computer its secret.</summary>
    public string CanonicalHostName(string host) => Dns.GetHostEntry(host).HostName;

    /// <summary>
    /// Escaping keeps a name holding *, ( or ) from changing the filter; for example, "a*b" becomes
    /// "a\2ab".
    /// </summary>
    public ComputerAccount? FindServiceAccount(string servicePrincipalName)
        => FindAccount("(servicePrincipalName=" + Escape(servicePrincipalName) + ")");

    /// <summary>
    /// <c>objectSid</c> is the thing that is actually stable; the name and the DNS name are
    /// caches a rename invalidates.
    /// </summary>
    private static ComputerAccount? FindAccount(string filter)
    {
        // Only these attributes are loaded, and they cover every property read below.
        using var searcher = new DirectorySearcher(filter, new[]
        {
            "objectSid",
            "objectClass",
            "sAMAccountName",
            "dNSHostName",
            "userAccountControl",
            "msDS-AllowedToActOnBehalfOfOtherIdentity",
        });
        SearchResult? found = searcher.FindOne();
        // FindOne returns the first match, so null means no account matched the filter.
        if (found == null) return null;

        // Read without a count check, unlike the optional attributes read through First.
        string account = (string)found.Properties["sAMAccountName"][0]!;

        // The raw form of RBCD: who the back end was told may ask for a gateway's users.
        ResultPropertyValueCollection rbcd = found.Properties["msDS-AllowedToActOnBehalfOfOtherIdentity"];
        // The attribute holds a binary security descriptor. Only the allow entries of its DACL are
        // counted, each giving a SID string, and an absent value or a descriptor without a DACL
        // yields an empty list.
        List<string> allowed = rbcd.Count == 0
            ? new()
            : new RawSecurityDescriptor((byte[])rbcd[0], 0)
                .DiscretionaryAcl?
                .OfType<CommonAce>()
                .Where(entry => entry.AceQualifier == AceQualifier.AccessAllowed)
                .Select(entry => entry.SecurityIdentifier.Value)
                .ToList() ?? new();

        // The trailing "$" is stripped, so "SRV1$" is returned as "SRV1"; objectSid bytes become
        // the S-1-5-… string form; the last argument is true when "computer" is not among the
        // object's classes.
        return new(
            account.TrimEnd('$'),
            new SecurityIdentifier((byte[])found.Properties["objectSid"][0]!, 0).Value,
            First(found, "dNSHostName") as string,
            First(found, "userAccountControl") as int?,
            allowed,
            // `objectClass` is a multi-valued attribute; "Contains" says whether the class is
            // among them.
            !found.Properties["objectClass"].Contains("computer"));
    }

    /// <summary>An RFC 4515 filter cannot carry <c>*</c> or parentheses unescaped.</summary>
    private static string Escape(string value)
        => string.Concat(value.Select(c => c switch
        {
            '*' => @"\2a",
            '(' => @"\28",
            ')' => @"\29",
            '\\' => @"\5c",
            '\0' => @"\00",
            _ => c.ToString(),
        }));

    private static void Discard(FileInfo draft)
    {
        // Cleanup errors are swallowed so they cannot replace the exception that WriteSettings
        // rethrows.
        try { draft.Delete(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static object? First(SearchResult found, string attribute)
    {
        ResultPropertyValueCollection values = found.Properties[attribute];
        // Absent or empty attributes give null, which the callers' as casts pass through.
        return values != null && values.Count > 0 ? values[0] : null;
    }

    /// <summary>
    /// Through <c>sc.exe</c> and never by editing the registry directly.
    /// </summary>
    private static void ServiceControl(params string[] arguments)
    {
        // sc.exe is started by its full path under the system directory rather than found through
        // PATH; standard output is captured for the error message.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each element on its own, so "binPath=" and the quoted path reach sc
        // as the separate tokens it expects.
        foreach (string argument in arguments) start.ArgumentList.Add(argument);

        using Process process = Process.Start(start) ?? throw new InvalidOperationException("sc.exe did not start.");
        // Output first, so the pipe cannot fill.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit throws with the verb, such as create, and sc's trimmed output.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"sc.exe {arguments[0]} failed with {process.ExitCode}: {output.Trim()}");
    }
}
