/*
 * Connects the update machine to the local Windows system: file and folder operations, an
 * exclusive lock file, HTTP downloads, a service status query, Windows Installer queries,
 * signature checks and Task Scheduler tasks. Most members are thin wrappers. The Installer members
 * call native functions through PackageNative and turn any nonzero code into
 * InvalidOperationException, except the end-of-list and more-data codes they expect. The shared
 * HttpClient is the only state held, and Dispose releases it. Task members reach Task Scheduler
 * through late-bound COM and connect afresh on every call.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;

namespace Lanromex.Service;

internal sealed class WindowsUpdateMachine : IUpdateMachine, IDisposable
{
    private const int SharingViolation = unchecked((int)0x80070020);
    private const uint NoMoreItems = 259;
    private const uint MoreData = 234;

    /// <summary>
    /// One client serves every download, and requests on it are abandoned after thirty minutes
    /// instead of the default timeout.
    /// </summary>
    private readonly HttpClient http = new HttpClient(ApiHttp.Handler())
    {
        Timeout = TimeSpan.FromMinutes(30),
    };

    public string Version => ThisBuild.Version;

    public string SystemFolder => Environment.SystemDirectory;

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    public int ServiceStatus()
    {
        // The named service's status enum is returned as its integer value.
        using var controller = new ServiceController("lorvibex On-Premises Gateway");

        return (int)controller.Status;
    }

    public string? ReadText(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    public void WriteText(string path, string text)
    {
        // The random suffix keeps concurrent writers to the same path from sharing one scratch
        // file.
        var scratch = $"{path}.{Guid.NewGuid():N}.new";

        try
        {
            File.WriteAllText(scratch, text);
            // The text is written to a scratch file and then moved over the target, so readers see
            // either the old text or the whole new text, never a partial write.
            File.Move(scratch, path, overwrite: true);
        }
        finally
        {
            // After a successful move the scratch name no longer exists, and File.Delete ignores a
            // missing file, so this removes a leftover only when writing or moving failed.
            File.Delete(scratch);
        }
    }

    public void DeleteFile(string path) => File.Delete(path);

    public void CreateFolder(string path) => Directory.CreateDirectory(path);

    /// <summary>
    /// Only bare folder names are returned, not full paths.
    /// </summary>
    public IReadOnlyList<string> Folders(string path) =>
        [.. new DirectoryInfo(path).EnumerateDirectories().Select(folder => folder.Name)];

    public void DeleteFolder(string path) => Directory.Delete(path, recursive: true);

    /// <summary>
    /// CreateNew makes this throw when the file already exists, so an existing file is never
    /// overwritten.
    /// </summary>
    public Stream CreateFile(string path) => new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);

    /// <summary>
    /// The lock is the open stream itself, opened with no sharing, and disposing it releases the
    /// lock. A sharing violation is retried once a second until the wait expires, and then null is
    /// returned; any other IO error propagates. With a zero wait the deadline is already reached,
    /// so there is exactly one attempt.
    /// </summary>
    public IDisposable? Lock(string path, TimeSpan wait)
    {
        var deadline = DateTime.UtcNow + wait;

        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException failure) when (failure.HResult == SharingViolation)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    return null;
                }

                Thread.Sleep(TimeSpan.FromSeconds(1));
            }
        }
    }

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    public async Task<Stream> GetAsync(Uri address, CancellationToken cancellationToken) =>
        await http.GetStreamAsync(address, cancellationToken).ConfigureAwait(false);

    public void Dispose() => http.Dispose();

    public IReadOnlyList<RelatedProduct> RelatedProducts()
    {
        var @this = PackageDownload.UpgradeCode.ToString("B").ToUpperInvariant();
        var products = new List<RelatedProduct>();

        // Related products are listed by index, one per call, until the installer reports no more
        // items.
        for (uint index = 0; ; index++)
        {
            // The buffer holds a 38-character braced product code plus its terminating null.
            var buffer = new char[39];
            var result = PackageNative.MsiEnumRelatedProducts(@this, 0, index, buffer);

            // Nothing left to count is the answer to a count, so it ends the listing rather than failing it.
            if (result == NoMoreItems)
            {
                return products;
            }

            if (result != 0)
            {
                throw new InvalidOperationException(
                    $"Windows Installer could not list the installed products (error {result}).");
            }

            var code = new string(buffer, 0, 38);
            products.Add(new RelatedProduct(ProductInfo(code, "VersionString"),
                                            PackageNative.MsiQueryProductState(code)));
        }
    }

    public PackageFacts ReadPackage(string path)
    {
        Check(PackageNative.MsiOpenDatabase(path, 0, out var database),
              "open the package");

        try
        {
            return new PackageFacts(Property(database, "UpgradeCode"), Property(database, "ProductVersion"));
        }
        finally
        {
            // The database handle is closed even when reading a property throws.
            PackageNative.MsiCloseHandle(database);
        }
    }

    /// <summary>
    /// A missing signer certificate gives an empty usage list rather than null.
    /// </summary>
    public SignatureFacts Signature(string path) =>
        PackageNative.Verify(path, (result, signer, countersigners) =>
            new SignatureFacts(result,
                               signer is null ? Array.Empty<string>() : Usages(signer),
                               countersigners));

    /// <summary>
    /// The OIDs from every enhanced key usage extension are collected, and an OID with no value
    /// becomes an empty string.
    /// </summary>
    private static IReadOnlyList<string> Usages(X509Certificate2 certificate) =>
        [.. certificate.Extensions
            .OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany(extension => extension.EnhancedKeyUsages.Cast<Oid>())
            .Select(oid => oid.Value ?? "")];

    private static string ProductInfo(string product, string property)
    {
        var buffer = new char[64];

        while (true)
        {
            uint length = (uint)buffer.Length;
            var result = PackageNative.MsiGetProductInfo(product, property, buffer, ref length);

            if (result == 0)
            {
                return new string(buffer, 0, (int)length);
            }

            if (result != MoreData)
            {
                throw new InvalidOperationException(
                    $"Windows Installer could not read {property} of {product} (error {result}).");
            }

            // On more-data the installer has set length to the needed size without the terminating
            // null, so one extra char is allocated. For a 70-character value, the first call
            // returns more-data with length 70, the buffer grows to 71 and the second call returns
            // the value.
            buffer = new char[length + 1];
        }
    }

    private static string? Property(IntPtr database, string name)
    {
        Check(PackageNative.MsiDatabaseOpenView(
                  database, "SELECT `Value` FROM `Property` WHERE `Property` = '" + name + "'", out var view),
              "query the package");

        try
        {
            Check(PackageNative.MsiViewExecute(view, 0), "query the package");

            var result = PackageNative.MsiViewFetch(view, out var record);

            // No matching row means the package lacks the property, and that is reported as null
            // rather than as an error.
            if (result == NoMoreItems)
            {
                return null;
            }

            Check(result, "read the package");

            try
            {
                var buffer = new char[64];

                while (true)
                {
                    uint length = (uint)buffer.Length;
                    result = PackageNative.MsiRecordGetString(record, 1, buffer, ref length);

                    if (result == 0)
                    {
                        return new string(buffer, 0, (int)length);
                    }

                    if (result != MoreData)
                    {
                        // Check throws here, so only a more-data result reaches the reallocation
                        // below.
                        Check(result, "read the package");
                    }

                    buffer = new char[length + 1];
                }
            }
            finally
            {
                // The nested finally blocks close the record before the view that produced it.
                PackageNative.MsiCloseHandle(record);
            }
        }
        finally
        {
            PackageNative.MsiCloseHandle(view);
        }
    }

    private static void Check(uint result, string what)
    {
        if (result != 0)
        {
            throw new InvalidOperationException($"Windows Installer could not {what} (error {result}).");
        }
    }

    public TaskFacts? Task(string name)
    {
        dynamic? task = Registered(name);

        // The COM properties are read through dynamic and cast to the fixed types that TaskFacts
        // takes.
        return task is null
            ? null
            : new TaskFacts((string)task.Xml, (int)task.State, (DateTime)task.LastRunTime, (int)task.LastTaskResult);
    }

    private const int Create = 2;
    private const int CreateOrUpdate = 6;
    private const int ServiceAccount = 5;
    private const string LocalSystem = "S-1-5-18";
    private const int NoSuchTask = unchecked((int)0x80070002);

    public void CreateTask(string name, string definition)
    {
        dynamic root = Root();

        // The task is registered under the LocalSystem SID with the service-account logon type and
        // no password. Only the create flag is passed, while ReplaceTask passes the
        // create-or-update flag.
        root.RegisterTask(name, definition, Create, LocalSystem, null, ServiceAccount);
    }

    public void ReplaceTask(string name, string definition)
    {
        dynamic root = Root();

        root.RegisterTask(name, definition, CreateOrUpdate, LocalSystem, null, ServiceAccount);
    }

    public void DeleteTask(string name)
    {
        dynamic root = Root();

        root.DeleteTask(name, 0);
    }

    // Task Scheduler reports a task that is not there as an error, so absence is read from the code rather than
    // from a second lookup that might race the first.
    private static dynamic? Registered(string name)
    {
        dynamic root = Root();

        try
        {
            return root.GetTask(name);
        }
        catch (Exception failure) when (failure.HResult == NoSuchTask)
        {
            return null;
        }
    }

    private static dynamic Root()
    {
        // Each call creates a new Task Scheduler COM object, connects it with no arguments and
        // returns the root folder. Because throwOnError is set, an unknown ProgID fails at the
        // lookup rather than inside CreateInstance.
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", throwOnError: true))!;
        service.Connect();

        return service.GetFolder("\\");
    }
}
