namespace Lanromex;

/// <summary>The rule a protected file or folder keeps: it is owned by SYSTEM, Administrators or TrustedInstaller, and no other account is allowed to change it.</summary>
public static class SettingsAcl
{
    /// <summary>The write-side access bits: GENERIC_ALL, GENERIC_WRITE, WRITE_OWNER, WRITE_DAC, DELETE, FILE_WRITE_ATTRIBUTES, FILE_DELETE_CHILD, FILE_WRITE_EA, FILE_APPEND_DATA and FILE_WRITE_DATA.</summary>
    public const int ChangeRights = 0x500D_0156;

    /// <summary>NT SERVICE\TrustedInstaller.</summary>
    private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>CREATOR OWNER: an inherit-only entry for it governs only objects created underneath, not the object itself, so it does not count.</summary>
    private const string CreatorOwner = "S-1-3-0";

    /// <summary>One access-control entry: its SID, whether it allows, its access mask, and whether it is inherit-only.</summary>
    public sealed record Entry(string Sid, bool Allows, int Rights, bool InheritOnly = false);

    /// <summary>Null where the object is protected: its owner is readable and trusted (SYSTEM, Administrators or TrustedInstaller), and no untrusted account has an allowing entry carrying any <see cref="ChangeRights"/> bit.</summary>
    public static string? Problem(string? owner, IEnumerable<Entry> entries)
    {
        // An owner that cannot be read fails just like an untrusted one.
        if (owner is null)
            return "Its owner cannot be read.";
        if (!IsTrusted(owner))
            return $"It is owned by {owner}.";
        // Only allowing entries count, and deny entries do not offset them. A read-and-execute
        // mask of 0x1200A9 carries no change bit and passes, while a modify mask of 0x1301BF
        // fails. CREATOR OWNER is skipped only when inherit-only.
        Entry? broad = entries.FirstOrDefault(entry => entry.Allows && (entry.Rights & ChangeRights) != 0 && !IsTrusted(entry.Sid) && (!entry.InheritOnly || entry.Sid != CreatorOwner));
        // The first offending entry is named, not all of them.
        return broad is null ? null : $"{broad.Sid} may change it.";
    }

    private static bool IsTrusted(string sid)
        => LocalTrust.ControlsTheMachine(sid) || sid == TrustedInstaller;
}

/// <summary>The access mask of an entry that grants nothing.</summary>
public static class SettingsFolderRights
{
    public const int None = 0;
}
