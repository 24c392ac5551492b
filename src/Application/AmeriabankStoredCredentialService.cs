using Renrelia.Hostpanel.Plugins.Ameriabank.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain.Enums;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Application;

/// <summary>
/// Reads a customer's Ameriabank card bindings, checks one as a customer's default,
/// removes it, and dispatches a merchant-initiated charge against one, using Ameriabank's
/// VPOS operations: GetBindings (which bindings <c>customerRef</c> holds),
/// DeactivateBinding (removing one at Ameriabank), and MakeBindingPayment.
/// </summary>
internal sealed class AmeriabankStoredCredentialService
{
    private readonly IAmeriabankApi _api;
    private readonly AmeriabankStatusMapper _statusMapper;
    private readonly string _baseUrl;
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="AmeriabankStoredCredentialService"/> class.
    /// </summary>
    /// <param name="api">The API client used for all stored-credential operations.</param>
    /// <param name="statusMapper">Maps Ameriabank <c>OrderStatus</c> codes to SDK status constants.</param>
    /// <param name="baseUrl">The Ameriabank merchant host used to build the payer redirect URL.</param>
    /// <param name="logger">The DI-supplied logger instance.</param>
    public AmeriabankStoredCredentialService(IAmeriabankApi api, AmeriabankStatusMapper statusMapper, string baseUrl, ILogger logger)
    {
        _api = api;
        _statusMapper = statusMapper;
        _baseUrl = baseUrl;
        _logger = logger;
    }

