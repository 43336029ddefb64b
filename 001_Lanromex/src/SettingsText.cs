namespace Lanromex;

using System.Text;
using System.Text.Json;

/// <summary>Writing the settings file: the tenant and client ids, the access group's SID, the optional switches, the shares in command-line order and
/// their local paths, and the DMS endpoints. UTF-8, no BOM.</summary>
public static class SettingsText
{
    /// <summary>Indented, and non-ASCII characters are written out rather than escaped.</summary>
    private static readonly JsonWriterOptions Readable = new() { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The file's own text.</summary>
    public static string Write(SettingsArguments settings, Sid accessGroup, IReadOnlyDictionary<SharePath, string> localFolders)
    {
        using var bytes = new MemoryStream();
        // The writer sits in its own using block so that disposing it flushes its buffer before
        // the bytes are read below.
        using (var writer = new Utf8JsonWriter(bytes, Readable))
        {
            writer.WriteStartObject();
            writer.WriteString("tenantId", settings.Tenant);
            writer.WriteString("clientId", settings.Client);
            writer.WriteString("lorvibexClientId", settings.LorvibexClient);
            writer.WriteString("accessGroupSid", accessGroup.Value);
            // Defaults are left out, so the file only carries false for requireUpnMatch and
            // autoUpdate.
            if (!settings.RequireUpnMatch)
                writer.WriteBoolean("requireUpnMatch", false);
            if (settings.Api is { } api)
                writer.WriteString("apiUrl", api.GetLeftPart(UriPartial.Authority));
            if (!settings.AutoUpdate)
                writer.WriteBoolean("autoUpdate", false);
            writer.WriteStartArray("shares");
            foreach (ShareArgument entry in settings.Shares)
            {
                writer.WriteStartObject();
                writer.WriteString("path", entry.Share.ToString());
                // A share without a known local folder gets no localPath field.
                if (localFolders.TryGetValue(entry.Share, out string? local))
                    writer.WriteString("localPath", local);
                if (entry.Writable)
                    writer.WriteBoolean("writable", true);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            // The DMS endpoints in command-line order, each with how the gateway signs in there.
            if (settings.DmsEndpoints.Count > 0)
            {
                writer.WriteStartArray("dmsEndpoints");
                foreach (DmsEndpoint endpoint in settings.DmsEndpoints)
                {
                    writer.WriteStartObject();
                    writer.WriteString("url", endpoint.Url);
                    writer.WriteString("auth", DmsEndpoint.Name(endpoint.Auth));
                    if (endpoint.Writable)
                        writer.WriteBoolean("writable", true);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        // The bytes carry no BOM, and the text ends with the platform's newline.
        return Encoding.UTF8.GetString(bytes.ToArray()) + Environment.NewLine;
    }
}
