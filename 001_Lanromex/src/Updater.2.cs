/*
 * Records holding what the updater reads about scheduled tasks, package signatures, package
 * properties and related products. Only RelatedProduct has behaviour: it filters products down to
 * the versions whose state means installed.
 */
namespace Lanromex;

/// <summary>What was read about a scheduled task.</summary>
/// <param name="Definition">the task's definition.</param>
/// <param name="State">the task's raw state.</param>
/// <param name="LastRun">when the task last ran.</param>
/// <param name="LastResult">the result of that run.</param>
public sealed record TaskFacts(string Definition, int State, System.DateTime LastRun, int LastResult);

/// <summary>The result of checking a package's signature.</summary>
/// <param name="TrustResult">the result of the trust check.</param>
/// <param name="SignerUsages">the key usages of the signer's certificate.</param>
/// <param name="TimestampCount">how many timestamps the signature has.</param>
public sealed record SignatureFacts(int TrustResult, System.Collections.Generic.IReadOnlyList<string> SignerUsages, int TimestampCount);

/// <summary>What a package's product properties say about it.</summary>
/// <param name="UpgradeCode">the package's upgrade code.</param>
/// <param name="ProductVersion">the package's product version.</param>
public sealed record PackageFacts(string UpgradeCode, string ProductVersion);

/// <summary>A related product: its version and the state msi reports for it.</summary>
/// <param name="Version">the product's version.</param>
/// <param name="State">the product's install state as msi reports it.</param>
public sealed record RelatedProduct(string Version, int State)
{
    /// <summary>
    /// InstalledVersions counts a product only when its State equals this value; every other state
    /// is left out.
    /// </summary>
    private const int Installed = 5;

    /// <summary>The versions of the given products that are installed.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> InstalledVersions(System.Collections.Generic.IEnumerable<RelatedProduct> products)
    {
        System.Collections.Generic.List<string> installed = new System.Collections.Generic.List<string>();
        // Input order is kept and duplicates stay: two installed products with the same version
        // give that version twice, and an empty input gives an empty list.
        installed.AddRange(System . Linq . Enumerable . Select(System . Linq . Enumerable . Where(products, product => product . State == Installed), product => product . Version));
        // Wrapped as read-only, so callers cannot add to or remove from the returned list.
        return installed.AsReadOnly();
    }
}
