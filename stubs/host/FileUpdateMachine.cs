/*
 * STAND-IN for what the updater reads and changes on Windows: the clock (machine.json "now", when
 * set), the related products Windows Installer knows (products.txt), the service's state
 * (service.txt), files under the machine folder, the download container (the folder
 * LANROMEX_DOWNLOADS names, whatever host an address names), scheduled tasks (tasks/<name>.xml
 * and tasks/<name>.state: state, last run, last result), and a package's signature and properties,
 * read from the package file itself (the stand-in format the README shows).
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Lanromex.Service;

namespace Lanromex.Stubs;

internal sealed class FileUpdateMachine : IUpdateMachine
{
    public const string DownloadsSetting = "LANROMEX_DOWNLOADS";

    /// <summary>What WinVerifyTrust answers for a file whose digest does not match, and for one with no signature.</summary>
    private const int BadDigest = unchecked((int)0x80096010), NoSignature = unchecked((int)0x800B0100);

    public string Version => ThisBuild.Version;

    public string SystemFolder => @"C:\Windows\System32";

    public DateTimeOffset Now => FileMachine.Facts.TryGetProperty("now", out var now) ? now.GetDateTimeOffset() : DateTimeOffset.UtcNow;

    /// <summary>products.txt rows: a version, then its install state (5 is installed).</summary>
    public IReadOnlyList<RelatedProduct> RelatedProducts() =>
        [.. MachineFolder.Rows("products.txt").Select(row => new RelatedProduct(row[0], int.Parse(row[1], CultureInfo.InvariantCulture)))];

    /// <summary>Stopped is 1, running 4, as the service controller counts them.</summary>
    public int ServiceStatus() => File.Exists(FileMachine.ServiceFile) && File.ReadAllLines(FileMachine.ServiceFile).Skip(1).Contains("running") ? 4 : 1;

    public string ReadText(string path) => File.Exists(MachineFolder.Local(path)) ? File.ReadAllText(MachineFolder.Local(path)) : null!;

    public void WriteText(string path, string text) => File.WriteAllText(MachineFolder.Local(path), text);

    public void DeleteFile(string path) => File.Delete(MachineFolder.Local(path));

    public void CreateFolder(string path) => Directory.CreateDirectory(MachineFolder.Local(path));

    public IReadOnlyList<string> Folders(string path) =>
        Directory.Exists(MachineFolder.Local(path)) ? [.. Directory.EnumerateDirectories(MachineFolder.Local(path)).Select(Path.GetFileName)!] : [];

    public void DeleteFolder(string path) => Directory.Delete(MachineFolder.Local(path), recursive: true);

    public Stream CreateFile(string path) => new FileStream(MachineFolder.Local(path), FileMode.CreateNew, FileAccess.Write, FileShare.None);

    public IDisposable Lock(string path, TimeSpan wait)
    {
        var deadline = DateTime.UtcNow + wait;
        while (true)
        {
            try
            {
                return new FileStream(MachineFolder.Local(path), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
            catch (IOException)
            {
                return null!;
            }
        }
    }

    public System.Threading.Tasks.Task<Stream> GetAsync(Uri address, CancellationToken cancellationToken)
    {
        var folder = Environment.GetEnvironmentVariable(DownloadsSetting) ?? throw new InvalidOperationException($"{DownloadsSetting} names no folder for the download container.");
        var path = Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
        return File.Exists(path)
            ? System.Threading.Tasks.Task.FromResult<Stream>(File.OpenRead(path))
            : throw new HttpRequestException($"{address} answered 404.", null, HttpStatusCode.NotFound);
    }

    /// <summary>A stand-in package is text: "name: value" lines, one of them "digest: " and the SHA-256 of all the others, each
    /// ending in a line break. The digest holding is the signature holding; the signer's usages and the timestamps are its lines.</summary>
    public SignatureFacts Signature(string path)
    {
        var (lines, digested) = Package(path);
        if (!lines.TryGetValue("digest", out var digest))
        {
            return new SignatureFacts(NoSignature, [], 0);
        }

        return new SignatureFacts(digest == digested ? 0 : BadDigest, MachineFolder.List(lines.GetValueOrDefault("signerUsages", "-")),
            int.Parse(lines.GetValueOrDefault("timestamps", "0"), CultureInfo.InvariantCulture));
    }

    public PackageFacts ReadPackage(string path)
    {
        var (lines, _) = Package(path);
        return new PackageFacts(lines.GetValueOrDefault("upgradeCode")!, lines.GetValueOrDefault("productVersion")!);
    }

    private static (Dictionary<string, string> Lines, string Digested) Package(string path)
    {
        var text = File.ReadAllText(MachineFolder.Local(path));
        var lines = text.Split('\n').Select(line => line.Split(": ", 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
        var signed = string.Join('\n', text.Split('\n').Where(line => !line.StartsWith("digest: ", StringComparison.Ordinal)));
        return (lines, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(signed))));
    }

    private static string TaskFile(string name, string extension) => Path.Combine(MachineFolder.Root, "tasks", name + extension);

    /// <summary>tasks/&lt;name&gt;.state: its state (3 ready, 4 running), its last run and its last result.</summary>
    public TaskFacts Task(string name)
    {
        if (!File.Exists(TaskFile(name, ".xml")))
        {
            return null!;
        }

        var state = File.Exists(TaskFile(name, ".state")) ? File.ReadAllText(TaskFile(name, ".state")).Split(' ', StringSplitOptions.RemoveEmptyEntries) : [];
        return new TaskFacts(File.ReadAllText(TaskFile(name, ".xml")),
            state.Length > 0 ? int.Parse(state[0], CultureInfo.InvariantCulture) : 3,
            state.Length > 1 ? DateTime.Parse(state[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) : default,
            state.Length > 2 ? int.Parse(state[2], CultureInfo.InvariantCulture) : GatewayTasks.HasNotRun);
    }

    public void CreateTask(string name, string definition)
    {
        Directory.CreateDirectory(Path.Combine(MachineFolder.Root, "tasks"));
        using var created = new FileStream(TaskFile(name, ".xml"), FileMode.CreateNew);
        created.Write(Encoding.UTF8.GetBytes(definition));
    }

    public void ReplaceTask(string name, string definition)
    {
        Directory.CreateDirectory(Path.Combine(MachineFolder.Root, "tasks"));
        File.WriteAllText(TaskFile(name, ".xml"), definition);
        File.Delete(TaskFile(name, ".state"));
    }

    public void DeleteTask(string name)
    {
        if (!File.Exists(TaskFile(name, ".xml")))
        {
            throw new FileNotFoundException($"The task '{name}' does not exist.");
        }

        File.Delete(TaskFile(name, ".xml"));
        File.Delete(TaskFile(name, ".state"));
    }
}
