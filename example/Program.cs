/*
 * Runs the gateway from the console against one in-memory VPOS handler that is reached two ways.
 * The gateway calls it over HTTP through the named client. The pay and decline commands call it
 * directly as the paying customer, so both act on the same payments and card bindings. A session
 * therefore goes create, then pay or decline with the returned payment id, then status, refund,
 * cancel or the stored-card commands. Each command's result or error is printed as one line, and
 * reading goes on until standard input ends.
 */
using System.Globalization;
using AmeriabankVpos;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Ameriabank.Application;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Example;

/// <summary>
/// Does the plug-in host's part and no more: reads the settings, registers the plug-in's named HTTP
/// client on the VPOS stand-in, creates the gateway and runs one command a line from standard input
/// through the SDK's interfaces.
/// </summary>
internal static class Program
{
    /// <summary>Starts the host and reads commands until standard input ends.</summary>
    /// <param name="args">Settings overrides, such as <c>--Plugins:ameriabank:password=wrong</c>.</param>
    public static async Task Main(string[] args)
    {
        // Later sources win, so a command-line argument such as
        // --Plugins:ameriabank:password=wrong replaces the value from appsettings.json.
        var settings = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .AddCommandLine(args)
            .Build();
        // The handler checks each request against the Vpos section, while the gateway is given the
        // Plugins:ameriabank section, so the two can differ; when the username or password sent
        // does not match, the handler answers 401.
        var vpos = new AmeriabankVposHandler(settings["Vpos:clientId"]!, settings["Vpos:username"]!, settings["Vpos:password"]!);

        var services = new ServiceCollection();
        // Logs go to standard error, results to standard output; the HTTP client's own chatter is left out.
        services.AddLogging(logging => logging
            .AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace)
            .AddFilter("System.Net.Http", LogLevel.Warning));
        // The handler is never rotated, so one stand-in keeps the bank's state for the whole run.
        services.AddHttpClient(AmeriabankPaymentGateway.PluginId)
            .ConfigurePrimaryHttpMessageHandler(() => vpos)
            .SetHandlerLifetime(Timeout.InfiniteTimeSpan);
        // await using disposes the provider, and the services it created, when Main returns.
        await using var provider = services.BuildServiceProvider();

        // The gateway is built by hand rather than resolved from the container; it receives the
        // factory on which the PluginId client above is registered.
        var gateway = new AmeriabankPaymentGateway(
            settings.GetSection("Plugins:ameriabank"),
            provider.GetRequiredService<ILogger<AmeriabankPaymentGateway>>(),
            provider.GetRequiredService<IHttpClientFactory>());

