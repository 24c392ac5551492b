namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// One parsed answer to Ameriabank's <c>getPaymentDetails</c>.
/// </summary>
internal sealed record AmeriabankPaymentDetails(
    string? ResponseCode,
    int? OrderStatus,
    string? PaymentState,
    decimal? Amount,
    decimal? ApprovedAmount,
    decimal? DepositedAmount,
    string? Currency,
    string? Rrn,
    string? ApprovalCode,
    decimal? RefundedAmount = null,
    string? CardNumber = null,
    string? ExpDate = null,
    string? CardHolderId = null,
    string? BindingId = null);
