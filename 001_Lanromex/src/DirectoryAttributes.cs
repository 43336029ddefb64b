namespace Lanromex;

/// <summary>
/// The five attributes an enumerated directory entry reports about itself, as read from the
/// directory before they are interpreted by <see cref="AdAccount.FromDirectory"/>.
/// </summary>
public sealed record DirectoryAttributes(
    string? ObjectSid,
    IReadOnlyCollection<string> ObjectClasses,
    int? UserAccountControl,
    int? AdminCount,
    string? UserPrincipalName);
