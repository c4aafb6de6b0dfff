using System.Security.Cryptography;
using System.Text;
using Jasmine.Deliverect.Core.Services;

namespace Jasmine.Tests.Deliverect;

public class DeliverectHmacValidatorTests
{
    private const string Secret = "whsec-test";
    private static readonly byte[] Body = Encoding.UTF8.GetBytes("{\"_id\":\"order-1\",\"status\":10}");

    private static string Sign(byte[] body) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), body)).ToLowerInvariant();

    [Fact]
    public void P13_accepts_the_hex_hmac_of_the_raw_body()
    {
        var result = DeliverectHmacValidator.Validate(Body, Sign(Body), Secret);
        Assert.True(result.IsValid);
        Assert.Equal(DeliverectHmacFailureReason.None, result.FailureReason);
    }

    [Theory]
    [InlineData(null, DeliverectHmacFailureReason.MissingSignatureHeader)]
    [InlineData("not-hex!", DeliverectHmacFailureReason.MalformedSignatureHeader)]
    [InlineData("other body", DeliverectHmacFailureReason.SignatureMismatch)]
    public void P13_refuses_missing_malformed_and_wrong_signatures(string? header, DeliverectHmacFailureReason reason)
    {
        // "other body" stands for a well-formed signature of a different payload.
        if (header == "other body") header = Sign(Encoding.UTF8.GetBytes("{\"_id\":\"order-2\"}"));
        var result = DeliverectHmacValidator.Validate(Body, header, Secret);
        Assert.False(result.IsValid);
        Assert.Equal(reason, result.FailureReason);
    }
}
