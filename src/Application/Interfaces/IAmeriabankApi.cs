using Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Application.Interfaces;

/// <summary>
/// The Ameriabank VPOS operations the plugin needs, one member per operation.
/// </summary>
/// <remarks>
/// A refusal by the gateway surfaces as an <c>AmeriabankApiException</c> unless a member says otherwise.
/// </remarks>
internal interface IAmeriabankApi
{
    /// <summary>
    /// Registers a payment with the gateway (<c>InitPayment</c>).
    /// </summary>
    /// <param name="request">The payment to register.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>The gateway's payment number.</returns>
    Task<string> InitPaymentAsync(AmeriabankInitRequest request, CancellationToken ct);

    /// <summary>
    /// Reads what the gateway knows of a payment (<c>GetPaymentDetails</c>).
    /// </summary>
    /// <param name="paymentId">The gateway's payment number.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>The payment's details as the gateway answered them.</returns>
    Task<AmeriabankPaymentDetails> GetPaymentDetailsAsync(string paymentId, CancellationToken ct);

    /// <summary>
    /// Finds the payment an order identifier names (<c>GetPaymentId</c>).
    /// </summary>
    /// <param name="orderId">The merchant's order identifier.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>The gateway's payment number, or <see langword="null"/> when the gateway holds no payment for the order.</returns>
    Task<string?> FindPaymentIdAsync(long orderId, CancellationToken ct);

    /// <summary>
    /// Lists the merchant's card bindings (<c>GetBindings</c>).
    /// </summary>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>Every binding the gateway reports, active or not.</returns>
    Task<IReadOnlyList<AmeriabankBinding>> GetBindingsAsync(CancellationToken ct);

    /// <summary>
    /// Makes a card holder's binding inactive (<c>DeactivateBinding</c>).
    /// </summary>
    /// <param name="cardHolderId">The card holder whose binding is removed.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>Completes once the gateway has accepted the change.</returns>
    Task DeactivateBindingAsync(string cardHolderId, CancellationToken ct);

    /// <summary>
    /// Charges a bound card (<c>MakeBindingPayment</c>).
    /// </summary>
    /// <param name="request">The charge and the card holder whose binding pays it.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>The gateway's answer; a refusal is handed back in it rather than thrown.</returns>
    Task<AmeriabankBindingAnswer> MakeBindingPaymentAsync(AmeriabankBindingRequest request, CancellationToken ct);

    /// <summary>
    /// Returns part or all of a deposited payment (<c>RefundPayment</c>).
    /// </summary>
    /// <param name="paymentId">The gateway's payment number.</param>
    /// <param name="amount">The amount to return, in the currency's major units.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>Completes once the gateway has accepted the refund.</returns>
    Task RefundPaymentAsync(string paymentId, decimal amount, CancellationToken ct);

    /// <summary>
    /// Reverses a payment that is not yet paid (<c>CancelPayment</c>).
    /// </summary>
    /// <param name="paymentId">The gateway's payment number.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>Completes once the gateway has accepted the cancellation.</returns>
    Task CancelPaymentAsync(string paymentId, CancellationToken ct);
}
