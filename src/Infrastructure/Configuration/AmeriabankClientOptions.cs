using System.Text;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Configuration;

/// <summary>
///     Ameriabank settings this plugin process was started with.
/// </summary>
/// <remarks>
///     The password is left out of the record's printed form.
/// </remarks>
/// <param name="BaseUrl">The gateway API root.</param>
/// <param name="ClientId">The merchant's client identifier.</param>
/// <param name="UserName">The gateway username.</param>
/// <param name="Password">The gateway password.</param>
internal sealed record AmeriabankClientOptions(string BaseUrl, string ClientId, string UserName, string Password)
{
    /// <summary>
    /// This replaces the record's generated member list, so ToString never shows Password. A
    /// property added to the record will not print until it is appended here too.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("BaseUrl = ").Append(BaseUrl).Append(", ClientId = ").Append(ClientId).Append(", UserName = ").Append(UserName);
        return true;
    }
}
