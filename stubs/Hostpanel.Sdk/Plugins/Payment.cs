// Stand-in for the host's SDK (Hostpanel.Sdk), which cannot be had here: only what the plug-in and the example call.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>
/// A payment the host asks a gateway to open.
/// </summary>
public sealed record PaymentInstruction
{
    /// <summary>The host's order number.</summary>
    public required string OrderNumber { get; init; }

    /// <summary>The amount, in the currency's minor units.</summary>
    public required long AmountMinor { get; init; }

    /// <summary>Where the customer is sent back to after paying.</summary>
    public required string ReturnUrl { get; init; }

    /// <summary>What is paid for, as the customer sees it.</summary>
    public string? Description { get; init; }

    /// <summary>The customer's language, an ISO 639-1 code.</summary>
    public string? Language { get; init; }

    /// <summary>Whether the card is to be saved for later charges.</summary>
    public bool SavePaymentMethod { get; init; }

    /// <summary>The customer the card is saved for.</summary>
    public string? CustomerRef { get; init; }

    /// <summary>When the invoice stops being payable.</summary>
    public DateTimeOffset? DueAt { get; init; }
}

/// <summary>An opened payment: the gateway's reference for it and the page it is paid on.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

/// <summary>Where a payment stands, with the money and card where it is paid.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId,
    string Raw,
    long? AmountMinor,
    string? Currency,
    SavedMethod? Card);

/// <summary>A refund the host asks for once, with what it has refunded of the payment before.</summary>
public sealed record RefundInstruction(string RefundId, string GatewayOrderId, long AmountMinor, long AlreadyRefundedMinor);

/// <summary>What became of an attempt to cancel a payment.</summary>
public sealed record PaymentCancelResult(PaymentCancelOutcome Outcome, string? Reference);

/// <summary>A gateway that takes payments on its own page.</summary>
public interface IPaymentPlugin
{
    /// <summary>The ISO 4217 numeric code of the currency the account takes.</summary>
    string CurrencyCode { get; }

    /// <summary>Opens a payment and names the page it is paid on.</summary>
    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    /// <summary>Reports where a payment stands.</summary>
    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    /// <summary>Returns part or all of a payment.</summary>
    Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct);

    /// <summary>Returns part or all of a payment once, however often it is asked.</summary>
    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

/// <summary>A gateway that can call off a payment.</summary>
public interface IPaymentCancelPlugin
{
    /// <summary>Cancels a payment.</summary>
    Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct);
}
