/*
 * Sends each VPOS operation as a JSON POST and interprets the JSON answer. Each public method
 * starts from MerchantBody or CredentialedBody, adds its own fields and hands the dictionary to
 * PostAsync. PostAsync joins the endpoint to the configured base URL and sends through PluginHttp.
 * It refuses redirect statuses, reads a bounded body and returns a parsed JSON object that the
 * caller disposes. The caller then reads the response code through AmeriabankJson and either
 * returns data or throws AmeriabankApiException, classed as Gateway, Transport or Unauthorized;
 * MakeBindingPaymentAsync alone returns a refusing code instead of throwing.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Ameriabank.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Exceptions;
using Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Json;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure;

/// <summary>
///     The <see cref="IAmeriabankApi" /> contract, realised over Ameriabank's VPOS HTTP+JSON API.
///     Redirects are refused before a response is read.
/// </summary>
/// <remarks>
///     Every message travels with the credentials held in <see cref="AmeriabankClientOptions" />.
/// </remarks>
internal sealed class AmeriabankApiClient : IAmeriabankApi
{
    /// <summary>
    /// Passed in PostAsync both to SendAsync and to ReadBoundedAsync.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Upper bound in UTF-16 characters applied by SanitizeDescription.
    /// </summary>
    private const int MaxDescriptionLength = 99;

    private const string JsonMediaType = "application/json";
    /// <summary>
    /// 1 MiB, that is 1,048,576 bytes, the most ReadBoundedAsync is asked to read from one answer.
    /// </summary>
    private const int MaxResponseBytes = 1024 * 1024;

    // RFC 7231: 300 through 399 are the redirection class. The body of a redirection is not an answer, and any of these
    // statuses - notably 307 and 308, which resend the request body - would carry the credentials to the new address.
    private const int RedirectStatusMin = 300;
    private const int RedirectStatusMax = 399;

    private readonly HttpClient _http;

    /// <summary>
    /// Performs the send and the bounded read; its failures arrive as PluginHttpException and are
    /// translated in ToApiException.
    /// </summary>
    private readonly PluginHttp _pluginHttp;

    /// <summary>
    /// Supplies the base URL and the credentials copied into every request body.
    /// </summary>
    private readonly AmeriabankClientOptions _options;

    private readonly ILogger _logger;

    public AmeriabankApiClient(HttpClient http, PluginHttp pluginHttp, AmeriabankClientOptions options, ILogger logger)
    {
        _http = http;
        _pluginHttp = pluginHttp;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string> InitPaymentAsync(AmeriabankInitRequest request, CancellationToken ct)
    {
        // The optional fields below are added only when present, so the gateway sees them absent
        // rather than as JSON null.
        Dictionary<string, object?> body = MerchantBody();
        body["OrderID"] = request.OrderId;
        body["Amount"] = request.Amount;
        body["Currency"] = request.Currency;
        body["BackURL"] = request.BackUrl;
        // Always one-stage, whatever the request holds.
        body["PaymentServiceType"] = (int)AmeriabankPaymentServiceType.OneStage;
        if (request.CardHolderId is not null) body["CardHolderID"] = request.CardHolderId;
        if (request.TimeoutSeconds is { } timeout) body["Timeout"] = timeout;
        // May return null, for example for text made only of control characters, in which case no
        // Description key is sent.
        string? description = SanitizeDescription(request.Description);
        if (description is not null) body["Description"] = description;
        if (!string.IsNullOrEmpty(request.Opaque)) body["Opaque"] = request.Opaque;

        using JsonDocument doc = await PostAsync(AmeriabankEndpoints.InitPayment, body, ct).ConfigureAwait(false);
        JsonElement root = doc.RootElement;

        // Parsed as an integer whether it arrives as a JSON number or as numeric text; a missing
        // or non-numeric code gives null, which fails the comparison and is reported as "no code".
        int? code = AmeriabankJson.GetInt(root, "ResponseCode");
        if (code != AmeriabankResponseCodes.InitPaymentSuccess)
        {
            LogRefusal(AmeriabankEndpoints.InitPayment, code?.ToString(CultureInfo.InvariantCulture));
            throw new AmeriabankApiException(AmeriabankFailureKind.Gateway,
                AmeriabankEndpoints.InitPayment + ": gateway answered " + (code?.ToString(CultureInfo.InvariantCulture) ?? "no code") + ".",
                code?.ToString(CultureInfo.InvariantCulture));
        }

        // Success without a PaymentID is treated as a protocol fault, classed as Transport and
        // carrying no gateway code.
        string? paymentId = AmeriabankJson.GetString(root, "PaymentID");
        if (paymentId is null)
            throw new AmeriabankApiException(AmeriabankFailureKind.Transport, AmeriabankEndpoints.InitPayment + ": the answer carried no PaymentID.");

        _logger.LogInformation(
            "Ameriabank payment registered: merchant OrderID {OrderId} -> gateway payment {PaymentId}",
            request.OrderId, paymentId);
        return paymentId;
    }

    /// <inheritdoc />
    public async Task<AmeriabankPaymentDetails> GetPaymentDetailsAsync(string paymentId, CancellationToken ct)
    {
        // Credentials plus PaymentID; no ClientID is sent for calls that act on one payment.
        Dictionary<string, object?> body = CredentialedBody(paymentId);

        using JsonDocument doc = await PostAsync(AmeriabankEndpoints.GetPaymentDetails, body, ct).ConfigureAwait(false);
        JsonElement root = doc.RootElement;

        // Every field is optional: absent, blank or wrongly typed properties, and numbers that do
        // not parse under the invariant culture, become null instead of failing.
        AmeriabankPaymentDetails details = new(
            AmeriabankJson.GetString(root, "ResponseCode"),
            AmeriabankJson.GetInt(root, "OrderStatus"),
            AmeriabankJson.GetString(root, "PaymentState"),
            AmeriabankJson.GetDecimal(root, "Amount"),
            AmeriabankJson.GetDecimal(root, "ApprovedAmount"),
            AmeriabankJson.GetDecimal(root, "DepositedAmount"),
            AmeriabankJson.GetString(root, "Currency"),
            AmeriabankJson.GetString(root, "rrn"),
            AmeriabankJson.GetString(root, "ApprovalCode"),
            AmeriabankJson.GetDecimal(root, "RefundedAmount"),
            AmeriabankJson.GetString(root, "CardNumber"),
            AmeriabankJson.GetString(root, "ExpDate"),
            AmeriabankJson.GetString(root, "CardHolderID"),
            AmeriabankJson.GetString(root, "BindingID"));

        // Throws only when there is no OrderStatus and the code is present and not success; an
        // answer with an OrderStatus is returned even under a refusing code, and one with neither
        // status nor code is returned with nulls for the caller to judge.
        if (details.OrderStatus is null && details.ResponseCode is not null and not AmeriabankResponseCodes.OperationSuccess)
        {
            LogRefusal(AmeriabankEndpoints.GetPaymentDetails, details.ResponseCode);
            throw new AmeriabankApiException(AmeriabankFailureKind.Gateway,
                AmeriabankEndpoints.GetPaymentDetails + ": gateway answered " + details.ResponseCode + ".",
                details.ResponseCode);
        }

        return details;
    }

    /// <inheritdoc />
    public async Task<string?> FindPaymentIdAsync(long orderId, CancellationToken ct)
    {
        Dictionary<string, object?> body = MerchantBody();
        // Looks up by the merchant's own order number rather than the gateway identifier.
        body["OrderID"] = orderId;

        using JsonDocument doc = await PostAsync(AmeriabankEndpoints.GetPaymentId, body, ct).ConfigureAwait(false);
        JsonElement root = doc.RootElement;

        string? paymentId = AmeriabankJson.GetString(root, "PaymentID");
        if (paymentId is not null) return paymentId;

        // A not-found code is reported as null rather than as an exception.
        if (AmeriabankJson.GetString(root, "ResponseCode") == AmeriabankResponseCodes.OrderNotFound) return null;

        // Any other non-success code throws here, so reaching the next line means the gateway
        // answered success yet gave no PaymentID.
        ThrowUnlessApproved(root, AmeriabankEndpoints.GetPaymentId);

        throw new AmeriabankApiException(AmeriabankFailureKind.Transport, AmeriabankEndpoints.GetPaymentId + ": the answer carried no PaymentID.");
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AmeriabankBinding>> GetBindingsAsync(CancellationToken ct)
    {
        Dictionary<string, object?> body = MerchantBody();
        body["PaymentType"] = (int)AmeriabankPaymentType.BindingMainRest;

        using JsonDocument doc = await PostAsync(AmeriabankEndpoints.GetBindings, body, ct).ConfigureAwait(false);
        JsonElement root = doc.RootElement;

        // The code is checked before the list, so a refusal never turns into an empty list.
        ThrowUnlessApproved(root, AmeriabankEndpoints.GetBindings);

        List<AmeriabankBinding> bindings = [];
        // A missing property, or one that is not an array, gives an empty result; names are
        // matched case-insensitively as spelled here.
        if (AmeriabankJson.TryFind(root, "CardBindingFileds", out JsonElement list) &&
            list.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in list.EnumerateArray())
            {
                string? holder = AmeriabankJson.GetString(item, "CardHolderID");
                // Entries without a non-blank CardHolderID are dropped, since
                // DeactivateBindingAsync and MakeBindingPaymentAsync address a binding by it.
                if (holder is null) continue;

                // The flag is true only for the JSON literal true; a string "true", false or an
                // absent property all give false.
                bindings.Add(new AmeriabankBinding(
                    holder,
                    AmeriabankJson.GetString(item, "CardPan"),
                    AmeriabankJson.GetString(item, "ExpDate"),
                    AmeriabankJson.TryFind(item, "IsAvtive", out JsonElement active) &&
                    active.ValueKind == JsonValueKind.True));
            }
        }

        return bindings;
    }

    /// <inheritdoc />
    public async Task DeactivateBindingAsync(string cardHolderId, CancellationToken ct)
    {
        Dictionary<string, object?> body = MerchantBody();
        body["CardHolderID"] = cardHolderId;
        body["PaymentType"] = (int)AmeriabankPaymentType.BindingMainRest;

        using JsonDocument doc = await PostAsync(AmeriabankEndpoints.DeactivateBinding, body, ct).ConfigureAwait(false);
        // Only the response code is consulted; nothing else in the answer is used.
        ThrowUnlessApproved(doc.RootElement, AmeriabankEndpoints.DeactivateBinding);

        _logger.LogInformation("Ameriabank card binding deactivated");
    }

    /// <inheritdoc />
    public async Task<AmeriabankBindingAnswer> MakeBindingPaymentAsync(AmeriabankBindingRequest request, CancellationToken ct)
    {
        // Unlike InitPaymentAsync, no PaymentServiceType or Timeout is sent, and BackURL is
        // optional.
        Dictionary<string, object?> body = MerchantBody();
        body["CardHolderID"] = request.CardHolderId;
        body["OrderID"] = request.OrderId;
        body["Amount"] = request.Amount;
        body["Currency"] = request.Currency;
        body["PaymentType"] = (int)AmeriabankPaymentType.BindingMainRest;
        if (request.BackUrl is not null) body["BackURL"] = request.BackUrl;
        string? description = SanitizeDescription(request.Description);
        if (description is not null) body["Description"] = description;
        if (!string.IsNullOrEmpty(request.Opaque)) body["Opaque"] = request.Opaque;

        using JsonDocument doc = await PostAsync(AmeriabankEndpoints.MakeBindingPayment, body, ct).ConfigureAwait(false);
        JsonElement root = doc.RootElement;

        // Read as text, not as an integer as in InitPaymentAsync, so the test is exact string
        // equality with the success constant.
        string? code = AmeriabankJson.GetString(root, "ResponseCode");

        // A refusal is logged but not thrown; the code goes back to the caller inside the answer.
        if (code != AmeriabankResponseCodes.OperationSuccess) LogRefusal(AmeriabankEndpoints.MakeBindingPayment, code);

        // The third value is true whenever the answer names a non-blank AcsUrl, whatever the code.
        return new AmeriabankBindingAnswer(
            AmeriabankJson.GetString(root, "PaymentID"),
            code,
            AmeriabankJson.GetString(root, "AcsUrl") is not null);
    }

    /// <inheritdoc />
    public async Task RefundPaymentAsync(string paymentId, decimal amount, CancellationToken ct)
    {
        Dictionary<string, object?> body = CredentialedBody(paymentId);
        // A decimal in the gateway's units, the form AmeriabankAmounts.ToMajor yields, serialized
        // as a JSON number.
        body["Amount"] = amount;

        using JsonDocument doc = await PostAsync(AmeriabankEndpoints.RefundPayment, body, ct).ConfigureAwait(false);
        ThrowUnlessApproved(doc.RootElement, AmeriabankEndpoints.RefundPayment);

        // Logged only after the success check, so a refused refund leaves just the warning from
        // LogRefusal.
        _logger.LogInformation("Ameriabank refund accepted for gateway payment {PaymentId}, amount {Amount}",
            paymentId, amount);
    }

    /// <inheritdoc />
    public async Task CancelPaymentAsync(string paymentId, CancellationToken ct)
    {
        using JsonDocument doc = await PostAsync(AmeriabankEndpoints.CancelPayment, CredentialedBody(paymentId), ct).ConfigureAwait(false);
        ThrowUnlessApproved(doc.RootElement, AmeriabankEndpoints.CancelPayment);

        _logger.LogInformation("Ameriabank payment {PaymentId} cancelled", paymentId);
    }

    /// <summary>
    ///     Bounds and cleans a free-text description before it is placed in a request.
    /// </summary>
    /// <param name="description">The raw description, which may be empty or too long.</param>
    /// <returns>The description safe to send, or <see langword="null" /> when there is nothing to send.</returns>
    internal static string? SanitizeDescription(string? description)
    {
        // Null, empty and whitespace-only input stop here before any allocation.
        if (string.IsNullOrWhiteSpace(description)) return null;

        // Control characters are removed anywhere in the text, tabs and line breaks included,
        // before trimming: "  a\nb " becomes "ab".
        string cleaned = new(description.Where(c => !char.IsControl(c)).ToArray());
        cleaned = cleaned.Trim();
        if (cleaned.Length == 0) return null;
        if (cleaned.Length <= MaxDescriptionLength) return cleaned;

        // Keeps 99 UTF-16 units, or 98 when the 99th is a high surrogate, so a pair is never
        // split: 120 characters whose index 98 starts an emoji give 98.
        int length = char.IsHighSurrogate(cleaned[MaxDescriptionLength - 1]) ? MaxDescriptionLength - 1 : MaxDescriptionLength;
        return cleaned[..length];
    }

    /// <summary>
    /// Drops trailing slashes so PostAsync's join yields a single slash; a base ending in "/api//"
    /// becomes "/api" before "/" and the endpoint are added.
    /// </summary>
    private string BaseUrl() => _options.BaseUrl.TrimEnd('/');

    /// <summary>
    ///     Body for a call that acts on one payment: the configured credentials and the gateway's payment identifier.
    /// </summary>
    private Dictionary<string, object?> CredentialedBody(string paymentId) => new()
    {
        ["PaymentID"] = paymentId,
        ["Username"] = _options.UserName,
        ["Password"] = _options.Password,
    };

    /// <summary>
    ///     Body for a call keyed by the merchant: the client identifier and the authenticating pair.
    /// </summary>
    private Dictionary<string, object?> MerchantBody() => new()
    {
        ["ClientID"] = _options.ClientId,
        ["Username"] = _options.UserName,
        ["Password"] = _options.Password,
    };

    /// <summary>
    ///     Completes a method whose only answer is the gateway's response code, and refuses anything but "00".
    /// </summary>
    private void ThrowUnlessApproved(JsonElement root, string endpoint)
    {
        // A JSON number comes back as its raw text, so a numeric code must match the success
        // constant character for character.
        string? code = AmeriabankJson.GetString(root, "ResponseCode");
        if (code == AmeriabankResponseCodes.OperationSuccess) return;

        LogRefusal(endpoint, code);
        // A missing code is reported as "no code" with a null gateway code.
        throw new AmeriabankApiException(AmeriabankFailureKind.Gateway,
            endpoint + ": gateway answered " + (code ?? "no code") + ".", code);
    }

    /// <summary>
    /// Only the endpoint and code are logged, never the request body.
    /// </summary>
    private void LogRefusal(string endpoint, string? code) =>
        _logger.LogWarning("Ameriabank {Endpoint} answered code {Code}", endpoint, code);

    /// <summary>
    /// Decided on the status alone, before any body bytes are read.
    /// </summary>
    private static void RefuseRedirect(string endpoint, HttpResponseMessage response)
    {
        int status = (int)response.StatusCode;
        // Outside the inclusive 300 to 399 band nothing happens, so 200, 401 and 500 all go on to
        // the body read.
        if (status < RedirectStatusMin || status > RedirectStatusMax) return;

        throw new AmeriabankApiException(AmeriabankFailureKind.Transport,
            $"{endpoint}: the gateway answered with a redirect (HTTP {status}), which is refused for a call that " +
            "carries credentials.");
    }

    /// <summary>
    ///     Turns the shared transport's failure into this plugin's own exception.
    /// </summary>
    private AmeriabankApiException ToApiException(string endpoint, PluginHttpException fault)
    {
        // Only the redirect fault is logged here; the others travel only in the exception.
        if (fault.Fault == PluginHttpFault.RedirectRefused)
            _logger.LogWarning("Ameriabank {Endpoint} was redirected to another address; the answer is refused", endpoint);

        // An unrecognised fault throws ArgumentOutOfRangeException, which then escapes PostAsync
        // in place of an AmeriabankApiException.
        string message = fault.Fault switch
        {
            PluginHttpFault.RedirectRefused =>
                endpoint + ": the request was redirected to another address, which is refused for a call that carries " +
                "credentials.",
            PluginHttpFault.ResponseTooLarge => endpoint + ": the gateway answer was larger than the limit.",
            PluginHttpFault.Timeout => endpoint + ": the request to the gateway timed out.",
            PluginHttpFault.TransportFailure => endpoint + ": request to the gateway failed.",
            _ => throw new ArgumentOutOfRangeException(nameof(fault), fault.Fault, "Unknown HTTP fault."),
        };

        // The transport exception is kept as the inner exception; no gateway code is attached.
        return new AmeriabankApiException(AmeriabankFailureKind.Transport, message, innerException: fault);
    }

    /// <summary>
    /// Returns a document whose root is a JSON object; the caller owns it and must dispose it.
    /// </summary>
    private async Task<JsonDocument> PostAsync(string endpoint, Dictionary<string, object?> body, CancellationToken ct)
    {
        // The endpoint is joined to the trimmed base with one slash.
        Uri url = new(BaseUrl() + "/" + endpoint);

        using HttpRequestMessage request = new(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, JsonMediaType),
        };

        // Only PluginHttpException is translated below; AmeriabankApiException thrown inside
        // passes through unchanged.
        try
        {
            using HttpResponseMessage response = await _pluginHttp
                .SendAsync(_http, request, RequestTimeout, ct)
                .ConfigureAwait(false);

            // Runs before EnsureFinalHost and before the body is read, so a redirect body is never
            // read.
            RefuseRedirect(endpoint, response);
            PluginHttp.EnsureFinalHost(response, url);

            // Read for every remaining status, 401 and server errors included, before the status
            // is examined.
            byte[] bytes = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, RequestTimeout, ct).ConfigureAwait(false);

            // 401 is decided by status alone and its body is ignored; any other status goes on to
            // parsing, so an error status with a JSON object body reaches the caller's
            // response-code checks.
            if (response.StatusCode is HttpStatusCode.Unauthorized)
            {
                throw new AmeriabankApiException(AmeriabankFailureKind.Unauthorized,
                    endpoint + ": the gateway rejected the merchant credentials.");
            }

            JsonDocument doc;
            // A body that is not JSON, such as an HTML error page sent with 502, becomes a
            // Transport fault quoting the HTTP status.
            try
            {
                doc = JsonDocument.Parse(bytes);
            }
            catch (JsonException ex)
            {
                throw new AmeriabankApiException(AmeriabankFailureKind.Transport,
                    $"{endpoint}: gateway answer was not valid JSON (HTTP {(int)response.StatusCode}).", innerException: ex);
            }

            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                // Disposed here because the document never reaches a caller's using block.
                doc.Dispose();
                throw new AmeriabankApiException(AmeriabankFailureKind.Transport,
                    $"{endpoint}: gateway answer was not a JSON object (HTTP {(int)response.StatusCode}).");
            }

            return doc;
        }
        catch (PluginHttpException ex)
        {
            // Rethrown as the plugin's own exception, so callers see a single exception type for
            // every transport fault.
            throw ToApiException(endpoint, ex);
        }
    }
}
