namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// Holds the Ameriabank AMeL VPOS operation name constants.
/// </summary>
internal static class AmeriabankOperations
{
    /// <summary>The VPOS operation name for creating a new card payment (<c>InitPayment</c>).</summary>
    public const string InitPayment = "InitPayment";

    /// <summary>The VPOS operation name for reading payment details (<c>GetPaymentDetails</c>).</summary>
    public const string GetPaymentDetails = "GetPaymentDetails";

    /// <summary>The VPOS operation name for refunding a payment (<c>RefundPayment</c>).</summary>
    public const string RefundPayment = "RefundPayment";

    /// <summary>The VPOS operation name for cancelling a pre-authorized payment (<c>CancelPayment</c>).</summary>
    public const string CancelPayment = "CancelPayment";

    /// <summary>
    /// The VPOS operation name for reading the payment id an order identifier names (<c>GetPaymentId</c>).
    /// </summary>
    public const string GetPaymentId = "GetPaymentId";

    /// <summary>The VPOS operation name for listing card bindings (<c>GetBindings</c>).</summary>
    public const string GetBindings = "GetBindings";

    /// <summary>The VPOS operation name for removing a card binding (<c>DeactivateBinding</c>).</summary>
    public const string DeactivateBinding = "DeactivateBinding";

    /// <summary>
    /// The VPOS operation name for a charge against a listed card binding (<c>MakeBindingPayment</c>).
    /// </summary>
    public const string MakeBindingPayment = "MakeBindingPayment";
}
