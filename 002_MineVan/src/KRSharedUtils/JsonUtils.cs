using System.Text.Json;

namespace KRSharedUtils;

/// <summary>
/// System.Text.Json with its default options: property names are matched case-sensitively, as the
/// models name them with [JsonPropertyName].
/// </summary>
public static class JsonUtils
{
    public static string Serialize<T>(T value)
    {
        return JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// Serializes by the value's runtime type; returns "" instead of throwing.
    /// </summary>
    public static string SafeSerialize(object? value)
    {
        try
        {
            return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object));
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Throws on malformed JSON; returns null for the JSON literal null.
    /// </summary>
    public static T? Deserialize<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json);
    }

    /// <summary>
    /// Returns null for empty or malformed JSON instead of throwing.
    /// </summary>
    public static T? SafeDeserialize<T>(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (Exception)
        {
            return default;
        }
    }

    /// <summary>
    /// Turns a JSON element into plain values: an object into Dictionary&lt;string, object&gt;, an array
    /// into List&lt;object&gt;, a number into long (or double when it has a fraction), and so on.
    /// </summary>
    public static object ConvertJsonToObject(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var dict = new Dictionary<string, object>();
                foreach (var property in element.EnumerateObject())
                {
                    dict[property.Name] = ConvertJsonToObject(property.Value);
                }
                return dict;
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(ConvertJsonToObject).ToList();
            case JsonValueKind.String:
                return element.GetString()!;
            case JsonValueKind.Number:
                return element.TryGetInt64(out var l) ? l : element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null!;
        }
    }
}
