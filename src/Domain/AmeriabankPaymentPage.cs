namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// Where the customer meets the gateway.
/// </summary>
internal static class AmeriabankPaymentPage
{
    private const string PagePath = "Payments/Pay";

    /// <summary>
    /// Builds the address the customer is sent to.
    /// </summary>
    /// <param name="baseUrl">The gateway's base address; a trailing slash is trimmed.</param>
    /// <param name="paymentId">The gateway's payment number.</param>
    /// <param name="language">The page language.</param>
    /// <returns>The page's address.</returns>
    public static string BuildUrl(string baseUrl, string paymentId, string language)
    {
        // Both values are escaped, so a payment number or language holding & or = cannot add a
        // query parameter. Trimming the base stops a double slash before the path.
        return $"{baseUrl.TrimEnd('/')}/{PagePath}?id={Uri.EscapeDataString(paymentId)}&lang={Uri.EscapeDataString(language)}";
    }
}
