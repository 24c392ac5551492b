namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// The H2H payload for a linked payment against a card binding; <see cref="CardHolderId"/> is what ties
/// the charge to that binding.
/// </summary>
internal sealed record AmeriabankBindingRequest(
    string CardHolderId,
    long OrderId,
    decimal Amount,
    string Currency,
    string BackUrl,
    string Description,
    string Opaque);
