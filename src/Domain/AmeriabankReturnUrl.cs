namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// What Ameriabank will send the customer back to.
/// </summary>
internal static class AmeriabankReturnUrl
{
    /// <summary>
    /// Reports whether a return address may be shown to Ameriabank.
    /// </summary>
    /// <remarks>
    /// Only an absolute <c>https</c> address without user information is allowed.
    /// </remarks>
    /// <param name="url">The address the host center asked to be sent back to.</param>
    /// <returns>Whether that address is one Ameriabank can be told, and the customer then sent to.</returns>
    public static bool IsAllowed(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.UserInfo.Length == 0;
}
