/*
 * Builds the XML definitions of the gateway's two scheduled tasks as strings, ready to register
 * with Task Scheduler. UpdateTask and InstallationTask each build only their own trigger and then
 * share Definition, which fixes the principal, settings and Exec action, so both tasks run as
 * LocalSystem under the same rules. InstallArguments gives the msiexec command line the
 * installation task uses. Arguments reads the Exec arguments back out of any definition text, so
 * what was written can be checked against what is expected.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Lanromex;

/// <summary>
/// The two Task Scheduler jobs the gateway installs for itself: the hourly look for a new version, and the installation of one it handed to Windows Installer once the updater is gone. Pure definitions, so the installer component builds the same task wherever it is installed, and the checks read back what was written.
/// </summary>
public static class GatewayTasks
{
    /// <summary>
    /// The names the two tasks are registered and looked up under.
    /// </summary>
    public const string Update = "lorvibex On-Premises Gateway update";
    public const string Installation = "lorvibex On-Premises Gateway installation";

    // Task Scheduler's own codes: a task that is still running, and one that never ran, as SCHED_S_TASK_RUNNING and SCHED_S_TASK_HAS_NOT_RUN.
    public const int StillRunning = 0x00041301;
    public const int HasNotRun = 0x00041303;
    // What GetState says of either job while one of it runs.
    public const int Queued = 2;
    public const int Running = 4;

    /// <summary>
    /// Arguments looks elements up in this namespace too, so a definition without it reads back as
    /// null.
    /// </summary>
    private static readonly XNamespace Schema = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// The well-known Sid of the LocalSystem account, written as the UserId of the task's
    /// principal.
    /// </summary>
    private const string LocalSystem = "S-1-5-18";

    /// <summary>Run the updater every hour at <paramref name="minute"/>, and only once at a time. The task is registered as SYSTEM, so it works with nobody signed in. The trigger repeats from a fixed boundary in the past (not the moment of installation, which would make registration different every time).</summary>
    public static string UpdateTask(string program, int minute)
    {
        // minute goes into the start time as two digits, e.g. 7 gives 00:07:00; it is written
        // unchecked, so callers must pass 0 to 59.
        var triggers = new XElement(Schema + "Triggers",
            new XElement(Schema + "TimeTrigger",
                new XElement(Schema + "Repetition",
                    new XElement(Schema + "Interval", "PT1H"),
                    new XElement(Schema + "StopAtDurationEnd", "false")),
                new XElement(Schema + "StartBoundary", "2000-01-01T00:" + minute.ToString("D2", CultureInfo.InvariantCulture) + ":00"),
                new XElement(Schema + "Enabled", "true")));

        // The program path is quoted so a path with spaces stays one command; "update" is the only
        // argument.
        return Definition(
            "Looks for a new version of the lorvibex On-Premises Gateway every hour and hands a checked one to Windows Installer.",
            triggers, "\"" + program + "\"", "update");
    }

    /// <summary>Run msiexec on the package the updater checked, once, between <paramref name="start"/> and <paramref name="end"/>, both written in UTC.</summary>
    public static string InstallationTask(string systemFolder, string package, DateTimeOffset start, DateTimeOffset end)
    {
        // Without a Repetition element, the task starts once, at or after start, and not after
        // end.
        var triggers = new XElement(Schema + "Triggers",
            new XElement(Schema + "TimeTrigger",
                new XElement(Schema + "StartBoundary", Utc(start)),
                new XElement(Schema + "EndBoundary", Utc(end)),
                new XElement(Schema + "Enabled", "true")));

        return Definition(
            "Installs the package of the lorvibex On-Premises Gateway that its updater checked, once, when the updater says.",
            triggers, systemFolder.TrimEnd('\\') + "\\msiexec.exe", InstallArguments(package));
    }

    /// <summary>The command line both this task and a foreground installation run msiexec with. No /log: the operation stays out of the enrolled gateway's root folder, and what it says is in the Application log's Windows Installer records instead.</summary>
    public static string InstallArguments(string package) => "/i \"" + package + "\" /qn /norestart";

    /// <summary>
    /// Converts to UTC before formatting and marks the result with Z, so an input at +02:00 is
    /// written two hours earlier; invariant culture keeps the digits and separators fixed.
    /// </summary>
    private static string Utc(DateTimeOffset moment) =>
        moment.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The arguments a task's Exec action starts, or null when its definition does not parse or holds none.</summary>
    public static string? Arguments(string definition)
    {
        try
        {
            // Any missing element along the chain gives null; only malformed XML throws, and that
            // is caught below.
            return XDocument.Parse(definition).Root
                ?.Element(Schema + "Actions")?.Element(Schema + "Exec")?.Element(Schema + "Arguments")?.Value;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// The principal's id and the Actions Context are both "Author", which binds the action to the
    /// LocalSystem principal. IgnoreNew drops a trigger that fires while an instance still runs,
    /// which keeps the hourly update to one run at a time; StartWhenAvailable starts a missed run
    /// late, and PT2H stops a run after two hours.
    /// </summary>
    private static string Definition(string description, XElement triggers, string command, string arguments) =>
        new XElement(Schema + "Task",
            new XAttribute("version", "1.2"),
            new XElement(Schema + "RegistrationInfo",
                new XElement(Schema + "Author", "lorvibex GmbH"),
                new XElement(Schema + "Description", description)),
            triggers,
            new XElement(Schema + "Principals",
                new XElement(Schema + "Principal",
                    new XAttribute("id", "Author"),
                    new XElement(Schema + "UserId", LocalSystem),
                    new XElement(Schema + "RunLevel", "HighestAvailable"))),
            new XElement(Schema + "Settings",
                new XElement(Schema + "MultipleInstancesPolicy", "IgnoreNew"),
                new XElement(Schema + "DisallowStartIfOnBatteries", "false"),
                new XElement(Schema + "StopIfGoingOnBatteries", "false"),
                new XElement(Schema + "StartWhenAvailable", "true"),
                new XElement(Schema + "ExecutionTimeLimit", "PT2H"),
                new XElement(Schema + "Enabled", "true")),
            new XElement(Schema + "Actions", new XAttribute("Context", "Author"),
                new XElement(Schema + "Exec",
                    new XElement(Schema + "Command", command),
                    new XElement(Schema + "Arguments", arguments)))).ToString();
}
