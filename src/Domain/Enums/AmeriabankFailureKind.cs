namespace Renrelia.Hostpanel.Plugins.Ameriabank.Domain.Enums;

/// <summary>
/// Distinguishes the kind of Ameriabank VPOS failure for error handling and classification.
/// </summary>
internal enum AmeriabankFailureKind
{
    /// <summary>The gateway rejected the request.</summary>
    Gateway = 1,

    /// <summary>A transport failure (network timeout, DNS, connection refused).</summary>
    Transport = 2,

    /// <summary>The gateway refused the account credentials.</summary>
    Unauthorized = 3,
}
