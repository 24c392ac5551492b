/*
 * Runs each SDK job on a gateway built on the Recorder from Host.Bank(), so a test can check both
 * the result and the requests sent: their host, JSON body and the answer received. Between gateway
 * calls the handler from the same Host.Bank() is called directly to pay or decline as the
 * customer. xUnit creates a new instance of the class for every test, so the constructor gives
 * each test an empty bank and an empty record.
 */
using AmeriabankVpos;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Tests;

/// <summary>One short test a job: the gateway driven through the SDK's interfaces, on the VPOS stand-in.</summary>
public sealed class JobTests
{
    /// <summary>
    /// An https return URL; the same URL with http is refused in the first test.
    /// </summary>
    private const string ReturnUrl = "https://shop.example/return";
    private static readonly CancellationToken Ct = CancellationToken.None;
    private static readonly StoredChargeInstruction Charge = new("client-7", "client-7", "key-1", 2500, "051", "INV-9");

    private readonly AmeriabankVposHandler _vpos;
    private readonly Recorder _wire;
    private readonly IPaymentPlugin _payments;
    private readonly IPaymentCancelPlugin _cancels;
    private readonly IStoredCredentialPlugin _cards;

    public JobTests()
    {
        (_vpos, _wire) = Host.Bank();
        // The one gateway serves as all three interfaces, as in the console host.
        var gateway = Host.Gateway(_wire);
        (_payments, _cancels, _cards) = (gateway, gateway, gateway);
    }

    [Fact]
    public async Task CreatePaymentOpensThePageAndRegistersTheOrder()
    {
        // The order number INV42-1700000000 is expected as OrderID 421700000000, its digit groups
        // joined, and 150000 minor units as Amount 1500. The customer " client-7 " is expected
        // trimmed to CardHolderID client-7. A due time 300 seconds after Host.Now is expected as
        // Timeout 300.
        var session = await _payments.CreatePaymentAsync(
            new PaymentInstruction
            {
                OrderNumber = "INV42-1700000000", AmountMinor = 150000, ReturnUrl = ReturnUrl, Language = "en",
                SavePaymentMethod = true, CustomerRef = " client-7 ", DueAt = Host.Now.AddSeconds(300),
            },
            Ct);
        // The redirect names the payment page on the servicestest host, with the PaymentID the
        // bank returned and the requested language.
        Assert.Equal($"https://servicestest.ameriabank.am/VPOS/Payments/Pay?id={session.GatewayOrderId}&lang=en", session.RedirectUrl);
        var sent = Assert.Single(_wire.Calls).Body;
        Assert.Equal(421700000000L, (long)sent["OrderID"]!);
        Assert.Equal(1500m, (decimal)sent["Amount"]!);
        Assert.Equal("051", (string)sent["Currency"]!);
        Assert.Equal("client-7", (string)sent["CardHolderID"]!);
        Assert.Equal(300, (int)sent["Timeout"]!);

        // Without a customer or due time the body has neither CardHolderID nor Timeout, so those
        // fields are left out, not sent empty.
        await OpenAsync("INV43-1700000000", customer: null);
        Assert.False(_wire.Calls[1].Body.ContainsKey("CardHolderID"));
        Assert.False(_wire.Calls[1].Body.ContainsKey("Timeout"));

        await Assert.ThrowsAsync<ArgumentException>(() => _payments.CreatePaymentAsync(
            new PaymentInstruction { OrderNumber = "INV44-1700000000", AmountMinor = 100, ReturnUrl = "http://shop.example/return" }, Ct));
        // Still two calls: the http return URL is refused before any request is made.
        Assert.Equal(2, _wire.Calls.Count);
    }

    [Fact]
    public async Task GetStatusWalksTheStates()
    {
        var paid = await OpenAsync("INV1-1700000000", "client-7");
        Assert.Equal(GatewayPaymentState.Pending, (await _payments.GetStatusAsync(paid, Ct)).State);
        // The handler masks the card and binds it to client-7, because the payment was opened with
        // that holder.
        _vpos.Pay(paid, "4111110000004242", "1228");
        var status = await _payments.GetStatusAsync(paid, Ct);
        // 150000 minor units are the handler's Amount of 1500, deposited in full when paid.
        Assert.Equal((GatewayPaymentState.Paid, 150000L, "051"), (status.State, status.AmountMinor!.Value, status.Currency));
        // The transaction id is the rrn in the last recorded answer, the details this
        // GetStatusAsync just read.
        Assert.Equal((string)_wire.Calls[^1].Answer!["rrn"]!, status.TransactionId);
        // The saved card keeps the last four digits and splits MMYY 1228 into month 12 and year
        // 2028.
        Assert.Equal(new SavedMethod("client-7", null, "4242", 12, 2028, true), status.Card);

        var cancelled = await OpenAsync("INV2-1700000000");
        await _cancels.CancelPaymentAsync(cancelled, Ct);
        Assert.Equal(GatewayPaymentState.Cancelled, (await _payments.GetStatusAsync(cancelled, Ct)).State);

        var declined = await OpenAsync("INV3-1700000000");
        _vpos.Decline(declined);
        // The handler marks a declined payment with status 6 and code 05, which the gateway is
        // expected to report as Failed.
        Assert.Equal(GatewayPaymentState.Failed, (await _payments.GetStatusAsync(declined, Ct)).State);
    }

