/*
 * Builds the POST body for a DMS action. With no file it is a URL-encoded form: cmisaction first,
 * then the caller's fields in order. With a file it is multipart/form-data: the same fields as
 * UTF-8 text parts, then the file last under the "content" name. Double quotes in part names and
 * filenames become %22, so a"b is sent as a%22b.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Lanromex;

internal static class DmsForm
{
    public const string ContentField = "content";

    public static HttpContent Body(string action, IReadOnlyList<FormField> form, DmsFile? file)
    {
        if (file is null)
        {
            var fields = new List<KeyValuePair<string, string>> { new("cmisaction", action) };
            fields.AddRange(form.Select(field => KeyValuePair.Create(field.Name, field.Value)));
            return new FormUrlEncodedContent(fields);
        }

        var parts = new MultipartContent("form-data") { HeaderEncodingSelector = (_, _) => Encoding.UTF8 };
        parts.Add(Field("cmisaction", action));
        foreach (var field in form)
        {
            parts.Add(Field(field.Name, field.Value));
        }

        var content = new StreamContent(file.Bytes.Content);
        content.Headers.TryAddWithoutValidation("Content-Disposition", $"form-data; name=\"{ContentField}\"; filename=\"{Quoted(file.Name)}\"");
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(file.MimeType);
        // An explicit part length lets the multipart body report its total length instead of being
        // sent chunked.
        content.Headers.ContentLength = file.Bytes.Length;
        parts.Add(content);
        return parts;
    }

    private static ByteArrayContent Field(string name, string value)
    {
        var part = new ByteArrayContent(Encoding.UTF8.GetBytes(value));
        part.Headers.TryAddWithoutValidation("Content-Disposition", $"form-data; name=\"{Quoted(name)}\"");
        return part;
    }

    private static string Quoted(string name) => name.Replace("\"", "%22", StringComparison.Ordinal);
}
