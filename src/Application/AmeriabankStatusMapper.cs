using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Application;

/// <summary>
/// Maps Ameriabank payment details to the SDK's gateway payment status.
///
/// A payment is "paid" only when the order is deposited (<c>OrderStatus</c> 2) AND the bank's
/// response code is OK (<c>00</c>). A deposited payment whose amount or currency can't be read is
/// held as <see cref="GatewayPaymentState.Pending"/>.
/// </summary>
internal sealed class AmeriabankStatusMapper
{
    /// <summary>
    /// These reasons go only to the warning log and never into the returned status, so their
    /// wording can change without affecting callers.
    /// </summary>
    private const string CurrencyUnknown = "the deposited currency is missing or unknown";
    private const string AmountNotPositive = "the deposited amount is missing, not positive or not exact to the minor unit";

    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="AmeriabankStatusMapper"/> class
    /// using a logger from the DI framework.
    /// </summary>
    /// <param name="logger">The DI-supplied logger instance.</param>
    public AmeriabankStatusMapper(ILogger logger)
    {
        _logger = logger;
    }

    public GatewayPaymentStatus Map(AmeriabankPaymentDetails details, string paymentId)
    {
        // A null OrderStatus is written as "none", so the raw text always carries both keys. The
        // invariant culture keeps the digits independent of the server locale.
        var rawOrderStatus = details.OrderStatus?.ToString(CultureInfo.InvariantCulture) ?? "none";
        // For example, status 2 with code "00" gives "orderStatus:2;responseCode:00". It is
        // returned as the raw text on every outcome.
        var raw = "orderStatus:" + rawOrderStatus + ";responseCode:" + (details.ResponseCode ?? "none");

        // Casting a null status gives a null enum, which matches no case. Null, PreAuthorized,
        // AuthenticationInitiated and unlisted codes all fall to default.
        switch ((AmeriabankOrderStatusCode?)details.OrderStatus)
        {
            // OrderStatus and ResponseCode are separate facts — a closed order can carry a decline.
            case AmeriabankOrderStatusCode.Deposited when details.ResponseCode == AmeriabankResponseCodes.OperationSuccess:
                // This guarded case must stay above the plain Deposited case; swapping them would
                // send every deposited order to pending.
                return MapPaidStatus(details, raw, paymentId);
            case AmeriabankOrderStatusCode.Deposited:
                _logger.LogWarning(
                    "Ameriabank payment {PaymentId} is deposited but the response code is {Code}; treated as pending",
                    paymentId, details.ResponseCode);
                return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, raw, null, null, null);
            // A reversed order is the cancelled outcome.
            case AmeriabankOrderStatusCode.Reversed:
                return new GatewayPaymentStatus(GatewayPaymentState.Cancelled, null, raw, null, null, null);
            // Refunded and declined orders are failed.
            case AmeriabankOrderStatusCode.Refunded:
            case AmeriabankOrderStatusCode.Declined:
                return new GatewayPaymentStatus(GatewayPaymentState.Failed, null, raw, null, null, null);
            default:
                // A pre-authorized order is not counted as paid here, even though the enum calls
                // it two-stage success.
                return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, raw, null, null, null);
        }
    }

    private GatewayPaymentStatus MapPaidStatus(AmeriabankPaymentDetails details, string raw, string paymentId)
    {
        // The currency is resolved first because the minor-unit conversion of the amount takes the
        // numeric code.
        var isoCode = AmeriabankCurrencies.ToNumeric(details.Currency);
        if (isoCode is null)
        {
            return Hold(raw, paymentId, CurrencyUnknown);
        }

        var amountMinor = CapturedAmountMinor(details, isoCode);
        // A zero, negative or unconvertible amount holds the payment rather than reporting it paid
        // with no money attached.
        if (amountMinor is null or <= 0)
        {
            return Hold(raw, paymentId, AmountNotPositive);
        }

        // A card is attached only when both the holder and binding ids are present. It is keyed by
        // the holder id, the same value method refs are compared against.
        var card = details.CardHolderId is not null && details.BindingId is not null
            ? AmeriabankCards.ToSavedMethod(details.CardHolderId, details.CardNumber, details.ExpDate)
            : null;
        // The transaction id falls back from rrn to approval code to payment id, so a paid status
        // always has one.
        return new GatewayPaymentStatus(
            GatewayPaymentState.Paid,
            details.Rrn ?? details.ApprovalCode ?? paymentId,
            raw,
            amountMinor,
            isoCode,
            card);
    }

    private GatewayPaymentStatus Hold(
        string raw,
        string paymentId,
        string reason)
    {
        _logger.LogWarning(
            "Ameriabank payment {PaymentId} is deposited but is held as pending: {Reason}",
            paymentId, reason);
        return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, raw, null, null, null);
    }

    // DepositedAmount when the order was closed, ApprovedAmount when it is two-stage; null when
    // neither is positive (the caller then treats the money as unknown).
    private static long? CapturedAmountMinor(AmeriabankPaymentDetails details, string currency)
    {
        // DepositedAmount wins when both are positive. Zero or null in both gives null.
        var capturedAmount = details.DepositedAmount is > 0 ? details.DepositedAmount
            : details.ApprovedAmount is > 0 ? details.ApprovedAmount
            : null;
        return capturedAmount is null ? null : AmeriabankAmounts.ToMinor(capturedAmount.Value, currency);
    }
}
