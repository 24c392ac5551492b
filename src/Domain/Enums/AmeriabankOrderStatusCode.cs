namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain.Enums;

/// <summary>
/// Maps Ameriabank AMeL VPOS <c>OrderStatus</c> numeric codes to their names.
/// <see cref="Deposited"/> (2) is success for one-stage, captured payments; <see cref="PreAuthorized"/> (1) is success for two-stage.
/// </summary>
internal enum AmeriabankOrderStatusCode
{
    /// <summary>Order registered but not yet paid (<c>0</c>).</summary>
    Registered = 0,

    /// <summary>Order pre-authorized; the bank has held the funds but not captured them (<c>1</c>).</summary>
    PreAuthorized = 1,

    /// <summary>Order closed as paid — funds fully deposited (<c>2</c>).</summary>
    Deposited = 2,

    /// <summary>Order reversed / cancelled; cancel releases a pre-authorized payment (<c>3</c>).</summary>
    Reversed = 3,

    /// <summary>Order refunded after the closed payment was deposited (<c>4</c>).</summary>
    Refunded = 4,

    /// <summary>Authentication initiated — the bank is awaiting the 3DS challenge (<c>5</c>).</summary>
    AuthenticationInitiated = 5,

    /// <summary>Order declined by the bank or by the 3DS authentication step (<c>6</c>).</summary>
    Declined = 6,
}
