// Part of the stand-in for the outside web services (Deliverect API and vendor cloud): reading
// what the callers send.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OutsideServicesStandIn;

public static class RequestReading
{
    private static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The JSON object in the body, property names matched without regard to case; null when the body is no JSON object.</summary>
    public static async Task<JsonObject?> ReadJsonObjectAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body, CaseInsensitive) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string? Str(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out string? s) ? s : node is JsonValue ? node.ToJsonString() : null;

    public static long? Long(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue(out long l)) return l;
        return v.TryGetValue(out string? s) && long.TryParse(s, out l) ? l : null;
    }

    public static bool? Bool(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue(out bool b)) return b;
        return v.TryGetValue(out string? s) && bool.TryParse(s, out b) ? b : null;
    }

    public static DateTime? UtcTime(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t : null;

    public static long? QueryLong(HttpRequest request, string name) =>
        long.TryParse(request.Query[name].ToString(), out var l) ? l : null;

    public static IResult Problem(int status, string code, string description) =>
        Results.Json(new { Code = code, Description = description }, statusCode: status);
}
