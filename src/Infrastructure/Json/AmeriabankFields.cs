namespace Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Json;

/// <summary>
/// Holds the JSON wire field name constants used in Ameriabank AMeL VPOS request and response bodies.
/// These must match the exact JSON keys the gateway expects and returns.
/// </summary>
internal static class AmeriabankFields
{
    /// <summary>The JSON field name for the Ameriabank VPOS client identifier (<c>"ClientID"</c>).</summary>
    public const string ClientId = "ClientID";

    /// <summary>The JSON field name for the Ameriabank VPOS API username (<c>"Username"</c>).</summary>
    public const string Username = "Username";

    /// <summary>The JSON field name for the Ameriabank VPOS API password (<c>"Password"</c>).</summary>
    public const string Password = "Password";

    /// <summary>The JSON field name for the merchant order identifier (<c>"OrderID"</c>).</summary>
    public const string OrderId = "OrderID";

    /// <summary>The JSON field name for the nominal transaction amount (<c>"Amount"</c>).</summary>
    public const string Amount = "Amount";

    /// <summary>The JSON field name for the settlement currency code (<c>"Currency"</c>).</summary>
    public const string Currency = "Currency";

    /// <summary>The JSON field name for the payer post-payment return URL (<c>"BackURL"</c>).</summary>
    public const string BackUrl = "BackURL";

    /// <summary>The JSON field name for the payment service type (<c>"PaymentServiceType"</c>).</summary>
    public const string PaymentServiceType = "PaymentServiceType";

    /// <summary>The JSON field name for the page timeout value (<c>"Timeout"</c>).</summary>
    public const string Timeout = "Timeout";

    /// <summary>The JSON field name for the payment description (<c>"Description"</c>).</summary>
    public const string Description = "Description";

    /// <summary>The JSON field name for the optional opaque metadata blob (<c>"Opaque"</c>).</summary>
    public const string Opaque = "Opaque";

    /// <summary>The JSON field name for the gateway-assigned payment identifier (<c>"PaymentID"</c>).</summary>
    public const string PaymentId = "PaymentID";

    /// <summary>The JSON field name for the gateway response code (<c>"ResponseCode"</c>).</summary>
    public const string ResponseCode = "ResponseCode";

    /// <summary>The JSON field name for the numeric order status code (<c>"OrderStatus"</c>).</summary>
    public const string OrderStatus = "OrderStatus";

    /// <summary>The JSON field name for the payment state label (<c>"PaymentState"</c>).</summary>
    public const string PaymentState = "PaymentState";

    /// <summary>The JSON field name for the approved amount (<c>"ApprovedAmount"</c>), the captured amount on a paid two-stage order.</summary>
    public const string ApprovedAmount = "ApprovedAmount";

    /// <summary>The JSON field name for the captured amount (<c>"DepositedAmount"</c>), present only on closed (paid) orders.</summary>
    public const string DepositedAmount = "DepositedAmount";

    /// <summary>The JSON field name for the refunded amount (<c>"RefundedAmount"</c>), present only on refunded orders.</summary>
    public const string RefundedAmount = "RefundedAmount";

    /// <summary>The JSON field name for the retrieval reference number (<c>"rrn"</c>).</summary>
    public const string Rrn = "rrn";

    /// <summary>The JSON field name for the card approval code (<c>"ApprovalCode"</c>).</summary>
    public const string ApprovalCode = "ApprovalCode";

    /// <summary>The JSON field name for the cardholder identifier (<c>"CardHolderID"</c>). Required when <c>PaymentType=6</c> (card binding).</summary>
    public const string CardHolderId = "CardHolderID";

    /// <summary>The JSON field name for the payment type (<c>"PaymentType"</c>). <c>0</c> = none, <c>6</c> = card binding.</summary>
    public const string PaymentType = "PaymentType";

    /// <summary>The JSON field name for the card number (<c>"CardNumber"</c>).</summary>
    public const string CardNumber = "CardNumber";

    /// <summary>The JSON field name for the card expiry (<c>"ExpDate"</c>).</summary>
    public const string ExpDate = "ExpDate";

    /// <summary>The JSON field name for the binding identifier (<c>"BindingID"</c>).</summary>
    public const string BindingId = "BindingID";

    /// <summary>The JSON field name for the 3DS challenge URL (<c>"AcsUrl"</c>).</summary>
    public const string AcsUrl = "AcsUrl";

    /// <summary>The JSON field name for the card bindings list (<c>"CardBindingFileds"</c>) in a GetBindings response — the gateway's own spelling, kept on the wire.</summary>
    public const string CardBindings = "CardBindingFileds";

    /// <summary>The JSON field name for one binding's masked primary account number (<c>"CardPan"</c>).</summary>
    public const string CardPan = "CardPan";

    /// <summary>The JSON field name for one binding's activity flag (<c>"IsAvtive"</c>) — the gateway's own spelling, kept on the wire.</summary>
    public const string IsActive = "IsAvtive";
}
