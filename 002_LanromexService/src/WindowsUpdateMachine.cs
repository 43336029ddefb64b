/*
 * Implements the updater's machine interface on Windows by wrapping the file system, the gateway
 * service's status, HTTP downloads, Windows Installer calls, Authenticode results and the Task
 * Scheduler COM service. Callers rely on the file helpers to replace files through a temporary
 * copy and on Lock to hold an exclusive file handle as a cross-process update lock until it is
 * disposed. Installer queries open native handles and always close them in finally blocks.
 * Scheduler members reconnect to the scheduler on each call, so no COM state is kept between
 * calls. One shared HttpClient serves every download and is released by Dispose.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Lanromex.Service;

/// The machine the updater works on, with the Windows details it needs: the
/// service, files and the lock that keeps one update running at a time.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsUpdateMachine : IUpdateMachine, IDisposable
{
    /// <summary>
    /// HRESULT form of the Windows sharing-violation error that an IOException carries when another
    /// handle already holds the file.
    /// </summary>
    private const int SharingViolation = unchecked((int)0x80070020);

    /// <summary>
    /// Windows Installer returns this code when enumeration or fetching has run past the last item.
    /// </summary>
    private const uint NoMoreItems = 259;

    /// <summary>
    /// Returned when the supplied buffer is too small; the length argument then holds the size
    /// needed, not counting the terminator.
    /// </summary>
    private const uint MoreData = 234;

    /// The task service's creation and logon modes, as it reports them.
    private const int Create = 2, CreateOrUpdate = 6, ServiceAccount = 5;

    /// <summary>
    /// Well-known SID of the LocalSystem account, under which registered tasks run.
    /// </summary>
    private const string LocalSystem = "S-1-5-18";

    /// Windows' answer for a task that is not registered.
    private const int NoSuchTask = unchecked((int)0x80070002);

    /// <summary>
    /// The long timeout allows large installer packages to stream through the single shared client.
    /// </summary>
    private readonly HttpClient http = new(ApiHttp.Handler())
    {
        Timeout = TimeSpan.FromMinutes(30),
    };

    public string Version => ThisBuild.Version;

    public string SystemFolder => Environment.SystemDirectory;

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    public int ServiceStatus()
    {
        using ServiceController service = new(Installer.ServiceName);
        // The cast gives the ServiceControllerStatus value, so Stopped is 1 and Running is 4.
        return (int)service.Status;
    }

    public string? ReadText(string path) =>
        File.Exists(path) ? File.ReadAllText(path) : null;

    public void WriteText(string path, string text)
    {
        // A unique name beside the target keeps the write on the same volume, so the move replaces
        // the file in one step and a reader never sees half-written text.
        string pending = $"{path}.{Guid.NewGuid():N}.new";
        try
        {
            File.WriteAllText(pending, text);
            File.Move(pending, path, overwrite: true);
        }
        finally
        {
            // After a successful move the pending file is gone and the delete does nothing; after
            // a failure it removes the partial copy.
            File.Delete(pending);
        }
    }

    public void DeleteFile(string path) => File.Delete(path);

    public void CreateFolder(string path) => Directory.CreateDirectory(path);

    public IReadOnlyList<string> Folders(string path) =>
    [
        ..new DirectoryInfo(path).EnumerateDirectories().Select(folder => folder.Name),
    ];

    public void DeleteFolder(string path) => Directory.Delete(path, recursive: true);

    public Stream CreateFile(string path) =>
        new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);

    /// <summary>
    /// Returns the open stream as the lock, so the lock lasts until the caller disposes it, or null
    /// if it is still held when the wait ends.
    /// </summary>
    public IDisposable? Lock(string path, TimeSpan wait)
    {
        DateTime deadline = DateTime.UtcNow + wait;
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when (ex.HResult == SharingViolation)
            {
                // Only sharing violations are retried; other IO errors propagate. A zero wait
                // still makes one attempt.
                if (DateTime.UtcNow >= deadline)
                {
                    return null;
                }
            }

            // Polls once a second, so the wait may overrun the deadline by up to one second.
            Thread.Sleep(TimeSpan.FromSeconds(1));
        }
    }

    public async Task<Stream> GetAsync(Uri address, CancellationToken cancellationToken) =>
        await http.GetStreamAsync(address, cancellationToken).ConfigureAwait(false);

    public void Dispose() => http.Dispose();

    public IReadOnlyList<RelatedProduct> RelatedProducts()
    {
        // Windows Installer expects the upgrade code as an upper-case GUID in braces.
        string upgrade = PackageDownload.UpgradeCode.ToString("B").ToUpperInvariant();
        List<RelatedProduct> found = [];
        uint index = 0;
        while (true)
        {
            // A braced GUID is 38 characters, plus one for the terminating null.
            char[] buffer = new char[39];
            uint result = PackageNative.MsiEnumRelatedProducts(upgrade, 0, index, buffer);
            if (result == NoMoreItems)
            {
                return found;
            }

            if (result != 0)
            {
                throw new InvalidOperationException(
                    $"Windows Installer could not list the installed products (error {result}).");
            }

            string product = new(buffer, 0, 38);
            // The version is read per product, so a product with no VersionString raises an error
            // rather than being skipped.
            found.Add(new RelatedProduct(ProductInfo(product, "VersionString"), PackageNative.MsiQueryProductState(product)));
            index++;
        }
    }

    public PackageFacts ReadPackage(string path)
    {
        // A persist mode of 0 opens the package read-only.
        Check(PackageNative.MsiOpenDatabase(path, 0, out IntPtr database), "open the package");
        try
        {
            return new PackageFacts(Property(database, "UpgradeCode"), Property(database, "ProductVersion"));
        }
        finally
        {
            PackageNative.MsiCloseHandle(database);
        }
    }

    public SignatureFacts Signature(string path) =>
        PackageNative.Verify(path, (result, signer, countersigners) => new SignatureFacts(
            result,
            signer is null ? [] : Usages(signer),
            countersigners));

    /// <summary>
    /// Empty OID values become empty strings so that the list never holds null.
    /// </summary>
    private static IReadOnlyList<string> Usages(X509Certificate2 certificate)
    {
        List<string> usages = [];
        usages.AddRange(certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany(extension => extension.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>())
            .Select(oid => oid.Value ?? ""));
        return usages;
    }

    private static string ProductInfo(string product, string property)
    {
        uint capacity = 64;
        while (true)
        {
            char[] buffer = new char[(int)capacity];
            uint length = capacity;
            uint result = PackageNative.MsiGetProductInfo(product, property, buffer, ref length);
            if (result == 0)
            {
                return new string(buffer, 0, (int)length);
            }

            if (result != MoreData)
            {
                throw new InvalidOperationException(
                    $"Windows Installer could not read {property} of {product} (error {result}).");
            }

            // Example: a 70-character value fails at 64 with length set to 70, and the retry
            // allocates 71.
            capacity = length + 1;
        }
    }

    private static string Property(IntPtr database, string name)
    {
        // The property name is placed inside the SQL text, so names containing quotes change the
        // query.
        Check(PackageNative.MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = '" + name + "'",
            out IntPtr view), "query the package");
        try
        {
            Check(PackageNative.MsiViewExecute(view, 0), "query the package");
            uint fetched = PackageNative.MsiViewFetch(view, out IntPtr record);
            // A missing property yields no row here rather than an error.
            if (fetched == NoMoreItems)
            {
                return null;
            }

            Check(fetched, "read the package");
            try
            {
                uint capacity = 64;
                while (true)
                {
                    char[] buffer = new char[(int)capacity];
                    uint length = capacity;
                    // Field 1 is the only column selected, Value.
                    uint result = PackageNative.MsiRecordGetString(record, 1, buffer, ref length);
                    if (result == 0)
                    {
                        return new string(buffer, 0, (int)length);
                    }

                    if (result != MoreData)
                    {
                        Check(result, "read the package");
                    }

                    capacity = length + 1;
                }
            }
            finally
            {
                // The record is closed before the view, since it was fetched from that view.
                PackageNative.MsiCloseHandle(record);
            }
        }
        finally
        {
            PackageNative.MsiCloseHandle(view);
        }
    }

    /// <summary>
    /// Zero means success; any other Windows Installer code becomes an exception naming the failed
    /// step.
    /// </summary>
    private static void Check(uint result, string what)
    {
        if (result != 0)
        {
            throw new InvalidOperationException($"Windows Installer could not {what} (error {result}).");
        }
    }

    /// <summary>Task Scheduler's scripting interface, shipped with Windows and
    /// reached without any interop package.</summary>
    public TaskFacts? Task(string name)
    {
        object? registered = Registered(name);
        if (registered is null)
        {
            return null;
        }

        // Late binding reaches the registered task's COM properties without a type library.
        dynamic task = registered;
        return new TaskFacts(
            (string)task.Xml,
            (int)task.State,
            (DateTime)task.LastRunTime,
            (int)task.LastTaskResult);
    }

    /// <summary>
    /// Create mode fails if the name is already registered; ReplaceTask allows overwriting.
    /// </summary>
    public void CreateTask(string name, string definition) =>
        ((dynamic)Root()).RegisterTask(name, definition, Create, LocalSystem, null, ServiceAccount);

    public void ReplaceTask(string name, string definition) =>
        ((dynamic)Root()).RegisterTask(name, definition, CreateOrUpdate, LocalSystem, null, ServiceAccount);

    /// <summary>
    /// The second argument is reserved and must be zero.
    /// </summary>
    public void DeleteTask(string name) => ((dynamic)Root()).DeleteTask(name, 0);

    private static object? Registered(string name)
    {
        dynamic root = Root();
        try
        {
            // A missing task raises a COM exception whose HRESULT is the file-not-found code,
            // which is turned into null.
            return root.GetTask(name);
        }
        catch (Exception ex) when (ex.HResult == NoSuchTask)
        {
            return null;
        }
    }

    private static object Root()
    {
        Type? type = Type.GetTypeFromProgID("Schedule.Service", throwOnError: true);
        dynamic service = Activator.CreateInstance(type!)!;
        // Connect with no arguments binds to the local machine as the current user.
        service.Connect();
        return service.GetFolder("\\");
    }
}
