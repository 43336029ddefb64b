/*
 * Fetches a release package into a file and vets it, returning the first problem as a message, or
 * null when every check passes. The bytes are counted and hashed while they are copied, and the
 * file is closed before its signature and package properties are read. Through the null-coalescing
 * chain, the signature checks run only if the copy matched the manifest, and the package checks
 * run only if the signature passed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace Lanromex;
public static class PackageDownload
{
    public const string LorvibexProfileUsage = "1.3.6.1.4.1.311.97.979459534.235188540.103261973.570605684";
    public static readonly Guid UpgradeCode = Guid.Parse("22DABB33-1758-4AAC-9F89-BF6F8A7DE344");
    /// <summary>
    /// Tested before the general nonzero check so that this trust result gets its own message.
    /// </summary>
    private const int RevocationUnknown = unchecked((int)0x800B010E);
    public static async Task<string?> FetchAsync(IUpdateMachine updates, ReleaseManifest release, string path, GatewayVersion installed, CancellationToken cancellationToken)
    {
        string? problem;
        await using (Stream source = await updates.GetAsync(release.PackageAddress, cancellationToken).ConfigureAwait(false))
        {
            await using (Stream file = updates.CreateFile(path))
            {
                problem = await CopyAsync(source, file, release, cancellationToken).ConfigureAwait(false);
            }
        }
        return problem
            ?? Signature(updates.Signature(path))
            ?? Package(updates.ReadPackage(path), release.Version, installed);
    }
    public static string? Signature(SignatureFacts signature)
    {
        if (signature.TrustResult == RevocationUnknown)
        {
            return "Windows could not learn whether its certificate was revoked (0x800B010E). It needs to reach the revocation lists the certificate names.";
        }
        if (signature.TrustResult != 0)
        {
            return $"Windows does not call its signature valid (0x{signature.TrustResult:X8}).";
        }
        // Ordinal, so a signer usage must match this identifier exactly, character for character.
        if (!signature.SignerUsages.Contains(LorvibexProfileUsage, StringComparer.Ordinal))
        {
            return "It is signed, but not with a certificate of lorvibex's signing profile.";
        }
        if (signature.TimestampCount == 0)
        {
            return "It is signed without a timestamp.";
        }
        return null;
    }
    public static string? Package(PackageFacts package, GatewayVersion named, GatewayVersion installed)
    {
        if (!Guid.TryParse(package.UpgradeCode, out Guid identity) || identity != UpgradeCode)
        {
            return $"It is not a package of the lorvibex On-Premises Gateway: its UpgradeCode is {package.UpgradeCode ?? "missing"}.";
        }
        // The package must carry exactly the version the manifest names, and a missing or
        // unparseable ProductVersion fails here.
        if (!GatewayVersion.TryParse(package.ProductVersion, out GatewayVersion version) || version != named)
        {
            return $"Its version is {package.ProductVersion ?? "missing"}, not the {named} the download host names.";
        }
        // Strictly higher, so a package equal to the installed version is refused as well.
        return version > installed ? null : $"Its version {version} is not higher than the installed {installed}.";
    }
    private static async Task<string?> CopyAsync(Stream source, Stream file, ReleaseManifest release, CancellationToken cancellationToken)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // Checked before writing: with a Size of 100 and reads of 80 then 40, the total of 120
            // returns here and only 80 bytes reach the file.
            if (total > release.Size)
            {
                return $"It is longer than the {release.Size} bytes the download host names.";
            }
            hash.AppendData(buffer, 0, read);
            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        // Catches a stream that ends short of the named size.
        if (total != release.Size)
        {
            return $"It is {total} bytes, not the {release.Size} the download host names.";
        }
        // Lowercase hex compared with ordinal ==, so a manifest hash written in uppercase would
        // not match.
        string sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
        return sha256 == release.Sha256
            ? null
            : $"Its SHA-256 is {sha256}, not the {release.Sha256} the download host names.";
    }
}
