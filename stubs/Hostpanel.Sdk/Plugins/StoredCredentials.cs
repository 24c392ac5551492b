// Stand-in for the host's SDK (Hostpanel.Sdk), which cannot be had here: only what the plug-in and the example call.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>A stored card as the host shows it.</summary>
public sealed record SavedMethod(string MethodRef, string? Brand, string? Last4, int ExpiryMonth, int ExpiryYear, bool IsDefault);

/// <summary>Who the customer is.</summary>
public sealed record CredentialCustomerContext(string ClientReference);

/// <summary>The reference the gateway knows the customer by.</summary>
public sealed record CredentialCustomerResult(string CustomerRef);

/// <summary>A request to save a card outside a payment.</summary>
public sealed record SaveMethodContext(string CustomerRef);

/// <summary>A started save of a card, completed later under its session id.</summary>
public sealed record SaveMethodSession(string SessionId);

/// <summary>Whether a card was saved, and which.</summary>
public sealed record SavedMethodResult(bool Saved, SavedMethod? Method);

/// <summary>A charge of a stored card, made once per idempotency key.</summary>
public sealed record StoredChargeInstruction(
    string CustomerRef,
    string MethodRef,
    string IdempotencyKey,
    long AmountMinor,
    string Currency,
    string InvoiceReference,
    string? ReturnUrl = null);

/// <summary>What became of a charge of a stored card.</summary>
public sealed record StoredChargeResult
{
    /// <summary>Initializes a new instance of the <see cref="StoredChargeResult"/> record.</summary>
    public StoredChargeResult(
        StoredChargeOutcome outcome,
        string? transactionId = null,
        long? amountMinor = null,
        string? currency = null,
        string? actionUrl = null)
    {
        Outcome = outcome;
        TransactionId = transactionId;
        AmountMinor = amountMinor;
        Currency = currency;
        ActionUrl = actionUrl;
    }

    /// <summary>What became of the charge.</summary>
    public StoredChargeOutcome Outcome { get; }

    /// <summary>The gateway's transaction id, where the card was charged.</summary>
    public string? TransactionId { get; }

    /// <summary>The amount charged, in minor units.</summary>
    public long? AmountMinor { get; }

    /// <summary>The ISO 4217 numeric code of the currency charged.</summary>
    public string? Currency { get; }

    /// <summary>Where the payer authenticates the charge, when that is needed.</summary>
    public string? ActionUrl { get; }
}

/// <summary>An earlier charge looked up by its idempotency key.</summary>
public sealed record StoredChargeLookup(
    bool Found,
    StoredChargeOutcome? Outcome,
    string? TransactionId = null,
    long? AmountMinor = null,
    string? Currency = null,
    string? ActionUrl = null);

/// <summary>A gateway that keeps customers' cards and charges them.</summary>
public interface IStoredCredentialPlugin
{
    /// <summary>Names the reference the gateway knows the customer by.</summary>
    Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct);

    /// <summary>Starts saving a card outside a payment.</summary>
    Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct);

    /// <summary>Completes saving a card outside a payment.</summary>
    Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct);

    /// <summary>Charges a stored card, once per idempotency key.</summary>
    Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct);

    /// <summary>Finds an earlier charge by its idempotency key.</summary>
    Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct);

    /// <summary>Lists the customer's stored cards.</summary>
    Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct);

    /// <summary>Makes one of the customer's stored cards the default.</summary>
    Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct);

    /// <summary>Removes one of the customer's stored cards.</summary>
    Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct);
}
