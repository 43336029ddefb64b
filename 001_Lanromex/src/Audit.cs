namespace Lanromex;

/// <summary>
/// Information is value zero, so default(AuditLevel) is Information.
/// </summary>
public enum AuditLevel
{
    Information,
    Warning,
    Error,
}

public enum ChangeStage
{
    Requested,
    Made,
    Unchanged,
    Failed,
    Unconfirmed,
}

/// <summary>One audit entry as it is written: its event id, its level and its text.</summary>
public sealed record AuditEvent(int Id, AuditLevel Level, string Message);

public interface IAuditLog
{
    void Record(AuditRecord record);
}
