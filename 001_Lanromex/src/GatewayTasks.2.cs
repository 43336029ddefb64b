using System.Xml;
using System.Xml.Linq;

namespace Lanromex;

/// <summary>
/// The two Task Scheduler tasks of the gateway installation, built as the definitions they are
/// registered with. The update task looks for a new version every hour. The installation task installs
/// a checked package once, within the window the updater gives it.
/// </summary>
public static class GatewayTasks
{
    /// <summary>
    /// The update trigger starts at the given minute past midnight of a start boundary long past
    /// and repeats hourly with no end, so it fires at that minute of every hour; 5 is padded to
    /// give T00:05:00. IgnoreNew skips a start while a run is still going, and ExecutionTimeLimit
    /// stops a run after two hours.
    /// </summary>
    public const string Update = "lorvibex On-Premises Gateway update";
    /// <summary>
    /// The installation trigger has no repetition: it fires once, at start, and is not started
    /// after end. Both are written in UTC, so 14:30 at +02:00 becomes 12:30:00Z.
    /// </summary>
    public const string Installation = "lorvibex On-Premises Gateway installation";

    /// The value schtasks reports as the last result while the task is still running.
    public const int StillRunning = 0x00041301;

    /// The value schtasks reports as the last result before the task has run once.
    public const int HasNotRun = 0x00041303;

    /// The task states schtasks reports: waiting, and running.
    public const int Queued = 2;
    public const int Running = 4;

    /// <summary>
    /// The well-known SID of the Local System account, which both tasks run as.
    /// </summary>
    private const string LocalSystem = "S-1-5-18";

    /// <summary>
    /// The Task Scheduler schema namespace; Arguments reads elements only in it, so a definition
    /// without it yields null.
    /// </summary>
    private static readonly XNamespace Schema =
        "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// The update task's definition: every hour, at the given minute of the hour.
    public static string UpdateTask(string program, int minute) => Definition(
        "Looks for a new version of the lorvibex On-Premises Gateway every hour and hands a checked one to "
        + "Windows Installer.",
        new XElement(Schema + "Triggers", new XElement(Schema + "TimeTrigger",
            new XElement(Schema + "Repetition",
                new XElement(Schema + "Interval", "PT1H"),
                new XElement(Schema + "StopAtDurationEnd", "false")),
            new XElement(Schema + "StartBoundary", "2000-01-01T00:"
                + minute.ToString("D2", System.Globalization.CultureInfo.InvariantCulture) + ":00"),
            new XElement(Schema + "Enabled", "true"))),
        "\"" + program + "\"",
        "update");

    /// The installation task's definition: once, at the start the updater checked, and given only until
    /// the end of its window.
    public static string InstallationTask(
        string systemFolder, string package, DateTimeOffset start, DateTimeOffset end) => Definition(
        "Installs the package of the lorvibex On-Premises Gateway that its updater checked, once, when the "
        + "updater says.",
        new XElement(Schema + "Triggers", new XElement(Schema + "TimeTrigger",
            new XElement(Schema + "StartBoundary", Utc(start)),
            new XElement(Schema + "EndBoundary", Utc(end)),
            new XElement(Schema + "Enabled", "true"))),
        systemFolder.TrimEnd('\\') + "\\msiexec.exe",
        InstallArguments(package));

    /// How the installation task runs the installer package: unattended, and never restarting a machine
    /// on its own.
    public static string InstallArguments(string package) => "/i \"" + package + "\" /qn /norestart";

    /// A moment in UTC, Z-suffixed, as the task's boundaries take it.
    private static string Utc(DateTimeOffset moment) => moment.UtcDateTime
        .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// The arguments of the task's action, read from a definition as <c>/query /xml</c> prints it.
    public static string? Arguments(string definition)
    {
        try
        {
            // Only the first Exec action is read.
            return XDocument.Parse(definition).Root?.Element(Schema + "Actions")
                ?.Element(Schema + "Exec")?.Element(Schema + "Arguments")?.Value;
        }
        catch (XmlException)
        {
            return null; // Not a readable definition, so it is not one of these tasks.
        }
    }

    /// The shared shape: local-system principal with the highest available level, started when
    /// available, one instance only, no batteries rule, and at most two hours of execution.
    private static string Definition(string description, XElement triggers, string command,
        string arguments) => new XElement(Schema + "Task",
            new XAttribute("version", "1.2"),
            new XElement(Schema + "RegistrationInfo",
                new XElement(Schema + "Author", "lorvibex GmbH"),
                new XElement(Schema + "Description", description)),
            triggers,
            new XElement(Schema + "Principals", new XElement(Schema + "Principal",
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
                    new XElement(Schema + "Arguments", arguments))))
            .ToString();
}
