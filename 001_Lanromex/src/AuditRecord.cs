namespace Lanromex;

/// <summary>
/// One structured audit record per authorization decision.
/// </summary>
public sealed record AuditRecord(
    Command Command,
    string Path,
    Caller? Caller,
    Refusal? Refusal,
    Exception? Error,
    string? Destination = null,
    ChangeStage? Change = null,
    string? RequestId = null,
    string? Action = null,
    int? Status = null);
