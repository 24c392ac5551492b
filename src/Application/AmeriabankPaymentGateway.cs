using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Ameriabank.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure;
using Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Application;

/// <summary>
/// Ameriabank as Renrelia Hostpanel sees it.
/// </summary>
/// <remarks>
/// Takes payments through the gateway's payment page, reports their status, refunds, cancels, and charges
/// and manages stored cards. Binding a card outside a payment is not supported.
/// </remarks>
public sealed class AmeriabankPaymentGateway : PaymentGatewayBase, IPaymentCancelPlugin, IPaymentPlugin, IStoredCredentialPlugin
{
    /// <summary>
    /// Identifies this plugin to the plugin host and names its outbound HTTP client.
    /// </summary>
    public const string PluginId = "ameriabank";

    private readonly ILogger<AmeriabankPaymentGateway> _logger;
    private readonly HttpClient _http;
    private readonly PluginHttp _pluginHttp;
    private readonly TimeProvider _timeProvider;
    private readonly AmeriabankStatusMapper _statusMapper;

    /// <summary>
    /// Initializes a new instance of the <see cref="AmeriabankPaymentGateway"/> class.
    /// </summary>
    /// <param name="configuration">Renrelia Hostpanel's view of this plugin's own settings.</param>
    /// <param name="logger">Sink for operational diagnostics.</param>
    /// <param name="httpClientFactory">Source of the named client used for outbound calls.</param>
    public AmeriabankPaymentGateway(IConfiguration configuration, ILogger<AmeriabankPaymentGateway> logger, IHttpClientFactory httpClientFactory)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId), TimeProvider.System)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AmeriabankPaymentGateway"/> class, with its outbound
    /// client and clock handed in.
    /// </summary>
    /// <param name="configuration">Renrelia Hostpanel's view of this plugin's own settings.</param>
    /// <param name="logger">Sink for operational diagnostics.</param>
    /// <param name="httpClient">The client through which every outbound call is made.</param>
    /// <param name="timeProvider">The clock.</param>
    internal AmeriabankPaymentGateway(IConfiguration configuration, ILogger<AmeriabankPaymentGateway> logger, HttpClient httpClient, TimeProvider timeProvider)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        // With the public constructor, this is the factory client named by PluginId.
        _http = httpClient;
        // One PluginHttp and one status mapper serve every client this instance builds, sharing
        // the injected clock and logger.
        _pluginHttp = new PluginHttp(timeProvider);
        _timeProvider = timeProvider;
        _statusMapper = new AmeriabankStatusMapper(logger);
    }

    /// <summary>
    /// Gets the numeric currency code the account is configured for.
    /// </summary>
    public string CurrencyCode => Currency();

    /// <summary>
    /// Opens a payment and returns the page the customer pays it on.
    /// </summary>
    /// <param name="instruction">What the gateway needs to know about the payment.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>The reference under which the gateway now knows the payment, and the address it is paid at.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="instruction"/> is null.</exception>
    /// <exception cref="ArgumentException">The return address is not an absolute <c>https</c> address.</exception>
    /// <exception cref="AmeriabankApiException">The gateway refused the request.</exception>
    /// <exception cref="OperationCanceledException">The request was cancelled.</exception>
    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // Checked before the first call, so nothing is asked of Ameriabank for an address it cannot use.
        if (!AmeriabankReturnUrl.IsAllowed(instruction.ReturnUrl))
        {
            throw new ArgumentException("The return address must be an absolute https address.", nameof(instruction));
        }

        // A card holder is sent only when the card is to be saved. A missing customer reference is
        // passed on as an empty string rather than null.
        var holder = instruction.SavePaymentMethod ? AmeriabankCardHolders.FromClientReference(instruction.CustomerRef ?? string.Empty) : null;

        // Settings are read on every call. A missing clientId, username or password, or a bad
        // currency or testMode, throws InvalidOperationException here, before anything is sent.
        var api = CreateClient();
        var currency = Currency();

        // The amount is converted from minor units using the configured currency. The timeout is
        // left out when the due time is absent or under a minute away.
        var paymentId = await api.InitPaymentAsync(
            new AmeriabankInitRequest(
                OrderId: AmeriabankOrderIds.FromOrderNumber(instruction.OrderNumber),
                Amount: AmeriabankAmounts.ToMajor(instruction.AmountMinor, currency),
                Currency: currency,
                BackUrl: instruction.ReturnUrl,
                Description: instruction.Description,
                Opaque: instruction.OrderNumber,
                CardHolderId: holder,
                TimeoutSeconds: AmeriabankTimeouts.FromDueAt(instruction.DueAt, _timeProvider.GetUtcNow())),
            ct);

        var language = AmeriabankLanguages.ToPageLanguage(instruction.Language);
        // The page uses the same base address as the API, so test mode sends the customer to the
        // test page as well.
        return new PaymentSession(paymentId, AmeriabankPaymentPage.BuildUrl(BaseUrl(), paymentId, language));
    }

    /// <summary>
    /// Works out what happened to a payment.
    /// </summary>
    /// <remarks>
    /// The payment details are fetched from the gateway; the status mapper then names the outcome.
    /// </remarks>
    /// <param name="gatewayOrderId">The gateway's own payment number.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>What the gateway says has happened, named in Renrelia Hostpanel's terms.</returns>
    /// <exception cref="AmeriabankApiException">The gateway refused the request.</exception>
    /// <exception cref="OperationCanceledException">The request was cancelled.</exception>
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        // The payment number is passed on unchecked; the mapper names the outcome.
        var details = await CreateClient().GetPaymentDetailsAsync(gatewayOrderId, ct);
        return _statusMapper.Map(details, gatewayOrderId);
    }

    /// <summary>
    /// Returns part or all of a payment to the payer.
    /// </summary>
    /// <param name="gatewayOrderId">The gateway's own payment number.</param>
    /// <param name="amountMinor">The amount to return, in minor units. Must be positive.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>The gateway's payment number, which serves as the refund reference.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="amountMinor"/> is zero or negative.</exception>
    /// <exception cref="AmeriabankApiException">The gateway refused the request.</exception>
    /// <exception cref="OperationCanceledException">The request was cancelled.</exception>
    public async Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amountMinor);
        // Unlike the RefundInstruction overload, this sends the refund without first reading the
        // refunded total.
        return await SendRefundAsync(CreateClient(), gatewayOrderId, amountMinor, Currency(), ct);
    }

    /// <summary>
    /// Returns part or all of a payment to the payer, working out first whether the gateway has
    /// refunded enough already.
    /// </summary>
    /// <remarks>
    /// The gateway's refunded total is read first; if it already covers what was refunded before plus this
    /// amount, the refund is skipped so a retried request does not refund twice. A refunded total that is
    /// not an exact amount in the currency is refused rather than treated as nothing refunded.
    /// </remarks>
    /// <param name="instruction">What the gateway needs to know about the refund.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>The gateway's payment number, which serves as the refund reference.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="instruction"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="instruction"/>.AmountMinor is zero or negative.</exception>
    /// <exception cref="AmeriabankApiException">The gateway refused a request or answered an unreadable total.</exception>
    /// <exception cref="OperationCanceledException">The request was cancelled.</exception>
    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);
        ArgumentOutOfRangeException.ThrowIfNegative(instruction.AlreadyRefundedMinor);

        var api = CreateClient();
        var details = await api.GetPaymentDetailsAsync(instruction.GatewayOrderId, ct);

        // Only a code that is present and not "00" stops the refund; a missing code lets it go on.
        if (details.ResponseCode is not null and not AmeriabankResponseCodes.OperationSuccess)
        {
            _logger.LogWarning(
                "Ameriabank {Operation} answered code {Code} before a refund",
                AmeriabankOperations.GetPaymentDetails,
                details.ResponseCode);
            throw new AmeriabankApiException(
                AmeriabankFailureKind.Gateway,
                $"GetPaymentDetails: gateway answered {details.ResponseCode}.",
                gatewayCode: details.ResponseCode);
        }

        // A payment with no refunded total is treated as nothing refunded yet.
        var refundedMinor = 0L;
        if (details.RefundedAmount is { } alreadyRefundedMajor)
        {
            // An inexact total is raised as Transport, not Gateway, so it is not confused with the
            // gateway refusing the request.
            refundedMinor = AmeriabankAmounts.ToMinor(alreadyRefundedMajor, Currency())
                ?? throw new AmeriabankApiException(
                    AmeriabankFailureKind.Transport,
                    "GetPaymentDetails: the refunded total is not an exact amount.");
        }

        // Example: 5000 refunded before plus 2000 now needs 7000; a gateway total of 7000 or more
        // skips the call, while 5000 sends the 2000. checked turns an overflowing sum into an
        // OverflowException instead of a negative target that would always skip.
        if (refundedMinor >= checked(instruction.AlreadyRefundedMinor + instruction.AmountMinor))
        {
            _logger.LogInformation(
                "Ameriabank refund {RefundId} for gateway payment {PaymentId} skipped: {RefundedMinor} refunded covers {AlreadyRefundedMinor} before plus {AmountMinor}",
                instruction.RefundId,
                instruction.GatewayOrderId,
                refundedMinor,
                instruction.AlreadyRefundedMinor,
                instruction.AmountMinor);
            // A skipped refund returns the same reference as a sent one, so the caller sees the
            // same result either way.
            return instruction.GatewayOrderId;
        }

        // The client that read the details is reused.
        return await SendRefundAsync(api, instruction.GatewayOrderId, instruction.AmountMinor, Currency(), ct);
    }

    /// <summary>
    /// Cancels a payment.
    /// </summary>
    /// <remarks>
    /// When the gateway refuses the cancellation, the payment's status is fetched to tell an already
    /// reversed payment from a completed one; any other status rethrows the refusal.
    /// </remarks>
    /// <param name="gatewayOrderId">The gateway's own payment number.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>What became of the attempt to undo the payment.</returns>
    public async Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct)
    {
        // Null, empty or whitespace throws before a client is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        var api = CreateClient();

        try
        {
            // Only a Gateway refusal is caught below; transport failures and cancellation pass
            // straight to the caller.
            await api.CancelPaymentAsync(gatewayOrderId, ct);
            return new PaymentCancelResult(PaymentCancelOutcome.Reversed, gatewayOrderId);
        }
        catch (AmeriabankApiException exn) when (exn.Kind == AmeriabankFailureKind.Gateway)
        {
            // The refusal alone does not say why; the payment's status does.
            var details = await api.GetPaymentDetailsAsync(gatewayOrderId, ct);
            // A missing status, or any status not listed below, falls through to rethrow the
            // refusal. If this lookup itself fails, its exception is the one that escapes, not the
            // refusal.
            switch ((AmeriabankOrderStatusCode?)details.OrderStatus)
            {
                case AmeriabankOrderStatusCode.Reversed:
                    return new PaymentCancelResult(PaymentCancelOutcome.AlreadyReversed, gatewayOrderId);
                // Declined is grouped with deposited and refunded: in each case there is nothing
                // left to cancel, so the result carries no reference.
                case AmeriabankOrderStatusCode.Deposited or AmeriabankOrderStatusCode.Refunded or AmeriabankOrderStatusCode.Declined:
                    return new PaymentCancelResult(PaymentCancelOutcome.AlreadyCompleted, null);
            }

            // A bare throw keeps the original refusal and its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Gives the card holder identifier the gateway knows the customer by.
    /// </summary>
    /// <remarks>
    /// The identifier is derived from the client reference; nothing is sent to the gateway.
    /// </remarks>
    /// <param name="context">Who the customer is.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>The customer's card holder identifier.</returns>
    public Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Nothing is sent to the gateway, so the task is already complete when returned.
        return Task.FromResult(new CredentialCustomerResult(AmeriabankCardHolders.FromClientReference(context.ClientReference)));
    }

    /// <summary>Not supported: Ameriabank binds a card only within a payment.</summary>
    /// <param name="context">Ignored.</param>
    /// <param name="ct">Ignored.</param>
    /// <returns>Never; always <see cref="NotSupportedException"/>.</returns>
    /// <exception cref="NotSupportedException">Ameriabank binds a card only within a payment, not on its own.</exception>
    public Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct)
        => throw new NotSupportedException("Ameriabank binds a card only within a payment, not on its own.");

    /// <summary>Not supported: Ameriabank binds a card only within a payment.</summary>
    /// <param name="sessionId">Ignored, as <see cref="BeginSaveMethodAsync"/> never returns one.</param>
    /// <param name="ct">Ignored.</param>
    /// <returns>A <c>(false, null)</c> result: nothing was saved.</returns>
    public Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct)
        => Task.FromResult(new SavedMethodResult(false, null));

    /// <summary>
    /// Charges a card the customer has stored.
    /// </summary>
    /// <remarks>Delegated to <see cref="AmeriabankStoredCredentialService"/>.</remarks>
    /// <param name="instruction">What to charge and to which card.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>The outcome of the charge.</returns>
    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct)
        => await CreateStoredCredentialService().ChargeAsync(instruction, ct);

    /// <summary>
    /// Finds out what became of an earlier stored-card charge.
    /// </summary>
    /// <remarks>Delegated to <see cref="AmeriabankStoredCredentialService"/>.</remarks>
    /// <param name="customerRef">The customer the charge was made for.</param>
    /// <param name="idempotencyKey">The key the charge was made under.</param>
    /// <param name="ct">Cancellation, observed while the requests are in flight.</param>
    /// <returns>What has become of the charge.</returns>
    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct)
        => await CreateStoredCredentialService().FindChargeAsync(customerRef, idempotencyKey, ct);

    /// <summary>
    /// Lists the methods stored for this customer.
    /// </summary>
    /// <remarks>Delegated to <see cref="AmeriabankStoredCredentialService"/>.</remarks>
    /// <param name="customerRef">Which customer's methods to list.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>The customer's stored methods.</returns>
    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
        => await CreateStoredCredentialService().ListMethodsAsync(customerRef, ct);

    /// <summary>
    /// Makes one of the customer's methods the default.
    /// </summary>
    /// <remarks>Delegated to <see cref="AmeriabankStoredCredentialService"/>.</remarks>
    /// <param name="customerRef">Which customer's methods.</param>
    /// <param name="methodRef">The method to be made the default.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>Completes once the change is made.</returns>
    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct)
        => await CreateStoredCredentialService().SetDefaultMethodAsync(customerRef, methodRef, ct);

    /// <summary>
    /// Forgets one of the customer's methods.
    /// </summary>
    /// <remarks>Delegated to <see cref="AmeriabankStoredCredentialService"/>.</remarks>
    /// <param name="customerRef">Which customer's methods.</param>
    /// <param name="methodRef">The method to be forgotten.</param>
    /// <param name="ct">Cancellation, observed while the request is in flight.</param>
    /// <returns>Completes once the method is removed.</returns>
    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct)
        => await CreateStoredCredentialService().RemoveMethodAsync(customerRef, methodRef, ct);

    private static async Task<string> SendRefundAsync(
        IAmeriabankApi client,
        string gatewayOrderId,
        long amountMinor,
        string currency,
        CancellationToken ct)
    {
        await client.RefundPaymentAsync(gatewayOrderId, AmeriabankAmounts.ToMajor(amountMinor, currency), ct);
        // The refund reference is the payment number itself, so several refunds of one payment
        // share it.
        return gatewayOrderId;
    }

    /// <summary>
    /// A new service and client are built per call, so every operation reads the current settings.
    /// </summary>
    private AmeriabankStoredCredentialService CreateStoredCredentialService()
        => new(CreateClient(), _statusMapper, BaseUrl(), _logger);

    private string BaseUrl()
    {
        // An unset testMode means the test gateway; only an explicit false reaches the live one.
        if (!IsTestMode())
        {
            return AmeriabankEndpoints.LiveBaseUrl;
        }

        return AmeriabankEndpoints.TestBaseUrl;
    }

    private IAmeriabankApi CreateClient()
    {
        var options = new AmeriabankClientOptions(BaseUrl(), Require(AmeriabankConfigKeys.ClientId), Require(AmeriabankConfigKeys.Username), Require(AmeriabankConfigKeys.Password));
        return new AmeriabankApiClient(_http, _pluginHttp, options, _logger);
    }

    /// <summary>
    /// Reads whether the plugin talks to the test gateway.
    /// </summary>
    /// <remarks>
    /// Defaults to the test gateway when unset, rather than to the live one.
    /// </remarks>
    private bool IsTestMode()
    {
        var value = GetConfig(AmeriabankConfigKeys.TestMode);
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        // bool.TryParse accepts only true or false in any letter case, so values such as 1 or yes
        // throw instead of choosing a gateway.
        if (!bool.TryParse(value, out var testMode))
        {
            throw new InvalidOperationException($"Ameriabank: '{AmeriabankConfigKeys.TestMode}' must be true or false.");
        }

        return testMode;
    }

    /// <summary>
    /// Reads the numeric currency code the account uses, defaulting to Armenian dram.
    /// </summary>
    private string Currency()
    {
        var value = GetConfig(AmeriabankConfigKeys.Currency);
        if (string.IsNullOrWhiteSpace(value))
        {
            return AmeriabankCurrencies.DefaultNumeric;
        }

        // A value ToNumeric cannot map throws rather than falling back to the default.
        return AmeriabankCurrencies.ToNumeric(value)
            ?? throw new InvalidOperationException("Ameriabank: 'currency' must be 051, 840, 978 or 643.");
    }

    /// <summary>
    /// Reads a setting that has no usable default.
    /// </summary>
    private string Require(string key)
    {
        var value = GetConfig(key);
        // A whitespace-only value counts as missing.
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        throw new InvalidOperationException($"Ameriabank: '{key}' setting is required.");
    }
}
