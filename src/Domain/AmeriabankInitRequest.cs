namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// The data the InitPayment handshake needs from a panel order. <see cref="CardHolderId"/> is set when the
/// order should be payable against a saved card, and <see cref="TimeoutSeconds"/> overrides the default
/// session lifetime.
/// </summary>
internal sealed record AmeriabankInitRequest(
    long OrderId,
    decimal Amount,
    string Currency,
    string BackUrl,
    string Description,
    string Opaque,
    string? CardHolderId = null,
    int? TimeoutSeconds = null);
