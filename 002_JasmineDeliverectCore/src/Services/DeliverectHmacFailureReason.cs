/*
 * Enumerates HMAC signature failure reasons; None, zero, is the enum's default value.
 */
namespace Jasmine.Deliverect.Core.Services;

public enum DeliverectHmacFailureReason
{
    None = 0,

    MissingSignatureHeader = 1,

    MalformedSignatureHeader = 2,

    SignatureMismatch = 3,
}
