using System.Security.Cryptography;
using System.Text;

namespace Jasmine.Deliverect.Core.Services;

/// <summary>
/// Outcome of one signature check; FailureReason is None exactly when IsValid is true.
/// </summary>
public readonly record struct DeliverectHmacValidationResult(bool IsValid, DeliverectHmacFailureReason FailureReason);

/// <summary>
/// Checks the HMAC-SHA256 signature Deliverect sends with its webhooks: the hex-encoded HMAC of the
/// raw request body, keyed with the UTF-8 bytes of the webhook secret.
/// </summary>
public static class DeliverectHmacValidator
{
    /// <summary>
    /// Headers that may carry the signature, in the order they are tried.
    /// </summary>
    public static IReadOnlyList<string> SignatureHeaderCandidates { get; } = new[] { "x-server-authorization-hmac-sha256" };

    public static DeliverectHmacValidationResult Validate(byte[] body, string? signatureHeader, string secret)
    {
        if (string.IsNullOrWhiteSpace(signatureHeader))
            return new DeliverectHmacValidationResult(false, DeliverectHmacFailureReason.MissingSignatureHeader);

        byte[] received;
        try
        {
            received = Convert.FromHexString(signatureHeader.Trim());
        }
        catch (FormatException)
        {
            return new DeliverectHmacValidationResult(false, DeliverectHmacFailureReason.MalformedSignatureHeader);
        }

        // Fixed-time comparison, so the time taken does not tell how many leading bytes matched.
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), body);
        return CryptographicOperations.FixedTimeEquals(expected, received)
            ? new DeliverectHmacValidationResult(true, DeliverectHmacFailureReason.None)
            : new DeliverectHmacValidationResult(false, DeliverectHmacFailureReason.SignatureMismatch);
    }
}
