namespace Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Configuration;

/// <summary>
/// Holds the configuration key name constants for Ameriabank gateway credentials and settings.
/// </summary>
internal static class AmeriabankConfigKeys
{
    /// <summary>The config key for the Ameriabank VPOS <c>ClientID</c> (<c>"clientId"</c>).</summary>
    public const string ClientId = "clientId";

    /// <summary>The config key for the Ameriabank VPOS API <c>Username</c> (<c>"username"</c>).</summary>
    public const string Username = "username";

    /// <summary>The config key for the Ameriabank VPOS API <c>Password</c> (<c>"password"</c>).</summary>
    public const string Password = "password";

    /// <summary>The config key for the deployment test/live toggle (<c>"testMode"</c>). When <c>"true"</c>, the test-environment URL is used.</summary>
    public const string TestMode = "testMode";

    /// <summary>The config key for the gateway settlement currency (<c>"currency"</c>), an ISO code supported by the AmeL VPOS service.</summary>
    public const string Currency = "currency";
}
