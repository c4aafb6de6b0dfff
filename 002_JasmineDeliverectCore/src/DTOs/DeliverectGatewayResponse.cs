using System.Net;

namespace Jasmine.Deliverect.Core.DTOs;

/// <summary>
/// Unified Deliverect API response envelope.
/// </summary>
/// <param name="IsSuccess">True when request satisfies 2xx/204 contract.</param>
/// <param name="AuthFailed">True when request was rejected with 401/403.</param>
/// <param name="StatusCode">HTTP status code when response exists.</param>
/// <param name="ReasonPhrase">HTTP reason phrase when available.</param>
/// <param name="Body">Raw response body string when available.</param>
/// <param name="ErrorCode">Normalized application-level error code.</param>
/// <param name="ErrorMessage">Normalized application-level error message.</param>
public sealed record DeliverectGatewayResponse(
    bool IsSuccess,
    bool AuthFailed,
    HttpStatusCode? StatusCode,
    string? ReasonPhrase,
    string? Body,
    string? ErrorCode,
    string? ErrorMessage);
