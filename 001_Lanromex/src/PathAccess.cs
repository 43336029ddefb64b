namespace Lanromex;

/// <summary>
/// A path as the filesystem says it is: its owner and the entries its ACL names, whether the path
/// is a link. What to make of an owner or an entry is <see cref="SettingsAcl"/>'s.
/// </summary>
/// <param name="Owner">The SID or the name of the path's owner.</param>
/// <param name="Entries">The entries its discretionary ACL names, in ACL order, inherited ones among them.</param>
/// <param name="ReparsePoint">Whether the path is a link: an ordinary entry behind it is not one's to reason from.</param>
/// <param name="LinkTarget">What the link is said to point to (its print name), where the filesystem names one; unknown otherwise.</param>
public sealed record PathAccess(
    string Owner,
    IReadOnlyList<SettingsAcl.Entry> Entries,
    bool ReparsePoint = false,
    string LinkTarget = null);
