namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// The H2H payload for binding a card to a cardholder platform entry.
/// </summary>
internal sealed record AmeriabankBinding(string CardHolderId, string CardPan, string ExpDate, bool IsActive);
