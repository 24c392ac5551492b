using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Ameriabank.Domain;
using Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure;
using Renrelia.Hostpanel.Plugins.Ameriabank.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.Ameriabank.Tests;

/// <summary>The rules in Domain and Infrastructure/Json that the jobs rest on and that need no server.</summary>
public sealed class RuleTests
{
    [Fact]
    public void OrderNumberMapsToInvoiceIdFollowedBySeconds()
        => Assert.Equal(421700000000L, AmeriabankOrderIds.FromOrderNumber("INV42-1700000000"));

    [Theory]
    [InlineData("inv42-1700000000")]
    [InlineData("INV42")]
    [InlineData("INV-1700000000")]
    [InlineData("INV042-1700000000")]
    [InlineData("INV123456789-1700000000")]
    [InlineData("INV4x-1700000000")]
    [InlineData("INV42-170000000")]
    [InlineData("INV42-17000-00000")]
    [InlineData(" ")]
    public void OrderNumberOutsideTheFormatIsRefused(string orderNumber)
        => Assert.ThrowsAny<ArgumentException>(() => AmeriabankOrderIds.FromOrderNumber(orderNumber));

    [Fact]
    public void IdempotencyKeyGivesAStablePositiveOrderId()
    {
        var first = AmeriabankOrderIds.FromIdempotencyKey("key-1");
        Assert.Equal(first, AmeriabankOrderIds.FromIdempotencyKey("key-1"));
        Assert.NotEqual(first, AmeriabankOrderIds.FromIdempotencyKey("key-2"));
        Assert.InRange(first, 1L, 1_000_000_000_000_000_000L);
    }

    [Theory]
    [InlineData("051", "051")]
    [InlineData("51", "051")]
    [InlineData("0051", "051")]
    [InlineData("usd", "840")]
    [InlineData(" EUR ", "978")]
    [InlineData("643", "643")]
    [InlineData("-51", null)]
    [InlineData("999", null)]
    [InlineData("GBP", null)]
    [InlineData(" ", null)]
    public void CurrencyMapsToItsNumericCodeOrNothing(string value, string? expected)
        => Assert.Equal(expected, AmeriabankCurrencies.ToNumeric(value));

    [Theory]
    [InlineData("411111******4242", "4242")]
    [InlineData("424", null)]
    [InlineData("411111******42x2", null)]
    public void Last4TakesFourTrailingDigits(string pan, string? expected)
        => Assert.Equal(expected, AmeriabankCards.Last4(pan));

    [Theory]
    [InlineData("0927", 9, 2027)]
    [InlineData("202709", 9, 2027)]
    [InlineData("0199", 1, 2099)]
    [InlineData("1399", 0, 0)]
    [InlineData("202713", 0, 0)]
    [InlineData("09/27", 0, 0)]
    [InlineData("12345", 0, 0)]
    [InlineData("", 0, 0)]
    public void ExpiryDecodesByLength(string expDate, int month, int year)
        => Assert.Equal((month, year), AmeriabankCards.Expiry(expDate));

    [Theory]
    [InlineData(null, "am")]
    [InlineData(" ", "am")]
    [InlineData("hy", "am")]
    [InlineData("am", "am")]
    [InlineData(" RU", "ru")]
    [InlineData("en", "en")]
    [InlineData("de", "en")]
    public void PageLanguageDefaultsToArmenianAndFallsBackToEnglish(string? iso6391, string expected)
        => Assert.Equal(expected, AmeriabankLanguages.ToPageLanguage(iso6391));

    [Theory]
    [InlineData(null, null)]
    [InlineData(-10.0, null)]
    [InlineData(59.9, null)]
    [InlineData(60.0, 60)]
    [InlineData(300.7, 300)]
    [InlineData(5400.0, 1200)]
    public void TimeoutComesFromTheDueTime(double? secondsLeft, int? expected)
    {
        var now = new DateTimeOffset(2026, 12, 15, 0, 0, 0, TimeSpan.Zero);
        DateTimeOffset? dueAt = secondsLeft is { } s ? now.AddSeconds(s) : null;
        Assert.Equal(expected, AmeriabankTimeouts.FromDueAt(dueAt, now));
    }

