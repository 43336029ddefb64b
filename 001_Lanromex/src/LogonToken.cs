/*
 * Checks that a Windows logon can impersonate, and gathers from identity claims the SIDs a user's
 * token is built from. Groups reads four claim types, the group and primary group SIDs and their
 * deny-only forms, parses each value as a Sid and returns them as a set.
 */
using System.Security.Claims;
using System.Security.Principal;

namespace Lanromex;

public static class LogonToken
{
    /// <summary>Reports any logon that could not be used to impersonate. The gateway must run as a service allowed to impersonate anyone;
    /// without that allowance Windows logs users on at <c>Identification</c> level, which authorises their tokens but lets no process act under one.</summary>
    public static void RequireImpersonation(TokenImpersonationLevel level)
    {
        // Impersonation and Delegation pass; None, Anonymous and Identification throw.
        if (level is TokenImpersonationLevel.Impersonation or TokenImpersonationLevel.Delegation) return;
        throw new InvalidOperationException(
            $"Windows returned a logon of level {level}, which cannot open files. The gateway must run as LocalSystem.");
    }

    /// <summary>The groups the gateway puts a token together from: its user and the groups it is in, turned into the SIDs Windows builds the user's rights from. The claim types restate ADFS's.</summary>
    public static IReadOnlySet<Sid> Groups(IEnumerable<Claim> claims)
        => claims.Where(claim => claim.Type is
            "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid" or
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/denyonlysid" or
            "http://schemas.microsoft.com/ws/2008/06/identity/claims/primarygroupsid" or
            "http://schemas.microsoft.com/ws/2008/06/identity/claims/denyonlyprimarygroupsid")
        .Select(claim => Sid.Parse(claim.Value))
        .ToHashSet();
}
