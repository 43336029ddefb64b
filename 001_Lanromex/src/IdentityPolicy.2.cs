namespace Lanromex;

/// <summary>
/// A gateway's rules on the account of a request.
/// </summary>
/// <param name="AccessGroup">
/// The security group a session's user must be a member of.
/// </param>
/// <param name="RequireUpnMatch">
/// Whether the account's UPN must also be the one the caller's token names.
/// </param>
public sealed record IdentitySettings(
    Sid AccessGroup,
    bool RequireUpnMatch);

public sealed class IdentityPolicy(IdentitySettings settings)
{
    // Well-known domain relative identifiers.
    private const uint DomainAdmins = 512;
    private const uint EnterpriseAdmins = 519;
    private const uint ProtectedUsers = 525;

    /// The refusal that names why the directory's account does not meet the gateway's rules, null when
    /// it does.
    public Refusal? CheckAccount(AdAccount? account, Caller caller)
    {
        // Rules run in a fixed order and the first broken one is named, so a missing or different
        // account is reported before its state.
        if (account is null)
        {
            return Refusal.AccountUnknown;
        }

        if (account.Sid != caller.OnPremSid)
        {
            return Refusal.SidMismatch;
        }

        if (account.Disabled)
        {
            return Refusal.AccountDisabled;
        }

        if (account.NotDelegated)
        {
            return Refusal.AccountNotDelegable;
        }

        if (account.AdminCount)
        {
            return Refusal.AccountPrivileged;
        }

        // An account without a UPN is refused even when no match is required.
        if (string.IsNullOrEmpty(account.UserPrincipalName))
        {
            return Refusal.AccountWithoutUpn;
        }

        if (settings.RequireUpnMatch
            && !string.Equals(account.UserPrincipalName, caller.Upn, StringComparison.OrdinalIgnoreCase))
        {
            return Refusal.UpnMismatch;
        }

        return null;
    }

    /// The refusal that names why the session does not meet the identity rules, null when it does. The
    /// session's user must be the caller's on-premises SID, no group may be a protected or an admin
    /// group, and the access group must be among its groups.
    public Refusal? CheckSession(IUserSession session, Caller caller)
    {
        if (session.User != caller.OnPremSid)
        {
            return Refusal.SidMismatch;
        }

        // The refusing groups are checked before the access group, so belonging to it outweighs
        // neither; the first matching group in session order decides which refusal is named.
        foreach (var group in session.Groups)
        {
            if (group.IsDomainRid(ProtectedUsers))
            {
                return Refusal.AccountProtected;
            }

            if (group.IsDomainRid(DomainAdmins) || group.IsDomainRid(EnterpriseAdmins))
            {
                return Refusal.AccountPrivileged;
            }
        }

        return session.Groups.Contains(settings.AccessGroup)
                ? null
                : Refusal.NotInAccessGroup;
    }
}
