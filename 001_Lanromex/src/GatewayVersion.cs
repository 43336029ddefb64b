/*
 * Parses and orders three-part versions, such as the lowest version a 4002 close names. TryParse
 * refuses anything outside the strict MAJOR.MINOR.PATCH form, and CompareTo, together with the
 * four operators built on it, orders versions part by part.
 */
using System.Globalization;

namespace Lanromex;

/// <summary>
/// A three-part version as lorvibex compares it: MAJOR.MINOR.PATCH with each part a non-negative integer that does not lead with zero, and nothing else. Semantic Versioning's own grammar, restricted to the release part of it: there are no pre-release identifiers and no build metadata, and "1.2" or "1.2.3.4" is not one.
/// </summary>
public readonly record struct GatewayVersion(int Major, int Minor, int Patch) : IComparable<GatewayVersion>
{
    /// <summary>The version written as MAJOR.MINOR.PATCH, no prefix.</summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}";

    public static bool TryParse(string? text, out GatewayVersion version)
    {
        // On failure the result stays at the default 0.0.0.
        version = default;
        var parts = text?.Split('.');
        if (parts is not { Length: 3 })
            return false;

        // ASCII digits only, no separators and not empty, no more than nine digits so it fits an int, and no leading zero on a part longer than one digit.
        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
        {
            var digits = parts[i];
            // "0" passes but "01" fails; 999999999 is the largest part accepted, below
            // int.MaxValue, so a tenth digit is refused instead of overflowing.
            if (digits.Length == 0 || digits.Length > 9 || !digits.All(char.IsAsciiDigit) || digits.Length > 1 && digits[0] == '0')
                return false;
            // Cannot throw here: the checks above leave only 1 to 9 ASCII digits.
            numbers[i] = int.Parse(digits, CultureInfo.InvariantCulture);
        }

        version = new GatewayVersion(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    /// <summary>
    /// Parts compare as numbers, not text, so 1.10.0 sorts after 1.9.5.
    /// </summary>
    public int CompareTo(GatewayVersion other)
    {
        if (Major != other.Major)
            return Major.CompareTo(other.Major);
        if (Minor != other.Minor)
            return Minor.CompareTo(other.Minor);
        return Patch.CompareTo(other.Patch);
    }

    public static bool operator <(GatewayVersion left, GatewayVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(GatewayVersion left, GatewayVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(GatewayVersion left, GatewayVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(GatewayVersion left, GatewayVersion right) => left.CompareTo(right) >= 0;
}
