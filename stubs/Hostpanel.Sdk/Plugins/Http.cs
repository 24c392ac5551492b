// Stand-in for the host's SDK (Hostpanel.Sdk), which cannot be had here: only what the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>
/// An outbound call that failed, with the reason named.
/// </summary>
public sealed class PluginHttpException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PluginHttpException"/> class.
    /// </summary>
    /// <param name="fault">Why the call failed.</param>
    /// <param name="message">Message.</param>
    /// <param name="innerException">The failure underneath, if any.</param>
    public PluginHttpException(PluginHttpFault fault, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Fault = fault;
    }

    /// <summary>Why the call failed.</summary>
    public PluginHttpFault Fault { get; }
}

/// <summary>
/// Bounded outbound HTTP for plug-ins: every step has a timeout, answers are size-limited, and an answer
/// from another host is refused.
/// </summary>
public sealed class PluginHttp
{
    private const int ChunkBytes = 81920;

    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="PluginHttp"/> class.
    /// </summary>
    /// <param name="timeProvider">The clock the timeouts run on.</param>
    public PluginHttp(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Sends a request and answers as soon as the response headers have arrived.
    /// </summary>
    /// <param name="client">The client to send through.</param>
    /// <param name="request">The request.</param>
    /// <param name="timeout">How long the send may take.</param>
    /// <param name="ct">The caller's cancellation; it stays an <see cref="OperationCanceledException"/>.</param>
    /// <returns>The response, its body not yet read.</returns>
    /// <exception cref="PluginHttpException">The send timed out or the transport failed.</exception>
    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(timeout, _timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsFault(ex, ct))
        {
            throw ToFault(ex, "send");
        }
    }

    /// <summary>
    /// Refuses a response whose final request address names another host than the one asked for.
    /// </summary>
    /// <param name="response">The response.</param>
    /// <param name="requested">The address the request was sent to.</param>
    /// <exception cref="PluginHttpException">The response came from another host.</exception>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri requested)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is not null && !string.Equals(final.Host, requested.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.RedirectRefused, $"The answer came from {final.Host}, not {requested.Host}.");
        }
    }

    /// <summary>
    /// Reads a response body whole, within a size limit and a timeout of its own.
    /// </summary>
    /// <param name="response">The response.</param>
    /// <param name="maxBytes">The largest body accepted.</param>
    /// <param name="timeout">How long the read may take.</param>
    /// <param name="ct">The caller's cancellation; it stays an <see cref="OperationCanceledException"/>.</param>
    /// <returns>The whole body; never a part of it.</returns>
    /// <exception cref="PluginHttpException">The body was too large, the read timed out or the transport failed.</exception>
    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        // A declared length over the limit is refused before anything is read.
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw TooLarge(maxBytes);
        }

        using var timer = new CancellationTokenSource(timeout, _timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var buffer = new byte[ChunkBytes];
            int read;
            while ((read = await stream.ReadAsync(buffer, linked.Token).ConfigureAwait(false)) > 0)
            {
                // Checked as each chunk lands, so an endless body is cut off at the limit.
                if (body.Length + read > maxBytes)
                {
                    throw TooLarge(maxBytes);
                }

                body.Write(buffer, 0, read);
            }

            return body.ToArray();
        }
        catch (Exception ex) when (IsFault(ex, ct))
        {
            throw ToFault(ex, "read");
        }
    }

    private static PluginHttpException TooLarge(int maxBytes)
        => new(PluginHttpFault.ResponseTooLarge, $"The answer is larger than {maxBytes} bytes.");

    /// <summary>
    /// A cancellation the caller did not ask for can only be a timeout; connection and protocol errors
    /// are the transport's. Anything else passes unchanged.
    /// </summary>
    private static bool IsFault(Exception ex, CancellationToken ct)
        => ex is OperationCanceledException or HttpRequestException or IOException && !ct.IsCancellationRequested;

    private static PluginHttpException ToFault(Exception ex, string step) => ex is OperationCanceledException
        ? new PluginHttpException(PluginHttpFault.Timeout, $"The {step} timed out.", ex)
        : new PluginHttpException(PluginHttpFault.TransportFailure, $"The {step} failed: {ex.Message}", ex);
}
