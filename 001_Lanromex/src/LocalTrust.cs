/*
 * Matches a SID string exactly against the SYSTEM account and the built-in Administrators group,
 * the two identities that count as controlling the whole machine.
 */
namespace Lanromex;

/// <summary>Which of a computer's own accounts and groups are trusted with it as a whole.</summary>
public static class LocalTrust
{
    private const string LocalSystem = "S-1-5-18";
    private const string Administrators = "S-1-5-32-544";

    /// <summary>Whether being one is to control the computer as a whole: the <c>SYSTEM</c> account and the machine's
    /// Administrators group.</summary>
    public static bool ControlsTheMachine(string sid) => sid is LocalSystem or Administrators;
}
