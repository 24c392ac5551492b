// Stand-in for the host's SDK (Hostpanel.Sdk), which cannot be had here: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Where a payment stands, in the host's terms.</summary>
public enum GatewayPaymentState
{
    /// <summary>Not settled yet, or not known to be.</summary>
    Pending,

    /// <summary>The money has been taken.</summary>
    Paid,

    /// <summary>The payment did not go through, or was returned.</summary>
    Failed,

    /// <summary>The payment was called off before it was paid.</summary>
    Cancelled,
}

/// <summary>What became of a charge of a stored card.</summary>
public enum StoredChargeOutcome
{
    /// <summary>The card was charged.</summary>
    Succeeded,

    /// <summary>The charge was refused.</summary>
    Failed,

    /// <summary>The charge is not settled yet.</summary>
    Pending,

    /// <summary>The payer must authenticate the charge at the action address.</summary>
    NeedsPayerAuthentication,
}

/// <summary>What became of an attempt to cancel a payment.</summary>
public enum PaymentCancelOutcome
{
    /// <summary>The payment was reversed now.</summary>
    Reversed,

    /// <summary>The payment had been reversed before.</summary>
    AlreadyReversed,

    /// <summary>The payment has ended otherwise; there is nothing left to cancel.</summary>
    AlreadyCompleted,
}

/// <summary>Why an outbound call through <c>PluginHttp</c> failed.</summary>
public enum PluginHttpFault
{
    /// <summary>The answer came from another host than the one asked.</summary>
    RedirectRefused,

    /// <summary>The answer's body was larger than the caller allows.</summary>
    ResponseTooLarge,

    /// <summary>Sending or reading took longer than the caller allows.</summary>
    Timeout,

    /// <summary>The connection failed or the answer broke the protocol.</summary>
    TransportFailure,
}
