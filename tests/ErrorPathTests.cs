/*
 * Drives the gateway through Host.Gateway on Scripted handlers whose answers each test writes
 * itself, to check how faults are classed. The checks cover the type and Kind of the thrown
 * AmeriabankApiException, its GatewayCode and, for timeouts, the inner PluginHttpException. One
 * theory calls AmeriabankStatusMapper directly, without HTTP, to pin down when a deposited payment
 * counts as paid. Each test builds its own gateway, so none share state.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Ameriabank.Application;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain;
using Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Tests;

/// <summary>The error paths the jobs rest on, with answers the VPOS stand-in never gives.</summary>
public sealed class ErrorPathTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    /// <summary>
    /// Both charge tests send this same instruction; only the scripted answers differ.
    /// </summary>
    private static readonly StoredChargeInstruction Charge = new("client-7", "client-7", "key-1", 2500, "051", "INV-9");

    /// <summary>
    /// Every fault, from an HTTP 307 to a thrown HttpRequestException, is expected to end as Kind
    /// Transport.
    /// </summary>
    [Theory]
    [InlineData("redirect status")]
    [InlineData("redirect to another host")]
    [InlineData("body over the limit")]
    [InlineData("not JSON")]
    [InlineData("not an object")]
    [InlineData("transport failure")]
    public async Task AnAnswerThatIsNoAnswerIsATransportFault(string fault)
    {
        // Each answer would read as a pending payment if the check it aims at were missing.
        var bank = new Scripted((request, _) => Task.FromResult(fault switch
        {
            "redirect status" => Scripted.Json("{}", request, HttpStatusCode.TemporaryRedirect),
            "redirect to another host" => Scripted.Json("{}", new HttpRequestMessage(HttpMethod.Post, "https://elsewhere.example/api/VPOS/GetPaymentDetails")),
            "body over the limit" => Scripted.Json(new string(' ', 1024 * 1024) + "{}", request),
            "not JSON" => Scripted.Json("<html></html>", request),
            "not an object" => Scripted.Json("[]", request),
            _ => throw new HttpRequestException("Connection refused."),
        }));
        // The oversized body is 1,048,576 spaces before {}, so it is still valid JSON and only its
        // size is at issue. The other host is named by the response's RequestMessage, not by the
        // request the gateway sent.
        var error = await Assert.ThrowsAsync<AmeriabankApiException>(() => Host.Gateway(bank).GetStatusAsync("1", Ct));
        Assert.Equal("Transport", error.Kind.ToString());
    }

    [Fact]
    public async Task ATimeoutIsATransportFault()
    {
        // FakeTimeProvider's clock moves only on Advance, so the timeout fires when the test
        // advances it and never with real time.
        var time = new FakeTimeProvider(Host.Now);
        // reached is set when the request arrives, so the 30 seconds are advanced only once the
        // request is in flight.
        var reached = new TaskCompletionSource();
        var bank = new Scripted(async (_, ct) =>
        {
            reached.SetResult();
            // Task.Delay with Timeout.Infinite ends only when ct is cancelled, and then by
            // throwing, so the throw below never runs.
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException("unreachable");
        });
        var call = Host.Gateway(bank, time).GetStatusAsync("1", Ct);
        await reached.Task;
        // 30 seconds of fake time must be enough to pass the gateway's request timeout.
        time.Advance(TimeSpan.FromSeconds(30));
        var error = await Assert.ThrowsAsync<AmeriabankApiException>(() => call);
        // A timeout is told apart from other transport faults only through the inner
        // PluginHttpException's Fault.
        Assert.Equal(PluginHttpFault.Timeout, Assert.IsType<PluginHttpException>(error.InnerException).Fault);
    }

    /// <summary>
    /// InitPayment accepts the number 1, as the in-memory handler answers, and the others accept
    /// "00", so each row checks that a code is judged by its own operation. 7 from InitPayment and
    /// "05" elsewhere are refusals carrying that code. {} from RefundPayment is a refusal without
    /// one. An accepted code with no PaymentID is a Transport fault.
    /// </summary>
    [Theory]
    [InlineData("InitPayment", """{"ResponseCode":7}""", "Gateway", "7")]
    [InlineData("InitPayment", """{"ResponseCode":1}""", "Transport", null)]
    [InlineData("RefundPayment", """{"ResponseCode":"05"}""", "Gateway", "05")]
    [InlineData("RefundPayment", "{}", "Gateway", null)]
    [InlineData("GetPaymentDetails", """{"ResponseCode":"05"}""", "Gateway", "05")]
    [InlineData("GetPaymentId", """{"ResponseCode":"05"}""", "Gateway", "05")]
    [InlineData("GetPaymentId", """{"ResponseCode":"00"}""", "Transport", null)]
    public async Task EachOperationJudgesItsOwnCode(string operation, string answer, string kind, string? code)
    {
        // Every operation other than the one under test answers {}.
        var gateway = Host.Gateway(new Scripted(op => op == operation ? answer : "{}"));
        Func<Task> call = operation switch
        {
            "InitPayment" => () => gateway.CreatePaymentAsync(
                new PaymentInstruction { OrderNumber = "INV1-1700000000", AmountMinor = 100, ReturnUrl = "https://shop.example/return" }, Ct),
            "RefundPayment" => () => gateway.RefundAsync("1", 100, Ct),
            "GetPaymentId" => () => gateway.FindChargeAsync("client-7", "key-1", Ct),
            _ => () => gateway.GetStatusAsync("1", Ct),
        };
        var error = await Assert.ThrowsAsync<AmeriabankApiException>(call);
        Assert.Equal((kind, code), (error.Kind.ToString(), error.GatewayCode));
    }

    [Fact]
    public async Task AChargeThatNeedsThePayerToAuthenticateNamesThePaymentPage()
    {
        // GetPaymentId answers "12", so no earlier charge is found, and the charge answer carries
        // an AcsUrl. The expected ActionUrl is still the payment page for id 77 with lang=am, not
        // the AcsUrl.
        var bank = new Scripted(op => op == "GetPaymentId"
            ? """{"ResponseCode":"12"}"""
            : """{"ResponseCode":"00","PaymentID":"77","AcsUrl":"https://acs.example/challenge"}""");
        var result = await Host.Gateway(bank).ChargeAsync(Charge, Ct);
        Assert.Equal(StoredChargeOutcome.NeedsPayerAuthentication, result.Outcome);
        Assert.Equal("https://servicestest.ameriabank.am/VPOS/Payments/Pay?id=77&lang=am", result.ActionUrl);
    }

    [Fact]
    public async Task AChargeApprovedWithoutAPaymentBreaksTheContract()
    {
        // An approved charge answer without a PaymentID is expected to throw
        // InvalidOperationException, not an AmeriabankApiException.
        var bank = new Scripted(op => op == "GetPaymentId" ? """{"ResponseCode":"12"}""" : """{"ResponseCode":"00"}""");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Host.Gateway(bank).ChargeAsync(Charge, Ct));
    }

    /// <summary>
    /// A refusal code or a currency other than 051 stays pending. With code 00 and currency 051,
    /// deposited 10 gives 1000 minor units and deposited 0 with approved 20 gives 2000. Nothing
    /// approved or deposited stays pending, and so does approved 0 with deposited 15.005, which is
    /// 1500.5 minor units.
    /// </summary>
    [Theory]
    [InlineData("05", "051", 1500, 1500, null)]
    [InlineData("00", "999", 1500, 1500, null)]
    [InlineData("00", "051", 0, 0, null)]
    [InlineData("00", "051", 0, 15.005, null)]
    [InlineData("00", "051", 20, 10, 1000L)]
    [InlineData("00", "051", 20, 0, 2000L)]
    public void ADepositedPaymentIsPaidOnlyWithAnExactAmount(string code, string currency, double approved, double deposited, long? paidMinor)
    {
        // C# attribute arguments cannot be decimal, so the amounts arrive as double and are cast
        // here.
        var details = new AmeriabankPaymentDetails(code, 2, null, null, (decimal)approved, (decimal)deposited, currency, "rrn-1", null);
        var status = new AmeriabankStatusMapper(NullLogger.Instance).Map(details, "1");
        Assert.Equal(paidMinor is null ? GatewayPaymentState.Pending : GatewayPaymentState.Paid, status.State);
        Assert.Equal(paidMinor, status.AmountMinor);
    }

    [Fact]
    public async Task ACancelRefusalForAnyOtherStatusIsRethrown()
    {
        // With OrderStatus 1 a refused cancel is not turned into an AlreadyReversed or
        // AlreadyCompleted result but thrown with code 05.
        var bank = new Scripted(op => op == "CancelPayment" ? """{"ResponseCode":"05"}""" : """{"ResponseCode":"00","OrderStatus":1}""");
        var error = await Assert.ThrowsAsync<AmeriabankApiException>(() => Host.Gateway(bank).CancelPaymentAsync("1", Ct));
        Assert.Equal("05", error.GatewayCode);
    }

    /// <summary>
    /// RefundedAmount 10.005 is not a whole number of minor units and counts as a Transport fault;
    /// a refused details query throws with its code.
    /// </summary>
    [Theory]
    [InlineData("""{"ResponseCode":"00","OrderStatus":2,"RefundedAmount":10.005}""", "Transport", null)]
    [InlineData("""{"ResponseCode":"05","OrderStatus":2}""", "Gateway", "05")]
    public async Task RefundOnceStopsOnAnInexactTotalOrARefusal(string details, string kind, string? code)
    {
        // Every call except GetPaymentDetails answers "00", so the error can only come from
        // reading the details.
        var bank = new Scripted(op => op == "GetPaymentDetails" ? details : """{"ResponseCode":"00"}""");
        var error = await Assert.ThrowsAsync<AmeriabankApiException>(
            () => Host.Gateway(bank).RefundAsync(new RefundInstruction("r1", "1", 100, 0), Ct));
        Assert.Equal((kind, code), (error.Kind.ToString(), error.GatewayCode));
    }
}
