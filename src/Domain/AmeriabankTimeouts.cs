namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain;

/// <summary>
/// How long a payment session at Ameriabank stays open, in seconds.
/// </summary>
internal static class AmeriabankTimeouts
{
    /// <summary>
    /// The longest session timeout sent.
    /// </summary>
    public const int MaxSeconds = 1200;

    /// <summary>
    /// The shortest session timeout sent.
    /// </summary>
    public const int MinSeconds = 60;

    /// <summary>
    /// Derives the session timeout from when the invoice will no longer be payable.
    /// </summary>
    /// <param name="dueAt">The point at which the host center stops caring, or <c>null</c> to say nothing.</param>
    /// <param name="now">The present, passed in so the answer does not depend on the clock.</param>
    /// <returns>A whole number of seconds between sixty and twenty minutes, or <c>null</c>.</returns>
    public static int? FromDueAt(DateTimeOffset? dueAt, DateTimeOffset now)
    {
        if (dueAt is null)
        {
            return null;
        }

        var seconds = (dueAt.Value - now).TotalSeconds;
        // Less than a minute left, including a due time already past, sends no timeout rather than
        // raising it to sixty seconds.
        if (seconds < MinSeconds)
        {
            return null;
        }

        // Ninety minutes left gives 5400 seconds, capped at 1200; 300.7 seconds truncates to 300.
        return (int)Math.Min(seconds, MaxSeconds);
    }
}
