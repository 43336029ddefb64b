namespace Lanromex;

/// <summary>The group a caller's session must hold, and whether the account's UPN must match the caller's.</summary>
public sealed record IdentitySettings(Sid AccessGroup, bool RequireUpnMatch);
