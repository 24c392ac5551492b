namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// Language mapping for the hosted payment page: the panel records ISO 639-1 codes, while the page uses
/// its own codes, with <c>am</c> for Armenian.
/// </summary>
internal static class AmeriabankLanguages
{
    public const string Armenian = "am";
    public const string Russian = "ru";
    public const string English = "en";

    /// <summary>
    /// Blank input defaults to Armenian, but any unrecognised code falls back to English; both "hy"
    /// and "am" give "am", and " RU" gives "ru".
    /// </summary>
    public static string ToPageLanguage(string? iso6391) =>
        string.IsNullOrWhiteSpace(iso6391)
            ? Armenian
            : iso6391.Trim().ToLowerInvariant() switch
            {
                "hy" or Armenian => Armenian,
                Russian => Russian,
                _ => English,
            };
}
