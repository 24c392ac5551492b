using System.Net;
using System.Text.Json.Nodes;
using AmeriabankVpos;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Ameriabank.Application;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Tests;

/// <summary>One call as it reached the bank, and the bank's answer.</summary>
internal sealed record Exchange(Uri Uri, string Operation, JsonObject Body, JsonObject? Answer);

/// <summary>Passes every call on to the bank and keeps what was sent and answered.</summary>
internal sealed class Recorder : DelegatingHandler
{
    public List<Exchange> Calls { get; } = [];

    public IEnumerable<Exchange> Of(string operation) => Calls.Where(call => call.Operation == operation);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))!.AsObject();
        var response = await base.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        Calls.Add(new Exchange(request.RequestUri!, request.RequestUri!.Segments[^1], body, text.Length == 0 ? null : JsonNode.Parse(text)!.AsObject()));
        return response;
    }
}

/// <summary>A bank of the tests' own, for answers the stand-in never gives.</summary>
internal sealed class Scripted(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    public Scripted(Func<string, string> jsonByOperation)
        : this((request, _) => Task.FromResult(Json(jsonByOperation(request.RequestUri!.Segments[^1]), request)))
    {
    }

    public static HttpResponseMessage Json(string json, HttpRequestMessage request, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { RequestMessage = request, Content = new StringContent(json) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => answer(request, cancellationToken);
}

/// <summary>The gateway joined to a bank as the host joins it, with the settings it reads.</summary>
internal static class Host
{
    public static readonly DateTimeOffset Now = new(2026, 12, 15, 8, 0, 0, TimeSpan.Zero);

    public static AmeriabankPaymentGateway Gateway(HttpMessageHandler bank, TimeProvider? time = null, params (string Key, string? Value)[] settings)
    {
        var values = new Dictionary<string, string?> { ["clientId"] = "client-1", ["username"] = "user-1", ["password"] = "secret-1" };
        foreach (var (key, value) in settings)
        {
            values[key] = value;
        }

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        return new AmeriabankPaymentGateway(
            configuration, NullLogger<AmeriabankPaymentGateway>.Instance, new HttpClient(bank), time ?? new FakeTimeProvider(Now));
    }

    /// <summary>The VPOS stand-in for the merchant the default settings name, behind a recorder.</summary>
    public static (AmeriabankVposHandler Vpos, Recorder Wire) Bank()
    {
        var vpos = new AmeriabankVposHandler("client-1", "user-1", "secret-1");
        return (vpos, new Recorder { InnerHandler = vpos });
    }
}
