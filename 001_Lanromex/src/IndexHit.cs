namespace Lanromex;

/// <summary>One row of the shell's search index.
/// <para>
/// <c>Url</c> is the item's full id, a <c>file:</c> URL. <c>Size</c> and
/// <c>Modified</c> are the item's own columns, and <c>IsDirectory</c> and
/// <c>IsLink</c> come from its file attributes.
/// </para>
/// </summary>
/// <param name="Url">The item's full id, a <c>file:</c> URL.</param>
/// <param name="Size">The item's own size, null where the system does not record one.</param>
/// <param name="Modified">The item's own modification time in UTC, null where the system does not record one.</param>
/// <param name="IsDirectory">Whether the item is a folder.</param>
/// <param name="IsLink">Whether the item is a reparse point.</param>
public sealed record IndexHit(string Url, long? Size, DateTimeOffset? Modified, bool IsDirectory, bool IsLink)
{
    /// <summary>File attribute FILE_ATTRIBUTE_DIRECTORY.</summary>
    private const long AttributeDirectory = 0x10;

    /// <summary>File attribute FILE_ATTRIBUTE_REPARSE_POINT.</summary>
    private const long AttributeReparsePoint = 0x400;

    /// <summary>Reads the four index columns of one query row: the item's url, the item's own size, the item's own modification time and its attribute flags.</summary>
    /// <param name="url">System.ItemUrl, the full <c>file:</c> url.</param>
    /// <param name="size">System.Size, null where the system does not record one.</param>
    /// <param name="modified">System.DateModified, null where the system does not record one.</param>
    /// <param name="attributes">System.FileAttributes, missing or null unset.</param>
    public static IndexHit FromRow(object url, object size, object modified, object attributes)
    {
        // Null, DBNull and a non-numeric value (such as text) alike mean unset.
        long attributeFlags = ToLong(attributes) ?? 0;
        // A missing or non-string url reads as an empty string, and a modification time only
        // counts when the provider hands over a DateTime. Attributes 0x410 give a folder that is
        // also a link, while 0x20 gives neither.
        return new IndexHit(
            url as string ?? "",
            ToLong(size),
            modified is DateTime time ? ToUtc(time) : null,
            (attributeFlags & AttributeDirectory) != 0,
            (attributeFlags & AttributeReparsePoint) != 0);
    }

    /// <summary>Reads one index time as UTC, so that a local time does not render as UTC.</summary>
    private static DateTimeOffset ToUtc(DateTime time)
        // An unspecified kind counts as UTC.
        => new DateTimeOffset(time.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(time, DateTimeKind.Utc)
            : time).ToUniversalTime();

    /// <summary>Reads whatever convertible value a provider hands over for an index column, under the invariant culture. Null, DBNull, text and non-convertible values read as missing.</summary>
    private static long? ToLong(object? value)
        => value is null or DBNull ? null : value as IConvertible is { } convertible and not string
            ? convertible.ToInt64(System.Globalization.CultureInfo.InvariantCulture)
            : null;
}
