using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Lanromex;

/// <summary>A security identifier in its string form, S-1-&lt;authority&gt;-&lt;sub authorities&gt;, compared as written in upper case.</summary>
public sealed record Sid
{
    private Sid(string value) => Value = value;

    public string Value { get; }

    public static bool TryParse([NotNullWhen(true)] string? text, [NotNullWhen(true)] out Sid? sid)
    {
        sid = null;
        var parts = text?.Split('-');
        // S, the revision 1, the authority and at least one sub authority, each a plain number.
        if (parts is null || parts.Length < 4 || parts.Length > 18 || !parts[0].Equals("S", StringComparison.OrdinalIgnoreCase) || parts[1] != "1"
            || !parts.Skip(2).All(part => part.Length > 0 && part.All(char.IsAsciiDigit) && ulong.TryParse(part, CultureInfo.InvariantCulture, out _)))
        {
            return false;
        }

        sid = new Sid("S-" + string.Join('-', parts.Skip(1)));
        return true;
    }

    public static Sid Parse(string text) =>
        TryParse(text, out var sid) ? sid : throw new FormatException($"'{text}' is not a SID.");

    /// <summary>Whether this is a domain account or group (S-1-5-21-…) whose last part is <paramref name="rid"/>.</summary>
    public bool IsDomainRid(uint rid) =>
        Value.StartsWith("S-1-5-21-", StringComparison.Ordinal) && Value.Split('-') is { Length: 8 } parts
        && uint.TryParse(parts[^1], CultureInfo.InvariantCulture, out var last) && last == rid;

    public override string ToString() => Value;
}
