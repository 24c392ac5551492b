using System.Globalization;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Json;

/// <summary>Small, case-insensitive readers for VPOS JSON answers.</summary>
/// <remarks>Lookups ignore case and never throw.</remarks>
internal static class AmeriabankJson
{
    /// <summary>Finds a top-level property by case-insensitive name, returning false when absent or when root is not an object.</summary>
    public static bool TryFind(JsonElement root, string name, out JsonElement value)
    {
        // A root that is not an object, including default, yields false rather than throwing.
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty prop in root.EnumerateObject())
            {
                // When names differ only by case, the first match in document order wins.
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>Returns a non-blank string or number property as text, or null.</summary>
    public static string? GetString(JsonElement root, string name)
    {
        if (!TryFind(root, name, out JsonElement value)) return null;

        // Numbers keep their raw text, so 1 and "1" read alike. Booleans, objects, arrays and null
        // give null.
        string? text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
        // Blank strings are treated as absent.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>Returns a numeric (invariant) string property as an int or null.</summary>
    public static int? GetInt(JsonElement root, string name)
    {
        string? text = GetString(root, name);
        // Text such as "1.0" or a value beyond int range gives null, never an exception. A sign
        // and surrounding whitespace are accepted.
        return text is not null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : null;
    }

    /// <summary>Returns a numeric (invariant) string property as a decimal or null.</summary>
    public static decimal? GetDecimal(JsonElement root, string name)
    {
        string? text = GetString(root, name);
        // NumberStyles.Number accepts a sign, a decimal point and thousands separators, so
        // "1,000.50" gives 1000.50. Exponents are rejected, so "1e3" gives null.
        return text is not null && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n) ? n : null;
    }
}
