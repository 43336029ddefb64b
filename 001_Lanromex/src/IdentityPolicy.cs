/*
 * Decides whether a caller may act, in two separate checks that each return null for a pass or the
 * first Refusal that applies. CheckAccount compares the directory entry with the caller:
 * existence, Sid, disabled and delegation flags, admin marking and UPN. CheckSession checks the
 * logon session's user Sid and groups, refusing protected and domain admin groups and requiring
 * the configured access group. Each returns at its first failing test, so the order of the tests
 * decides which refusal a caller sees.
 */
namespace Lanromex;

/// <summary>
/// The identity checks on a caller, before any file operation runs. Account properties for the Sid mapping, token groups for the boundary.
/// </summary>
public sealed class IdentityPolicy
{
    /// <summary>Relative identifiers (the last part of a domain Sid) of the groups a session may not hold: Domain Admins (512), Enterprise Admins (519), Protected Users (525).</summary>
    private const uint DomainAdmins = 512;
    private const uint EnterpriseAdmins = 519;
    private const uint ProtectedUsers = 525;

    private IdentitySettings settings;

    public IdentityPolicy(IdentitySettings settings) => this.settings = settings;

    /// <summary>Whether the directory entry matches the caller.</summary>
    public Refusal? CheckAccount(AdAccount? account, Caller caller)
    {
        if (account is null)
            return Refusal.AccountUnknown;
        // Tested before the account's own flags, so a disabled account with the wrong Sid is
        // refused as SidMismatch.
        if (account.Sid != caller.OnPremSid)
            return Refusal.SidMismatch;
        if (account.Disabled)
            return Refusal.AccountDisabled;
        if (account.NotDelegated)
            return Refusal.AccountNotDelegable;
        if (account.AdminCount)
            return Refusal.AccountPrivileged;
        // A UPN is required even when RequireUpnMatch is off.
        if (string.IsNullOrEmpty(account.UserPrincipalName))
            return Refusal.AccountWithoutUpn;
        // Compared ordinally, ignoring case.
        if (settings.RequireUpnMatch
            && !string.Equals(account.UserPrincipalName, caller.Upn, StringComparison.OrdinalIgnoreCase))
            return Refusal.UpnMismatch;
        return null;
    }

    /// <summary>Whether the session belongs to this user, holds no protected or privileged group and holds the access group.</summary>
    public Refusal? CheckSession(IUserSession session, Caller caller)
    {
        if (session.User != caller.OnPremSid)
            return Refusal.SidMismatch;
        // Returns at the first offending group, in the order the session lists them; for any one
        // group, Protected Users is tested before the admin groups.
        foreach (var group in session.Groups)
        {
            if (group.IsDomainRid(ProtectedUsers))
                return Refusal.AccountProtected;
            if (group.IsDomainRid(DomainAdmins) || group.IsDomainRid(EnterpriseAdmins))
                return Refusal.AccountPrivileged;
        }

        // Membership is tested last, so a member of the access group who also holds a forbidden
        // group is refused for that group.
        if (!session.Groups.Contains(settings.AccessGroup))
            return Refusal.NotInAccessGroup;
        return null;
    }
}
