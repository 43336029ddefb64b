using System.Text.Json;

namespace Lanromex;

/// <summary>What the updater keeps in update.json between runs: the attempt handed over and when it starts, the task's last
/// run before it, whether a stopped service is waited for, the handovers of the version tried last and the version given up.</summary>
public sealed record UpdateRecord(
    string? Version = null,
    string? Starting = null,
    DateTimeOffset? StartsAt = null,
    DateTime? LastRunBefore = null,
    bool Waiting = false,
    string? TriedVersion = null,
    int Tries = 0,
    string? GivenUp = null)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The record in the text; a missing file is a record with nothing in it.</summary>
    /// <exception cref="UpdateRecordException">The text is not a record.</exception>
    public static UpdateRecord Read(string? text)
    {
        if (text is null)
        {
            return new UpdateRecord();
        }

        try
        {
            return JsonSerializer.Deserialize<UpdateRecord>(text, Json) ?? throw new UpdateRecordException("it holds null");
        }
        catch (JsonException error)
        {
            throw new UpdateRecordException(error.Message, error);
        }
    }

    public string Write() => JsonSerializer.Serialize(this, Json);

    /// <summary>One more handover of <paramref name="version"/>.</summary>
    public UpdateRecord Tried(GatewayVersion version) =>
        this with { TriedVersion = version.ToString(), Tries = TriesOf(version) + 1 };

    public int TriesOf(GatewayVersion version) => TriedVersion == version.ToString() ? Tries : 0;

    /// <summary>Gives the version up until a newer one is out; no attempt is pending after it.</summary>
    public UpdateRecord GiveUp(string version) => this with { GivenUp = version, Starting = null, StartsAt = null };

    public bool HasGivenUp(GatewayVersion version) => GivenUp == version.ToString();
}
