using System.Diagnostics;

namespace Lanromex.Service;

/// <summary>Writes the updater's notes and problems to the Application log, under the service's source.</summary>
internal sealed class EventLogUpdates : IUpdateLog, IDisposable
{
    private readonly EventLog log = new("Application") { Source = EventLogAudit.Source };

    public void Note(string message) => log.WriteEntry(message, EventLogEntryType.Information, Updater.NoteEventId);

    public void Problem(string message) => log.WriteEntry(message, EventLogEntryType.Error, Updater.ProblemEventId);

    public void Dispose() => log.Dispose();
}