    [Fact]
    public async Task RefundSendsPartOfAPayment()
    {
        var id = await PaidAsync("INV1-1700000000");
        // RefundAsync returns the payment id; 50000 minor units go out as Amount 500 and the
        // handler approves with 00.
        Assert.Equal(id, await _payments.RefundAsync(id, 50000, Ct));
        var refund = Assert.Single(_wire.Of("RefundPayment"));
        Assert.Equal((500m, "00"), ((decimal)refund.Body["Amount"]!, (string)refund.Answer!["ResponseCode"]!));

        // A zero amount is refused before any request, so there is still one RefundPayment call.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _payments.RefundAsync(id, 0, Ct));
        Assert.Single(_wire.Of("RefundPayment"));
    }

    [Fact]
    public async Task RefundOnceSkipsWhatTheBankHasRefundedAlready()
    {
        var id = await PaidAsync("INV1-1700000000");
        await _payments.RefundAsync(id, 50000, Ct);
        // The bank's 500.00 does not cover 500.00 before plus 500.00 now: sent.
        Assert.Equal(id, await _payments.RefundAsync(new RefundInstruction("r1", id, 50000, 50000), Ct));
        // The bank's 1000.00 covers 500.00 before plus 300.00 now: skipped.
        Assert.Equal(id, await _payments.RefundAsync(new RefundInstruction("r2", id, 30000, 50000), Ct));
        // Only the first refund and r1 reach the bank, each 500; r2 returns the payment id without
        // a request.
        Assert.Equal([500m, 500m], _wire.Of("RefundPayment").Select(call => (decimal)call.Body["Amount"]!));
    }

    [Fact]
    public async Task CancelPaymentReversesOnceAndReportsWhatEndedBefore()
    {
        var open = await OpenAsync("INV1-1700000000");
        // The handler cancels only status 0 or 1, so the second cancel is refused and is expected
        // back as AlreadyReversed. A paid payment gives AlreadyCompleted with no id.
        Assert.Equal(new PaymentCancelResult(PaymentCancelOutcome.Reversed, open), await _cancels.CancelPaymentAsync(open, Ct));
        Assert.Equal(new PaymentCancelResult(PaymentCancelOutcome.AlreadyReversed, open), await _cancels.CancelPaymentAsync(open, Ct));
        var paid = await PaidAsync("INV2-1700000000");
        Assert.Equal(new PaymentCancelResult(PaymentCancelOutcome.AlreadyCompleted, null), await _cancels.CancelPaymentAsync(paid, Ct));
    }

    [Fact]
    public async Task EnsureCustomerNamesTheTrimmedCardHolder()
    {
        // The reference is trimmed; one with an inner space or 65 characters long is refused, and
        // none of these reach the bank.
        Assert.Equal("client-7", (await _cards.EnsureCustomerAsync(new CredentialCustomerContext(" client-7 "), Ct)).CustomerRef);
        await Assert.ThrowsAsync<ArgumentException>(() => _cards.EnsureCustomerAsync(new CredentialCustomerContext("client 7"), Ct));
        await Assert.ThrowsAsync<ArgumentException>(() => _cards.EnsureCustomerAsync(new CredentialCustomerContext(new string('a', 65)), Ct));
        Assert.Empty(_wire.Calls);
    }

    [Fact]
    public async Task SavingACardOutsideAPaymentIsRefused()
    {
        // Outside a payment, BeginSaveMethodAsync throws NotSupportedException and
        // CompleteSaveMethodAsync reports nothing saved.
        await Assert.ThrowsAsync<NotSupportedException>(() => _cards.BeginSaveMethodAsync(new SaveMethodContext("client-7"), Ct));
        Assert.Equal(new SavedMethodResult(false, null), await _cards.CompleteSaveMethodAsync("session-1", Ct));
    }

    [Fact]
    public async Task ChargeChargesOncePerKeyAndOnlyTheCustomersCard()
    {
        await PaidAsync("INV1-1700000000", "client-7");
        // PaidAsync with client-7 left an active binding, which this charge uses.
        var first = await _cards.ChargeAsync(Charge, Ct);
        Assert.Equal((StoredChargeOutcome.Succeeded, 2500L, "051"), (first.Outcome, first.AmountMinor!.Value, first.Currency));
        // A second charge with key-1 returns an equal result without a second MakeBindingPayment,
        // so one key charges once.
        Assert.Equal(first, await _cards.ChargeAsync(Charge, Ct));
        Assert.Single(_wire.Of("MakeBindingPayment"));

        var calls = _wire.Calls.Count;
        // Another customer's MethodRef is refused before any request.
        await Assert.ThrowsAsync<ArgumentException>(() => _cards.ChargeAsync(Charge with { MethodRef = "client-8" }, Ct));
        Assert.Equal(calls, _wire.Calls.Count);

        await _cards.RemoveMethodAsync("client-7", "client-7", Ct);
        // After removal the binding is inactive and the handler refuses binding payments with code
        // 20; a charge under a new key then reports Failed rather than throwing.
        Assert.Equal(StoredChargeOutcome.Failed, (await _cards.ChargeAsync(Charge with { IdempotencyKey = "key-2" }, Ct)).Outcome);
    }

