namespace Jasmine.Deliverect.Core.Services;

/// <summary>
/// Why HMAC signature verification failed; None means it succeeded, other values name the failing
/// check.
/// </summary>
public enum DeliverectHmacFailureReason
{
    None = 0,

    MissingHeader = 1,

    MalformedHex = 2,

    SignatureMismatch = 3,
}
