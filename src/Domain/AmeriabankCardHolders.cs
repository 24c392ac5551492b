namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// Ameriabank <c>CardHolderID</c> values derived from the panel's client reference.
/// </summary>
internal static class AmeriabankCardHolders
{
    /// <summary>The maximum length of an Ameriabank <c>CardHolderID</c>.</summary>
    public const int MaxLength = 64;

    /// <summary>The client reference, trimmed and validated as an Ameriabank <c>CardHolderID</c>.</summary>
    public static string FromClientReference(string clientReference)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientReference);
        var candidate = clientReference.Trim();
        // Length is checked after trimming, so surrounding spaces never count toward the limit; a
        // single character outside ASCII letters, digits, '-' and '_' rejects the whole reference.
        if (candidate.Length > MaxLength || !candidate.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            throw new ArgumentException(
                $"The client reference must be at most {MaxLength} ASCII letters, digits, hyphens or underscores.",
                nameof(clientReference));
        }

        return candidate;
    }
}
