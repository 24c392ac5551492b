using System.Globalization;
using Hostpanel.Sdk.Plugins.StoredCredentials;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// Recognition rules for Ameriabank card data: the common display metadata derived from a card, and the
/// decoding of the card's own expiry encoding, whose length says what it means.
/// </summary>
internal static class AmeriabankCards
{
    private const int LastDigits = 4;
    private const int ShortExpiryLength = 4;
    private const int LongExpiryLength = 6;
    private const int PartLength = 2;
    private const int YearLength = 4;
    private const int CenturyBase = 2000;

    /// <summary>The last four digits of the card PAN, or <see langword="null"/> when there are not four.</summary>
    public static string? Last4(string cardPan)
    {
        // A null PAN or one shorter than four characters gives null rather than throwing.
        if (cardPan is null || cardPan.Length < LastDigits)
        {
            return null;
        }

        var last = cardPan[^LastDigits..];
        // All four must be digits; a PAN whose tail holds any other character yields null.
        return last.All(char.IsAsciiDigit) ? last : null;
    }

    /// <summary>
    /// The expiry month and four-digit year of an Ameriabank expiry encoding: four digits mean MMYY,
    /// six mean YYYYMM. Anything else decodes to (0, 0).
    /// </summary>
    public static (int Month, int Year) Expiry(string expDate)
    {
        // An empty string passes the digit check and then falls to the default case, giving (0,
        // 0).
        if (expDate is null || !expDate.All(char.IsAsciiDigit))
        {
            return (0, 0);
        }

        int month;
        int year;
        switch (expDate.Length)
        {
            case ShortExpiryLength:
                month = int.Parse(expDate[..PartLength], CultureInfo.InvariantCulture);
                // Two-digit years are read as 20YY: "0927" gives (9, 2027).
                year = CenturyBase + int.Parse(expDate[PartLength..], CultureInfo.InvariantCulture);
                break;

            case LongExpiryLength:
                // "202709" gives (9, 2027).
                year = int.Parse(expDate[..YearLength], CultureInfo.InvariantCulture);
                month = int.Parse(expDate[YearLength..], CultureInfo.InvariantCulture);
                break;

            default:
                return (0, 0);
        }

        // Only the month is range-checked and the year is kept as decoded, so "1399" gives (0, 0)
        // while "0199" gives (1, 2099).
        return month is < 1 or > 12 ? (0, 0) : (month, year);
    }

    /// <summary>The saved-method display metadata for one Ameriabank card.</summary>
    public static SavedMethod ToSavedMethod(string cardHolderId, string? cardPan, string expDate)
    {
        var (month, year) = Expiry(expDate);
        // A null PAN becomes empty, so the saved method carries no last digits.
        return new SavedMethod(cardHolderId, null, Last4(cardPan ?? string.Empty), month, year, true);
    }
}
