using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
///     Conversions between integer minor units and the decimal amounts in which the gateway accounts.
/// </summary>
internal static class AmeriabankAmounts
{
    /// <summary>
    ///     Converts an integer minor-unit amount to the gateway's decimal amount for the currency.
    /// </summary>
    public static decimal ToMajor(long amountMinor, string currency) =>
        decimal.Parse(PluginMoney.ToDecimalText(amountMinor, currency), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    ///     Converts a gateway decimal into integer minor units; <see langword="null" /> when the amount cannot be
    ///     expressed in the currency's minor units.
    /// </summary>
    public static long? ToMinor(decimal amountMajor, string currency)
    {
        // Only FormatException and OverflowException become null; any other exception from the
        // money helper propagates.
        try
        {
            // Decimal keeps its scale, so 12.50m is passed as the text "12.50", not "12.5".
            return PluginMoney.ToMinorUnits(amountMajor.ToString(System.Globalization.CultureInfo.InvariantCulture), currency);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            return null;
        }
    }
}
