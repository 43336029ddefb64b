using System.Text.Json;

namespace Lanromex;

/// <summary>The release manifest the download container publishes as <c>release.json</c>: the newest Gateway version, its release date, and the installer package's file name, size and sha256.
/// <see cref="ReleaseManifest.Parse"/> is the one reader of it; a malformed file yields no manifest and a reason.</summary>
public sealed record ReleaseManifest(GatewayVersion Version, DateOnly Date, string File, long Size, string Sha256)
{
    /// <summary>The container the manifest and the packages are published into.</summary>
    public const string Host = "https://downloads.example/downloads/gateway/";

    /// <summary>Where the manifest itself lives.</summary>
    public static Uri Address { get; } = new(Host + "release.json");

    /// <summary>Where the installer package lives: under the host, in a folder named after the version.</summary>
    public Uri PackageAddress => new($"{Host}{Version}/{File}");

    /// <summary>The largest manifest text that is parsed.</summary>
    public const int MaxManifestSize = 64 * 1024;

    /// <summary>The largest package the manifest may name.</summary>
    public const long MaxPackageSize = 512 * 1024 * 1024;

    /// <summary>Downloads and parses the manifest: its value, or the reason the text fails.</summary>
    public static async Task<(ReleaseManifest? Manifest, string? Reason)> FetchAsync(IUpdateMachine updates, CancellationToken cancellationToken)
    {
        // One character over the cap proves the file longer without reading all of it.
        char[] buffer = new char[MaxManifestSize + 1];
        await using Stream body = await updates.GetAsync(Address, cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(body);
        // ReadBlockAsync keeps reading until the buffer is full or the stream ends. So count
        // reaches MaxManifestSize + 1 exactly when the text is longer than the cap.
        int count = await reader.ReadBlockAsync(buffer, cancellationToken).ConfigureAwait(false);
        // A text of exactly 65536 characters is still parsed.
        return count > MaxManifestSize ? (null, $"it is longer than {MaxManifestSize} characters") : Parse(new string(buffer, 0, count));
    }

    /// <summary>Parses the manifest: its version (major.minor.patch), its date, and the package's file name, size and sha256. A field holding the wrong kind, and a file name that is not one plain name, make the text fail.</summary>
    public static (ReleaseManifest? Manifest, string? Reason) Parse(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (null, "it is not a JSON object");
            if (!GatewayVersion.TryParse(Text(root, "version"), out GatewayVersion version))
                return (null, "its version is not major.minor.patch");
            if (!DateOnly.TryParseExact(Text(root, "date"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly date))
                return (null, "its date is not a date (yyyy-MM-dd)");
            // The package fields live in a nested "msi" object, and a string or array there counts
            // as missing.
            if (!root.TryGetProperty("msi", out JsonElement msi) || msi.ValueKind != JsonValueKind.Object)
                return (null, "it names no installer package");
            string? file = Text(msi, "file");
            // No '/' or '\' can pass, so PackageAddress stays inside the version's folder on the
            // host.
            if (file is null || !IsPlainName(file))
                return (null, "the package's file name is not a plain name");
            // The size has to be a JSON number that fits a long. "100" as text, 1.5, 0 and
            // negatives all fail, while exactly 536870912 is accepted.
            if (!msi.TryGetProperty("size", out JsonElement sizeField) || sizeField.ValueKind != JsonValueKind.Number || !sizeField.TryGetInt64(out long size) || size <= 0 || size > MaxPackageSize)
                return (null, $"the package's size is not a number of bytes up to {MaxPackageSize}");
            string? sha256 = Text(msi, "sha256");
            // Lower-case hex digits only.
            if (sha256 is null || sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigitLower))
                return (null, "the package's sha256 is not 64 lower-case hex digits");
            return (new ReleaseManifest(version, date, file, size, sha256), null);
        }
        catch (JsonException problem)
        {
            // Only JsonException is caught, and its message is carried into the reason.
            return (null, "it is not valid JSON (" + problem.Message + ")");
        }
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement field) && field.ValueKind == JsonValueKind.String ? field.GetString() : null;

    /// <summary>A bare one-segment name of up to 200 characters: letters, digits, '-', '.' and '_' only, no leading dot.</summary>
    private static bool IsPlainName(string name)
        => name.Length is > 0 and <= 200 && name[0] != '.' && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
}
