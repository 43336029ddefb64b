using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanromex;

/// <summary>One frame on the link: its event name and its payload.</summary>
public sealed record Frame(string Event, JsonElement Data)
{
    /// <summary>The payload as <typeparamref name="T"/>.</summary>
    /// <exception cref="FormatException">It does not read as one.</exception>
    public T As<T>() where T : class => Wire.ReadBody<T>(Data);
}

/// <summary>The JSON of the link and the API: a frame is <c>{"event": name, "data": payload}</c>, names in camel case, nulls left out.</summary>
public static class Wire
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    public static string Write<T>(string name, T payload) => JsonSerializer.Serialize(new { @event = name, data = payload }, Json);

    public static int ByteCount<T>(string name, T payload) => Encoding.UTF8.GetByteCount(Write(name, payload));

    /// <exception cref="FormatException">The text is no frame.</exception>
    public static Frame Read(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("event", out var name) && name.ValueKind == JsonValueKind.String
                && document.RootElement.TryGetProperty("data", out var data)
                ? new Frame(name.GetString()!, data.Clone())
                : throw new FormatException("A frame is an object with an event and data.");
        }
        catch (JsonException error)
        {
            throw new FormatException(error.Message, error);
        }
    }

    public static string WriteBody<T>(T body) => JsonSerializer.Serialize(body, Json);

    /// <exception cref="FormatException">The element does not read as <typeparamref name="T"/>.</exception>
    public static T ReadBody<T>(JsonElement element) where T : class
    {
        try
        {
            return element.Deserialize<T>(Json) ?? throw new FormatException($"null is no {typeof(T).Name}.");
        }
        catch (JsonException error)
        {
            throw new FormatException(error.Message, error);
        }
    }
}
