using System.Globalization;

namespace Lanromex;

/// <summary>The folder at a share's root that deleted items are moved into. The gateway may write into it but not list it,
/// so what is trashed is kept out of every answer.</summary>
public static class TrashFolder
{
    public const string Name = "lorvibex-trash";

    /// <summary>The longest name an item gets in the trash.</summary>
    private const int MaxName = 255;

    /// <summary>Whether the path is the trash folder or in it.</summary>
    public static bool Holds(SharePath path) =>
        path.Segments.Count > 0 && string.Equals(path.Segments[0], Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>The trash folder of the item's share.</summary>
    public static SharePath Of(SharePath item) => item.Root.Child(Name)!;

    /// <summary>Where the item goes in the trash: its name with the time and the tag before it, or null when that name is too long.</summary>
    public static SharePath? PathFor(SharePath item, DateTimeOffset now, int tag)
    {
        var name = string.Create(CultureInfo.InvariantCulture, $"{now.UtcDateTime:yyyyMMdd-HHmmss}-{tag:x4} {item.Segments[^1]}");
        return name.Length > MaxName ? null : Of(item).Child(name);
    }
}
