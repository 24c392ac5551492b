namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// The parsed outcome of an Ameriabank H2H card-binding call: <see cref="PaymentId"/> is the Ameriabank
/// payment identifier, <see cref="ResponseCode"/> the bank's response code, and
/// <see cref="RequiresAuthentication"/> whether the cardholder still has to authenticate.
/// </summary>
internal sealed record AmeriabankBindingAnswer(string PaymentId, string ResponseCode, bool RequiresAuthentication);
