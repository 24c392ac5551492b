using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// Deterministic mapping from the ids the SDK hands a provider to Ameriabank's numeric order ids.
/// </summary>
/// <remarks>
/// Order numbers map to the invoice id followed by the seconds digits. Idempotency keys carry no order
/// context, so they are folded into a stable number that reproduces across retries.
/// </remarks>
internal static class AmeriabankOrderIds
{
    /// <summary>The prefix of every order number.</summary>
    public const string Prefix = "INV";

    /// <summary>The separator between the invoice id and the order-stage seconds.</summary>
    public const char Separator = '-';

    /// <summary>The number of seconds digits at the end of an order number.</summary>
    public const int SecondsDigits = 10;

    /// <summary>The widest invoice id accepted in an order number.</summary>
    public const int MaxInvoiceDigits = 8;

    /// <summary>
    /// A remainder below 10^18 plus one still fits in a long, whose maximum is about 9.22 × 10^18,
    /// and is never zero or negative.
    /// </summary>
    private const ulong IdempotencyModulus = 1_000_000_000_000_000_000UL;

    /// <summary>
    /// The Ameriabank order id for an order number, validated against the format it is parsed with: a
    /// number not in that format has no Ameriabank counterpart.
    /// </summary>
    public static long FromOrderNumber(string orderNumber)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(orderNumber);
        var malformed = new ArgumentException(
            $"The order number is not in the format {Prefix}<invoiceId>{Separator}<{SecondsDigits} digit second>, so it cannot be mapped to an Ameriabank OrderID.",
            nameof(orderNumber));
        // The prefix match is case-sensitive, so "inv12-…" is refused.
        if (!orderNumber.StartsWith(Prefix, StringComparison.Ordinal))
        {
            throw malformed;
        }

        // Only the first separator splits; any later '-' stays in the seconds part and fails the
        // digit check.
        var separator = orderNumber.IndexOf(Separator, StringComparison.Ordinal);
        if (separator < 0)
        {
            throw malformed;
        }

        var invoice = orderNumber[Prefix.Length..separator];
        var seconds = orderNumber[(separator + 1)..];
        // A leading zero is refused because "INV01-…" and "INV1-…" would parse to the same id. At
        // most 8 + 10 digits cannot overflow a long.
        var plausibleInvoice = invoice.Length is > 0 and <= MaxInvoiceDigits
            && invoice.All(char.IsAsciiDigit)
            && invoice[0] != '0';
        var plausibleSeconds = seconds.Length == SecondsDigits && seconds.All(char.IsAsciiDigit);
        if (!plausibleInvoice || !plausibleSeconds)
        {
            throw malformed;
        }

        // "INV42-1700000000" gives 421700000000.
        return long.Parse(invoice + seconds, NumberStyles.None, CultureInfo.InvariantCulture);
    }

    /// <summary>A stable, positive Ameriabank order id for an idempotency key.</summary>
    public static long FromIdempotencyKey(string idempotencyKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        // The first eight hash bytes, read big-endian, fix the number, so one key always yields
        // one id; distinct keys can still collide.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(idempotencyKey));
        return (long)(BinaryPrimitives.ReadUInt64BigEndian(hash) % IdempotencyModulus) + 1;
    }
}
