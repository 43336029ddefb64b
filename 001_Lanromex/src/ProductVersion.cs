using System.Text.Json;

namespace Lanromex;

/// <summary>Reading the installed Gateway's product version from the
/// informational version a build states.</summary>
public static class ProductVersion
{
    /// <summary>The informational version without a build's own suffix: the part before its first <c>+</c>, trimmed, or <c>0.0.0</c> where that is empty
    /// (for "1.8.42+4f2c1d06e1a9" it is "1.8.42"). Splits on the first plus only.</summary>
    /// <param name="informational">The full informational version, null where none is named.</param>
    public static string From(string? informational)
    {
        // Null reads as empty. Only the first plus splits, so "1.2.3+a+b" keeps "1.2.3".
        string head = informational?.Split('+', 2)[0].Trim() ?? "";
        // Whitespace alone, or text such as "+abc", leaves nothing before the plus and reads as
        // 0.0.0.
        return head is "" ? "0.0.0" : head;
    }
}
