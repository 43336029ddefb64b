/*
 * Declares the log and the machine operations an updater goes through. These cover version, system
 * folder and clock, related products and service status, file and folder I/O, a lock with a wait
 * time, HTTP download, signature and package facts, and creating, replacing and deleting scheduled
 * tasks. The lock is returned as an IDisposable, so a caller ends it by disposing the handle.
 */
namespace Lanromex;

public interface IUpdateLog
{
    void Note(string message);
    void Problem(string message);
}

public interface IUpdateMachine
{
    string Version { get; }
    string SystemFolder { get; }
    DateTimeOffset Now { get; }
    IReadOnlyList<RelatedProduct> RelatedProducts();
    int ServiceStatus();
    string ReadText(string path);
    void WriteText(string path, string text);
    void DeleteFile(string path);
    void CreateFolder(string path);
    IReadOnlyList<string> Folders(string path);
    void DeleteFolder(string path);
    Stream CreateFile(string path);
    IDisposable Lock(string path, TimeSpan wait);
    System.Threading.Tasks.Task<Stream> GetAsync(Uri address, CancellationToken cancellationToken);
    SignatureFacts Signature(string path);
    PackageFacts ReadPackage(string path);
    TaskFacts Task(string name);
    void CreateTask(string name, string definition);
    void ReplaceTask(string name, string definition);
    void DeleteTask(string name);
}