    // Methods Ameriabank reports against the customer's already-bound cards — specific to that card
    // holder. An inactive binding is not reported.
    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(customerRef);
        // GetBindings takes no customer, so the holder match and the active flag are filtered
        // here. The ordinal comparison means ids differing only in case do not match.
        var bindings = await _api.GetBindingsAsync(ct);
        return bindings
            .Where(binding => binding.IsActive && string.Equals(binding.CardHolderId, customerRef, StringComparison.Ordinal))
            .Select(binding => AmeriabankCards.ToSavedMethod(binding.CardHolderId, binding.CardPan, binding.ExpDate))
            .ToList();
    }

    // Ameriabank has no notion of a default card, so there is nothing to record — this just proves
    // the method is one of the customer's already-bound cards and returns normally.
    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        RequireOwnMethod(customerRef, methodRef);
        // Any active binding for the holder satisfies this, because the method ref has already
        // been proven equal to the customer ref.
        var methods = await ListMethodsAsync(customerRef, ct);
        if (methods.Count == 0)
        {
            throw new InvalidOperationException("The card holder has no active card binding.");
        }
    }

    // The own-method proof precedes the network call so a foreign methodRef never leaves the
    // plugin as a DeactivateBinding call.
    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        RequireOwnMethod(customerRef, methodRef);
        await _api.DeactivateBindingAsync(methodRef, ct);
    }

    // MakeBindingPayment names the card holder that owns the binding, the merchant order, the charge
    // amount and currency, and the invoice reference. A charge replayed with the same idempotency key
    // lands on the existing order's outcome rather than a duplicate charge.
    public async Task<StoredChargeResult> ChargeAsync(
        StoredChargeInstruction instruction,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // Ownership is checked before the lookup, so a foreign method neither reads an existing
        // order nor charges.
        RequireOwnMethod(instruction.CustomerRef, instruction.MethodRef);
        // The merchant order identifier is derived from the SDK's idempotency key.
        var orderId = AmeriabankOrderIds.FromIdempotencyKey(instruction.IdempotencyKey);
        // A replay returns the earlier outcome, whether succeeded, failed or pending, without
        // calling MakeBindingPayment again. Found is checked first because ToResult throws on a
        // lookup with no outcome.
        var existing = await FindByOrderIdAsync(orderId, ct);
        if (existing.Found)
        {
            return ToResult(existing);
        }
        var response = await _api.MakeBindingPaymentAsync(
            new AmeriabankBindingRequest(
                instruction.MethodRef,
                orderId,
                AmeriabankAmounts.ToMajor(instruction.AmountMinor, instruction.Currency),
                instruction.Currency,
                instruction.ReturnUrl,
                instruction.InvoiceReference,
                instruction.InvoiceReference),
            ct);

        // The payer page needs a payment id. An authentication request without one falls through
        // to the no-payment handling below.
        if (response.RequiresAuthentication && response.PaymentId is not null)
        {
            _logger.LogInformation(
                "Ameriabank stored charge for invoice {Invoice} needs the payer to authenticate",
                instruction.InvoiceReference);
            // Ameriabank's own payer page for this payment, where the payer authenticates the charge.
            var actionUrl = AmeriabankPaymentPage.BuildUrl(
                _baseUrl,
                response.PaymentId,
                AmeriabankLanguages.ToPageLanguage(iso6391: null));
            // No transaction id or amount is returned because nothing has settled yet.
            return new StoredChargeResult(StoredChargeOutcome.NeedsPayerAuthentication, actionUrl: actionUrl);
        }

        // With no payment there is nothing to read back. A success code here breaks the bank
        // contract and throws; any other code is a refusal reported as Failed.
        if (response.PaymentId is null)
        {
            if (response.ResponseCode == AmeriabankResponseCodes.OperationSuccess)
            {
                // A bank contract failure, not a card error: the charge was approved but carries
                // no payment to settle.
                throw new InvalidOperationException(
                    "MakeBindingPayment: the bank approved the charge but named no payment.");
            }

            _logger.LogWarning(
                "Ameriabank stored charge for invoice {Invoice} refused with code {Code}",
                instruction.InvoiceReference,
                response.ResponseCode);
            return new StoredChargeResult(StoredChargeOutcome.Failed);
        }

        // The outcome is read back from payment details rather than the charge response, so a
        // first charge and a replay map by the same rules.
        return ToResult(await ReadChargeAsync(response.PaymentId, ct));
    }

    // The SDK's charge-lookup reads the payment the charge dispatched, by the same idempotency key
    // the charge carried. An order with no recorded payment yields no charge.
    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(customerRef);
        // The derivation must match ChargeAsync's so this finds the order that charge created.
        return await FindByOrderIdAsync(AmeriabankOrderIds.FromIdempotencyKey(idempotencyKey), ct);
    }

    private static void RequireOwnMethod(string customerRef, string methodRef)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(customerRef);
        ArgumentException.ThrowIfNullOrWhiteSpace(methodRef);
        // A method ref is the card holder id itself, which is why ownership is plain ordinal
        // equality.
        if (!string.Equals(customerRef, methodRef, StringComparison.Ordinal))
        {
            throw new ArgumentException("The method is not the customer's card binding.", nameof(methodRef));
        }
    }

    // An order the bank holds no payment for is a fact the idempotent reads (a replayed
    // charge, a first status poll) must be able to answer.
    private async Task<StoredChargeLookup> FindByOrderIdAsync(long orderId, CancellationToken ct)
    {
        // A null payment id yields Found false with no outcome.
        var paymentId = await _api.FindPaymentIdAsync(orderId, ct);
        return paymentId is null ? new StoredChargeLookup(false, null) : await ReadChargeAsync(paymentId, ct);
    }

    private async Task<StoredChargeLookup> ReadChargeAsync(string paymentId, CancellationToken ct)
    {
        var details = await _api.GetPaymentDetailsAsync(paymentId, ct);
        var status = _statusMapper.Map(details, paymentId);
        // Cancelled counts as Failed. Pending, including a deposited payment held back by the
        // mapper, is still reported as found.
        return status.State switch
        {
            GatewayPaymentState.Paid => new StoredChargeLookup(
                true,
                StoredChargeOutcome.Succeeded,
                status.TransactionId,
                status.AmountMinor,
                status.Currency),
            GatewayPaymentState.Failed or GatewayPaymentState.Cancelled => new StoredChargeLookup(
                true,
                StoredChargeOutcome.Failed),
            _ => new StoredChargeLookup(true, StoredChargeOutcome.Pending),
        };
    }

    /// <summary>
    /// This throws only for a lookup with no outcome. Callers pass either a found lookup or one
    /// built by ReadChargeAsync, which always sets an outcome.
    /// </summary>
    private static StoredChargeResult ToResult(StoredChargeLookup lookup) => lookup.Outcome is { } outcome
        ? new StoredChargeResult(outcome, lookup.TransactionId, lookup.AmountMinor, lookup.Currency, lookup.ActionUrl)
        : throw new ArgumentException("The lookup found no charge.", nameof(lookup));
}
