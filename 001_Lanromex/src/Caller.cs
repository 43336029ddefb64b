namespace Lanromex;

/// <summary>
/// The resolved identity a gateway request runs under: the authenticated AD user, already reduced
/// to the two attributes the authorization decision consumes.
/// </summary>
/// <param name="OnPremSid">The user's stable on-premises SID.</param>
/// <param name="Upn">User principal name, for audit records and log lines.</param>
public sealed record Caller(
    Sid OnPremSid,
    string Upn);
