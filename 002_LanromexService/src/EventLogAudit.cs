/*
 * Turns each audit record into a message, an event id and a level through AuditText.Format. It
 * writes them to the Application log under one fixed source, registering that source first if it
 * does not exist.
 */
using System.Diagnostics;

namespace Lanromex.Service;

/// <summary>Writes what changes on the machine into the Windows Event Log, where IT already looks for it.</summary>
internal sealed class EventLogAudit : IAuditLog, System.IDisposable
{
    /// <summary>The one source the service writes under.</summary>
    public const string Source = "lorvibex On-Premises Gateway";

    private const string LogName = "Application";
    private readonly EventLog log;

    public EventLogAudit()
    {
        if (!EventLog.SourceExists(Source))
        {
            EventLog.CreateEventSource(Source, LogName);
        }

        this.log = new EventLog(LogName) { Source = Source };
    }

    public void Record(AuditRecord record)
    {
        var evt = AuditText.Format(record);
        this.log.WriteEntry(evt.Message, Type(evt.Level), evt.Id);
    }

    public void Dispose() => this.log.Dispose();

    /// <summary>
    /// Only Error and Warning keep their own entry type; every other level is written as
    /// Information.
    /// </summary>
    private static EventLogEntryType Type(AuditLevel level) => level switch
    {
        AuditLevel.Error => EventLogEntryType.Error,
        AuditLevel.Warning => EventLogEntryType.Warning,
        _ => EventLogEntryType.Information,
    };
}
