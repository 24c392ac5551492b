namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// Holds Ameriabank AMeL VPOS response code constants used during HPP generation and card operations.
/// </summary>
internal static class AmeriabankResponseCodes
{
    /// <summary>The <c>ResponseCode</c> value returned for a successful INIT_PAYMENT request (<c>1</c>).</summary>
    public const int InitPaymentSuccess = 1;

    /// <summary>The string <c>ResponseCode</c> value returned for a successful admin operation (<c>"00"</c>).</summary>
    public const string OperationSuccess = "00";

    /// <summary>
    /// The string <c>ResponseCode</c> value Ameriabank returns for an order identifier it holds no
    /// payment for (<c>"12"</c>).
    /// </summary>
    public const string OrderNotFound = "12";
}
