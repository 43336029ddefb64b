namespace Lanromex;

/// <summary>
/// A file server's computer object, within one Active Directory domain: its name for delegation,
/// its SID, its own name for itself, its user-account-control bits and whom it may delegate access
/// to.
/// </summary>
public sealed record ComputerAccount(
    string Name,
    string Sid,
    string DnsHostName,
    int? UserAccountControl,
    IReadOnlyCollection<string> MayDelegate,
    bool IsUser = false)
{
    /// <summary>
    /// Whether the object is a domain controller: a server trust account, or a read-only one
    /// carrying the PARTIAL_SECRETS_ACCOUNT bit. Unknown when the account's user-account-control
    /// was not read.
    /// </summary>
    public bool? IsDomainController =>
        UserAccountControl is { } flags ? (flags & (ServerTrustAccount | PartialSecretsAccount)) != 0 : null;

    /// <summary>
    /// Either bit marks a domain controller. A read-only one carries the partial-secrets bit
    /// without this one, so testing this bit alone would miss it.
    /// </summary>
    private const int ServerTrustAccount = 0x2000;
    private const int PartialSecretsAccount = 0x4000000;
}
