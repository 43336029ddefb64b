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

public interface IAuditLog
{
    void Record(AuditRecord record);
}
