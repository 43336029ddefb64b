namespace Lanromex;

/// <summary>The stable staggering of a Gateway release across machines: a machine waits a number of days after the release date.
/// <para>
/// The numbers depend on the machine name only, and the same machine gets the same values on every run. Pure function of the name: one hash
/// per question, no state to expire or persist.
/// </para></summary>
public static class Rollout
{
    /// <summary>How many days a machine waits after the release date: 0..3.</summary>
    /// <remarks>
    /// SHA-256 over the upper-case name in UTF-8: its first byte mod 4 for the delay and its second byte mod 60 for the minute.
    /// </remarks>
    public static int DelayDays(string machineName)
        => Hash(machineName)[0] % 4;

    /// <summary>A minute of the hour derived from the machine name: 0..59.</summary>
    public static int Minute(string machineName)
        => Hash(machineName)[1] % 60;

    /// <summary>The earliest moment this machine may install the release of <paramref name="date"/>: that day's midnight (UTC) plus <see cref="DelayDays"/>.</summary>
    public static DateTimeOffset Due(DateOnly date, string machineName)
        => new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).AddDays(DelayDays(machineName));

    /// <summary>
    /// The name is upper-cased under the invariant culture first, so "host1" and "HOST1" get the
    /// same hash on any machine. A hash starting with bytes 203 and 130 gives 203 % 4 = 3 days and
    /// 130 % 60 = minute 10.
    /// </summary>
    private static byte[] Hash(string machineName)
        => System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(machineName.ToUpperInvariant()));
}
