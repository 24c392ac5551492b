// Stand-in for the host's SDK (Hostpanel.Sdk), which cannot be had here: only what the plug-in calls.
using System.Globalization;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>
/// Exact conversions between integer minor units and invariant decimal text, by the currency's number
/// of minor digits.
/// </summary>
public static class PluginMoney
{
    /// <summary>ISO 4217 currencies known here: numeric code and minor digits.</summary>
    private static readonly (string Numeric, int Digits)[] Currencies =
    [
        ("051", 2),
        ("643", 2),
        ("840", 2),
        ("978", 2),
    ];

    /// <summary>
    /// Writes minor units as invariant decimal text with the currency's minor digits: 150000 in "051" is "1500.00".
    /// </summary>
    /// <exception cref="ArgumentException">The currency is not known.</exception>
    public static string ToDecimalText(long amountMinor, string currency)
    {
        var digits = MinorDigits(currency);
        return (amountMinor / Scale(digits)).ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads invariant decimal text as minor units of the currency.
    /// </summary>
    /// <exception cref="ArgumentException">The currency is not known.</exception>
    /// <exception cref="FormatException">The text is not a number, or not exact to the minor unit.</exception>
    /// <exception cref="OverflowException">The amount does not fit in a <see cref="long"/>.</exception>
    public static long ToMinorUnits(string text, string currency)
    {
        var digits = MinorDigits(currency);
        var amount = decimal.Parse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        var minor = amount * Scale(digits);
        if (minor != decimal.Truncate(minor))
        {
            throw new FormatException($"'{text}' is not exact to the minor unit of {currency}.");
        }

        // The explicit conversion throws OverflowException past the range of long.
        return (long)minor;
    }

    private static decimal Scale(int digits) => (decimal)Math.Pow(10, digits);

    private static int MinorDigits(string currency)
    {
        foreach (var (numeric, digits) in Currencies)
        {
            if (currency == numeric)
            {
                return digits;
            }
        }

        throw new ArgumentException($"Unknown currency '{currency}'.", nameof(currency));
    }
}
