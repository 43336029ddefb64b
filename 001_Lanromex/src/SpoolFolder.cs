namespace Lanromex;

/// <summary>Spools downloads into files of their own in a folder, each deleted when it is closed.</summary>
public sealed class SpoolFolder : ISpool
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "lorvibex-gateway-spool");

    public Stream Create()
    {
        Directory.CreateDirectory(folder);
        return new FileStream(Path.Combine(folder, Guid.NewGuid().ToString("N")), FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.None, 81_920, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
    }
}