        // Console.ReadLine returns null at the end of input, which ends the loop and the program.
        while (Console.ReadLine() is { } line)
        {
            // Blank lines and lines whose first non-space character is # are skipped, so a command
            // file can carry comments.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
            {
                continue;
            }

            // Any exception from one command becomes a single error line, and the next line is
            // still read. That includes the ArgumentException for a missing argument or unknown
            // command and the FormatException from a bad number.
            try
            {
                // The same gateway object is passed as all three SDK interfaces, so RunAsync
                // reaches it only through what IPaymentPlugin, IPaymentCancelPlugin and
                // IStoredCredentialPlugin expose.
                Console.WriteLine(await RunAsync(line, gateway, gateway, gateway, vpos));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"error: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>Runs one command line and gives its result as one line.</summary>
    private static async Task<string> RunAsync(
        string line,
        IPaymentPlugin payments,
        IPaymentCancelPlugin cancels,
        IStoredCredentialPlugin cards,
        AmeriabankVposHandler vpos)
    {
        // desc= takes the rest of the line, spaces and all.
        var descAt = line.IndexOf(" desc=", StringComparison.Ordinal);
        var words = (descAt < 0 ? line : line[..descAt]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Indexes count from the command name, so At(1) is its first argument; a line that is too
        // short throws with the command's name.
        string At(int i) => i < words.Length ? words[i] : throw new ArgumentException($"'{words[0]}' needs more arguments; see README.md.");
        // Amounts are whole minor units parsed with the invariant culture, such as 150000;
        // anything else throws FormatException.
        long Minor(int i) => long.Parse(At(i), CultureInfo.InvariantCulture);
        var ct = CancellationToken.None;

        switch (words[0])
        {
            case "currency":
                return payments.CurrencyCode;
            case "create":
                // Words after the return URL are options split at the first '='. save=client-7
                // saves the card for that customer, while a bare save sets SavePaymentMethod with
                // a null CustomerRef. due=300 sets DueAt 300 seconds from now. A repeated option
                // makes ToDictionary throw.
                var options = words.Skip(4).Select(word => word.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.ElementAtOrDefault(1));
                return (await payments.CreatePaymentAsync(
                    new PaymentInstruction
                    {
                        OrderNumber = At(1),
                        AmountMinor = Minor(2),
                        ReturnUrl = At(3),
                        Language = options.GetValueOrDefault("lang"),
                        SavePaymentMethod = options.ContainsKey("save"),
                        CustomerRef = options.GetValueOrDefault("save"),
                        DueAt = options.TryGetValue("due", out var due)
                            ? TimeProvider.System.GetUtcNow().AddSeconds(double.Parse(due!, CultureInfo.InvariantCulture))
                            : null,
                        Description = descAt < 0 ? null : line[(descAt + " desc=".Length)..],
                    },
                    ct)).ToString();
            // pay and decline bypass the gateway and act as the customer on the handler; both
            // throw InvalidOperationException unless the payment id is registered and still
            // unpaid. pay takes the payment id, a card number and an MMYY expiry.
            case "pay":
                vpos.Pay(At(1), At(2), At(3));
                return "ok";
            case "decline":
                vpos.Decline(At(1));
                return "ok";
            case "status":
                return (await payments.GetStatusAsync(At(1), ct)).ToString();
            case "refund":
                return "refund reference: " + await payments.RefundAsync(At(1), Minor(2), ct);
            case "refund-once":
                // The four arguments after the command go to RefundInstruction in its constructor
                // order.
                return "refund reference: " + await payments.RefundAsync(new RefundInstruction(At(1), At(2), Minor(3), Minor(4)), ct);
            case "cancel":
                return (await cancels.CancelPaymentAsync(At(1), ct)).ToString();
            case "customer":
                return (await cards.EnsureCustomerAsync(new CredentialCustomerContext(At(1)), ct)).ToString();
            case "save-begin":
                return (await cards.BeginSaveMethodAsync(new SaveMethodContext(At(1)), ct)).ToString();
            case "save-complete":
                return (await cards.CompleteSaveMethodAsync(At(1), ct)).ToString();
            // Six arguments are required; ElementAtOrDefault makes a seventh optional, passing
            // null when it is absent.
            case "charge":
                return (await cards.ChargeAsync(
                    new StoredChargeInstruction(At(1), At(2), At(3), Minor(4), At(5), At(6), words.ElementAtOrDefault(7)),
                    ct)).ToString();
            case "find-charge":
                return (await cards.FindChargeAsync(At(1), At(2), ct)).ToString();
            case "methods":
                var methods = await cards.ListMethodsAsync(At(1), ct);
                // Stored cards are joined with "; " so the list stays on one output line.
                return methods.Count == 0 ? "no stored cards" : string.Join("; ", methods);
            case "default":
                await cards.SetDefaultMethodAsync(At(1), At(2), ct);
                return "ok";
            case "remove":
                await cards.RemoveMethodAsync(At(1), At(2), ct);
                return "ok";
            // The ArgumentException is printed by Main as an error line like any other failure.
            default:
                throw new ArgumentException($"Unknown command '{words[0]}'; see README.md.");
        }
    }
}
