namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain.Enums;

/// <summary>
/// Maps Ameriabank AMeL VPOS <c>PaymentType</c> integer codes.
/// None (0) is the default — a payment that does not bind a card; <see cref="BindingMainRest"/> (6) is the
/// card-binding payment.
/// </summary>
internal enum AmeriabankPaymentType
{
    /// <summary>No special binding flag; normal payment with no card storage (<c>0</c>).</summary>
    None = 0,

    /// <summary>Card will be stored as a binding for future one-stage charges (<c>6</c>).</summary>
    BindingMainRest = 6,
}
