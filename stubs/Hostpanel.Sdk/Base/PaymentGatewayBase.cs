// Stand-in for the host's SDK (Hostpanel.Sdk), which cannot be had here: only what the plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>
/// What every payment gateway plug-in is built on: access to the plug-in's own settings.
/// </summary>
public abstract class PaymentGatewayBase
{
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Initializes a new instance of the <see cref="PaymentGatewayBase"/> class.
    /// </summary>
    /// <param name="pluginId">The id the host knows the plug-in by.</param>
    /// <param name="configuration">The plug-in's own settings, as the host hands them in.</param>
    /// <param name="logger">Sink for operational diagnostics.</param>
    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Reads one of the plug-in's own settings.
    /// </summary>
    /// <param name="key">The setting's name.</param>
    /// <returns>The setting's current value, or <see langword="null"/> when it is not set.</returns>
    protected string? GetConfig(string key) => _configuration[key];
}
