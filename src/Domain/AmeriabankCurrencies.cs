using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// ISO 4217 currency conversion for the Ameriabank H2H service, which takes numeric currency codes
/// (<c>Currency=051</c>). Either a numeric or an alphabetic code (<c>AMD</c>) is accepted.
/// </summary>
internal static class AmeriabankCurrencies
{
    /// <summary>The supported currencies, numeric code to alphabetic code.</summary>
    private static readonly Dictionary<string, string> NumericToAlpha = new(StringComparer.Ordinal)
    {
        ["051"] = "AMD",
        ["840"] = "USD",
        ["978"] = "EUR",
        ["643"] = "RUB",
    };

    /// <summary>The default currency: Armenian dram.</summary>
    public const string DefaultNumeric = "051";

    /// <summary>The ISO 4217 numeric code for <paramref name="value"/>, or <see langword="null"/> when it is not a supported currency.</summary>
    public static string? ToNumeric(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var candidate = value.Trim();
        // NumberStyles.None admits only digits, so signs and separators fall through to the
        // alphabetic lookup and end as null. Reformatting to three digits makes "51", "051" and
        // "0051" all give "051".
        if (int.TryParse(candidate, NumberStyles.None, CultureInfo.InvariantCulture, out var numeric))
        {
            var key = numeric.ToString("000", CultureInfo.InvariantCulture);
            return NumericToAlpha.ContainsKey(key) ? key : null;
        }

        // Alphabetic codes match case-insensitively: "usd" gives "840".
        foreach (var (code, alpha) in NumericToAlpha)
        {
            if (string.Equals(alpha, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return code;
            }
        }

        return null;
    }
}
