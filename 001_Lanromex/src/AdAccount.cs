namespace Lanromex;

/// <summary>The attributes of one user account entry read back from AD.</summary>
/// <param name="Sid">The account's <c>objectSid</c>.</param>
/// <param name="UserPrincipalName">The account's UPN. May be absent.</param>
/// <param name="Disabled">The <c>ACCOUNTDISABLE</c> bit of <c>userAccountControl</c>.</param>
/// <param name="NotDelegated">The <c>NOT_DELEGATED</c> bit of <c>userAccountControl</c>.</param>
/// <param name="AdminCount">Whether <c>adminCount</c> is set to 1.</param>
public sealed record AdAccount(Sid? Sid, string? UserPrincipalName, bool Disabled, bool NotDelegated, bool AdminCount)
{
    // userAccountControl bits AD maintains.
    private const int AccountDisabled = 0x2;
    private const int NormalAccount = 0x200;
    private const int NotDelegatedFlag = 0x100000;

    /// <summary>
    /// Null when the entry is not a normal user account (a machine account sits under the
    /// base DN too). Otherwise every normal user is represented — including a disabled one: the
    /// flag matters to the caller, not to the snapshot. An entry that lacks
    /// <c>userAccountControl</c> or a well-formed <c>objectSid</c> is rejected rather than defaulted.
    /// </summary>
    public static AdAccount? FromDirectory(DirectoryAttributes attributes)
    {
        var classes = attributes.ObjectClasses;
        // The class check runs before the attribute checks, so a computer or non-user entry
        // returns null even when it lacks userAccountControl or objectSid.
        if (!classes.Contains("user", StringComparer.OrdinalIgnoreCase)
            || classes.Contains("computer", StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        var uac = attributes.UserAccountControl
            ?? throw new InvalidDataException("userAccountControl is missing.");
        // A user-class entry with a bad objectSid throws here, even if the normal-account test
        // below would have skipped it.
        if (!Sid.TryParse(attributes.ObjectSid, out var sid))
        {
            throw new InvalidDataException("objectSid is missing or malformed.");
        }

        // Example: 0x202 passes this test and yields Disabled true, while 0x1002 has no 0x200 bit
        // and returns null.
        if ((uac & NormalAccount) == 0)
        {
            return null;
        }

        return new AdAccount(
            sid,
            attributes.UserPrincipalName,
            (uac & AccountDisabled) != 0,
            (uac & NotDelegatedFlag) != 0,
            attributes.AdminCount == 1);
    }
}