    [Fact]
    public async Task FindChargeFindsAnEarlierCharge()
    {
        await PaidAsync("INV1-1700000000", "client-7");
        var charged = await _cards.ChargeAsync(Charge, Ct);
        Assert.Equal(
            new StoredChargeLookup(true, StoredChargeOutcome.Succeeded, charged.TransactionId, 2500, "051"),
            await _cards.FindChargeAsync("client-7", "key-1", Ct));
        // An unused key gives a lookup with found false and no details.
        Assert.Equal(new StoredChargeLookup(false, null), await _cards.FindChargeAsync("client-7", "key-unused", Ct));
    }

    [Fact]
    public async Task ListMethodsListsOnlyTheCustomersActiveCards()
    {
        await PaidAsync("INV1-1700000000", "client-7");
        await PaidAsync("INV2-1700000000", "client-8");
        await PaidAsync("INV3-1700000000", "client-9");
        await _cards.RemoveMethodAsync("client-9", "client-9", Ct);
        // The handler's GetBindings lists every holder's binding, inactive ones too, so one card
        // for client-7 and none for client-9 come from the gateway's own filtering.
        Assert.Equal(new SavedMethod("client-7", null, "4242", 12, 2028, true), Assert.Single(await _cards.ListMethodsAsync("client-7", Ct)));
        Assert.Empty(await _cards.ListMethodsAsync("client-9", Ct));
    }

    [Fact]
    public async Task SetDefaultMethodNeedsAnActiveCard()
    {
        await PaidAsync("INV1-1700000000", "client-7");
        await _cards.SetDefaultMethodAsync("client-7", "client-7", Ct);
        // client-8 has no binding, so setting its default throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _cards.SetDefaultMethodAsync("client-8", "client-8", Ct));
    }

    [Fact]
    public async Task RemoveMethodRemovesOnlyTheCustomersCard()
    {
        await PaidAsync("INV1-1700000000", "client-7");
        // Customer and method must match; a mismatch throws without any DeactivateBinding request.
        await Assert.ThrowsAsync<ArgumentException>(() => _cards.RemoveMethodAsync("client-7", "client-8", Ct));
        Assert.Empty(_wire.Of("DeactivateBinding"));
        await _cards.RemoveMethodAsync("client-7", "client-7", Ct);
        Assert.Empty(await _cards.ListMethodsAsync("client-7", Ct));
    }

    [Fact]
    public async Task SettingsAreReadOnEveryCall()
    {
        // A null clientId throws before any request is made.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Host.Gateway(_wire, null, ("clientId", null)).GetStatusAsync("1", Ct));
        Assert.Empty(_wire.Calls);

        await Host.Gateway(_wire, null, ("testMode", "false")).CreatePaymentAsync(
            new PaymentInstruction { OrderNumber = "INV1-1700000000", AmountMinor = 100, ReturnUrl = ReturnUrl }, Ct);
        // testMode false moves requests from the servicestest host to services.ameriabank.am.
        Assert.Equal("services.ameriabank.am", Assert.Single(_wire.Calls).Uri.Host);

        Assert.Equal("051", _payments.CurrencyCode);
        // The default currency is 051, "usd" in lower case gives 840, and GBP throws.
        Assert.Equal("840", Host.Gateway(_wire, null, ("currency", "usd")).CurrencyCode);
        Assert.Throws<InvalidOperationException>(() => Host.Gateway(_wire, null, ("currency", "GBP")).CurrencyCode);

        var refused = await Assert.ThrowsAsync<AmeriabankApiException>(() => Host.Gateway(_wire, null, ("password", "wrong")).GetStatusAsync("1", Ct));
        // A wrong password makes the handler answer 401, which the gateway is expected to report
        // as Unauthorized.
        Assert.Equal(AmeriabankFailureKind.Unauthorized, refused.Kind);
    }

    /// <summary>
    /// Opens a payment of 150000 minor units; the card is saved only when a customer is given.
    /// </summary>
    private async Task<string> OpenAsync(string orderNumber, string? customer = null)
        => (await _payments.CreatePaymentAsync(
            new PaymentInstruction
            {
                OrderNumber = orderNumber, AmountMinor = 150000, ReturnUrl = ReturnUrl,
                SavePaymentMethod = customer is not null, CustomerRef = customer,
            },
            Ct)).GatewayOrderId;

    /// <summary>
    /// Pays with the same card every time, so every bound card ends in 4242 and expires 12/2028.
    /// </summary>
    private async Task<string> PaidAsync(string orderNumber, string? customer = null)
    {
        var id = await OpenAsync(orderNumber, customer);
        _vpos.Pay(id, "4111110000004242", "1228");
        return id;
    }
}
