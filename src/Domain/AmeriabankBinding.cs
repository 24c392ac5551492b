namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// One card binding as Ameriabank's <c>GetBindings</c> lists it.
/// </summary>
internal sealed record AmeriabankBinding(string CardHolderId, string CardPan, string ExpDate, bool IsActive);
