/*
 * STAND-IN for the Windows Event Log: what the gateway writes to the Application log (audit entries,
 * the link's notes and problems, the updater's) goes to EventLog.txt in the machine folder and to
 * standard error.
 */
namespace Lanromex.Stubs;

internal sealed class FileEventLog : IAuditLog, ILinkLog, IUpdateLog
{
    private readonly Lock gate = new();

    public void Record(AuditRecord record)
    {
        var entry = AuditText.Format(record);
        Write(entry.Id, entry.Level.ToString(), entry.Message);
    }

    void ILinkLog.Note(string message) => Write(GatewayLink.NoteEventId, "Information", message);

    void ILinkLog.Problem(string message) => Write(GatewayLink.ProblemEventId, "Error", message);

    void IUpdateLog.Note(string message) => Write(Updater.NoteEventId, "Information", message);

    void IUpdateLog.Problem(string message) => Write(Updater.ProblemEventId, "Error", message);

    private void Write(int id, string level, string message)
    {
        var text = $"{DateTimeOffset.UtcNow:O} {level} {id}{Environment.NewLine}{message}{Environment.NewLine}{Environment.NewLine}";
        using var held = gate.EnterScope();
        File.AppendAllText(Path.Combine(MachineFolder.Root, "EventLog.txt"), text);
        Console.Error.Write(text);
    }
}