    [Fact]
    public void CardHolderIsTheTrimmedReferenceOfAtMost64Characters()
    {
        Assert.Equal("client-7", AmeriabankCardHolders.FromClientReference(" client-7 "));
        Assert.Equal(64, AmeriabankCardHolders.FromClientReference(" " + new string('a', 64) + " ").Length);
    }

    [Theory]
    [InlineData("")]
    [InlineData("client 7")]
    [InlineData("client.7")]
    [InlineData("klient-\u00e9")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")]
    public void CardHolderOutsideTheAlphabetOrTooLongIsRefused(string reference)
        => Assert.ThrowsAny<ArgumentException>(() => AmeriabankCardHolders.FromClientReference(reference));

    [Theory]
    [InlineData("https://shop.example/return", true)]
    [InlineData("http://shop.example/return", false)]
    [InlineData("https://user:secret@shop.example/return", false)]
    [InlineData("/return", false)]
    [InlineData("not an address", false)]
    public void ReturnAddressMustBeAbsoluteHttpsWithoutUser(string url, bool allowed)
        => Assert.Equal(allowed, AmeriabankReturnUrl.IsAllowed(url));

    [Fact]
    public void AmountsConvertExactlyOrNotAtAll()
    {
        Assert.Equal(1500.00m, AmeriabankAmounts.ToMajor(150000, "051"));
        Assert.Equal(1250L, AmeriabankAmounts.ToMinor(12.50m, "051"));
        Assert.Null(AmeriabankAmounts.ToMinor(12.505m, "051"));
        Assert.Null(AmeriabankAmounts.ToMinor(decimal.MaxValue / 10, "840"));
        // An unknown currency is not an inexact amount: it propagates.
        Assert.Throws<ArgumentException>(() => AmeriabankAmounts.ToMinor(1m, "999"));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("  ", null)]
    [InlineData("\u0001\u0002", null)]
    [InlineData("\tHosting\n plan ", "Hosting plan")]
    public void DescriptionIsCleanedOfControlCharacters(string? description, string? expected)
        => Assert.Equal(expected, AmeriabankApiClient.SanitizeDescription(description));

    [Fact]
    public void LongDescriptionIsCutWithoutSplittingAPair()
    {
        Assert.Equal(99, AmeriabankApiClient.SanitizeDescription(new string('a', 120))!.Length);
        var split = new string('a', 98) + "\U0001F600" + new string('b', 20);
        Assert.Equal(new string('a', 98), AmeriabankApiClient.SanitizeDescription(split));
    }

    [Fact]
    public void JsonReadersIgnoreCaseAndNeverThrow()
    {
        var root = JsonDocument.Parse(
            """{"code":1,"Code":"2","Text":"  ","Flag":true,"Spaced":" 7 ","Big":"99999999999","Frac":"1.0","Sep":"1,000.50","Exp":"1e3"}""")
            .RootElement;
        Assert.Equal("1", AmeriabankJson.GetString(root, "CODE"));
        Assert.Null(AmeriabankJson.GetString(root, "Text"));
        Assert.Null(AmeriabankJson.GetString(root, "Flag"));
        Assert.Null(AmeriabankJson.GetString(root, "Missing"));
        Assert.Equal(7, AmeriabankJson.GetInt(root, "Spaced"));
        Assert.Null(AmeriabankJson.GetInt(root, "Big"));
        Assert.Null(AmeriabankJson.GetInt(root, "Frac"));
        Assert.Equal(1000.50m, AmeriabankJson.GetDecimal(root, "Sep"));
        Assert.Null(AmeriabankJson.GetDecimal(root, "Exp"));
        Assert.False(AmeriabankJson.TryFind(JsonDocument.Parse("[1]").RootElement, "code", out _));
    }
}
