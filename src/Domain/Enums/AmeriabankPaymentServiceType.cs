namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain.Enums;

/// <summary>
/// Maps Ameriabank AMeL VPOS <c>PaymentServiceType</c> integer codes.
/// Only <see cref="OneStage"/> is defined.
/// </summary>
internal enum AmeriabankPaymentServiceType
{
    /// <summary>Direct one-stage settlement — funds captured immediately on payment (<c>1</c>).</summary>
    OneStage = 1,
}
