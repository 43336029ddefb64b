namespace Lanromex;

/// <summary>
/// A gateway's version: three numbers, parsed and compared as numbers, so eleven comes after nine.
/// </summary>
public readonly record struct GatewayVersion(int Major, int Minor, int Patch) : IComparable<GatewayVersion>
{
    /// Parses exactly three groups of one to nine digits, separated by dots, with no sign, no letter,
    /// no surrounding space and no leading zero; anything else does not parse.
    public static bool TryParse(string? text, out GatewayVersion version)
    {
        // On any failure version stays default, 0.0.0.
        version = default;

        var groups = text?.Split('.');
        if (groups is not { Length: 3 })
        {
            return false;
        }

        Span<int> numbers = stackalloc int[3];

        for (var group = 0; group < 3; group++)
        {
            var digits = groups[group];

            // Nine digits keep int.Parse from overflowing: 999999999 is below int.MaxValue. "0"
            // passes but "01" does not, so each version has one text form.
            if (digits.Length is 0 or > 9
                || !digits.All(char.IsAsciiDigit)
                || digits.Length > 1 && digits[0] is '0')
            {
                return false;
            }

            numbers[group] = int.Parse(
                digits,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        version = new GatewayVersion(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    /// <summary>
    /// Field by field, major first: 1.11.0 is above 1.9.5.
    /// </summary>
    public int CompareTo(GatewayVersion other) =>
        Major != other.Major ? Major.CompareTo(other.Major)
        : Minor != other.Minor ? Minor.CompareTo(other.Minor)
        : Patch.CompareTo(other.Patch);

    public static bool operator <(GatewayVersion left, GatewayVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(GatewayVersion left, GatewayVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(GatewayVersion left, GatewayVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(GatewayVersion left, GatewayVersion right) => left.CompareTo(right) >= 0;

    /// The release form this parses back from: the dotted numbers as given, groups without leading zeros.
    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
