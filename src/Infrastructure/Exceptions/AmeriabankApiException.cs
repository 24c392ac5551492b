using Renrelia.Hostpanel.Plugins.Ameriabank.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Exceptions;

/// <summary>Any gateway/transport/protocol fault, classified so the caller can map it to a friendly failure.</summary>
internal sealed class AmeriabankApiException : Exception
{
    /// <summary>Creates the exception.</summary>
    /// <param name="kind">Classified failure.</param>
    /// <param name="message">Message.</param>
    /// <param name="gatewayCode">Gateway <c>ResponseCode</c> when from the body.</param>
    /// <param name="innerException">Optional inner exception.</param>
    public AmeriabankApiException(AmeriabankFailureKind kind, string message, string? gatewayCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        // GatewayCode stays null for transport and credential faults; it is set only when the
        // answer body carried a code.
        Kind = kind;
        GatewayCode = gatewayCode;
    }

    /// <summary>Classified failure.</summary>
    public AmeriabankFailureKind Kind { get; }

    /// <summary>Gateway code from the body, if any.</summary>
    public string? GatewayCode { get; }
}
