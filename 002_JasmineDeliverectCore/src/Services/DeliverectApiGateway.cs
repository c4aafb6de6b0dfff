using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Jasmine.Deliverect.Core.DTOs;

namespace Jasmine.Deliverect.Core.Services;

/// <summary>
/// Single entry point for calls to the Deliverect API. It holds one OAuth access token per set of
/// credentials (client-credentials grant), reuses it until it expires, and when a call is refused
/// for its token, fetches a new one and sends a freshly built request once more.
/// </summary>
public sealed class DeliverectApiGateway
{
    public const string StagingBaseUrl = "https://api.staging.deliverect.com";
    public const string ProductionBaseUrl = "https://api.deliverect.com";

    /// <summary>
    /// When set, every call goes to this base address instead of the production or staging API
    /// (for example a local stand-in of the API).
    /// </summary>
    public static string? BaseUrlOverride { get; set; }

    private readonly HttpClient _httpClient;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string> _log;
    private readonly ConcurrentDictionary<DeliverectCredentials, (string AccessToken, DateTimeOffset ExpiresAt)> _tokens = new();
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    /// <summary>
    /// Any argument left null gets its default: a new HttpClient, the system clock, no logging.
    /// </summary>
    public DeliverectApiGateway(HttpClient? httpClient, Func<DateTimeOffset>? currentTimeProvider, Action<string>? logger)
    {
        _httpClient = httpClient ?? new HttpClient();
        _now = currentTimeProvider ?? (() => DateTimeOffset.UtcNow);
        _log = logger ?? (_ => { });
    }

    /// <summary>
    /// Base address without a trailing slash; callers append paths that start with "/".
    /// </summary>
    public static string GetBaseUrl(bool useProduction)
    {
        var overrideUrl = BaseUrlOverride;
        if (!string.IsNullOrWhiteSpace(overrideUrl))
            return overrideUrl.TrimEnd('/');
        return useProduction ? ProductionBaseUrl : StagingBaseUrl;
    }

    /// <summary>
    /// Returns the cached token for these credentials while it is still valid, otherwise fetches a
    /// new one. Code is "Success" when AccessToken holds a usable token.
    /// </summary>
    public async Task<DeliverectTokenResult> GetValidAccessTokenAsync(DeliverectCredentials credentials, CancellationToken cancellationToken)
    {
        await _tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_tokens.TryGetValue(credentials, out var cached) && _now() < cached.ExpiresAt)
                return Result(credentials, "Success", "Cached access token is valid.", cached.AccessToken);

            return await FetchTokenAsync(credentials, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Drops every cached token, so the next call of each caller fetches a new one.
    /// </summary>
    public void ClearTokenCache()
        => _tokens.Clear();

    /// <summary>
    /// Sends the request that requestFactory builds for the base URL, with the bearer token. When
    /// the reply is a 401, or isTokenRejected says the token was refused, the token is renewed and
    /// a new request from the factory is sent once more. Network errors and cancellation are
    /// thrown to the caller.
    /// </summary>
    public async Task<DeliverectGatewayResponse> SendAuthorizedAsync(
        DeliverectCredentials credentials,
        Func<string, HttpRequestMessage> requestFactory,
        Func<HttpStatusCode, string, bool>? isTokenRejected,
        CancellationToken cancellationToken)
    {
        var baseUrl = GetBaseUrl(credentials.UseProductionApi);
        var token = await GetValidAccessTokenAsync(credentials, cancellationToken).ConfigureAwait(false);

        for (int attempt = 1; ; attempt++)
        {
            if (token.Code != "Success")
                return new DeliverectGatewayResponse(false, true, null, null, null, token.Code, token.Desc);

            using var request = requestFactory(baseUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            bool tokenRejected = response.StatusCode == HttpStatusCode.Unauthorized
                                 || (isTokenRejected?.Invoke(response.StatusCode, body) ?? false);

            if (tokenRejected && attempt == 1)
            {
                _log($"Deliverect API refused the access token (HTTP {(int)response.StatusCode}) for {request.RequestUri}; renewing it and retrying once.");
                token = await RenewTokenAsync(credentials, token.AccessToken, cancellationToken).ConfigureAwait(false);
                continue;
            }

            bool authFailed = tokenRejected || response.StatusCode == HttpStatusCode.Forbidden;
            if (response.IsSuccessStatusCode && !tokenRejected)
                return new DeliverectGatewayResponse(true, false, response.StatusCode, response.ReasonPhrase, body, null, null);

            string message = $"Deliverect API answered HTTP {(int)response.StatusCode} ({response.ReasonPhrase}): {body}";
            _log(message);
            return new DeliverectGatewayResponse(false, authFailed, response.StatusCode, response.ReasonPhrase, body,
                authFailed ? "AuthFailed" : "HttpError", message);
        }
    }

    /// <summary>
    /// Forgets the refused token (unless another caller already replaced it) and gets a valid one.
    /// </summary>
    private async Task<DeliverectTokenResult> RenewTokenAsync(DeliverectCredentials credentials, string refusedToken, CancellationToken cancellationToken)
    {
        await _tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_tokens.TryGetValue(credentials, out var cached) && cached.AccessToken != refusedToken && _now() < cached.ExpiresAt)
                return Result(credentials, "Success", "Access token was renewed by another request.", cached.AccessToken);

            _tokens.TryRemove(credentials, out _);
            return await FetchTokenAsync(credentials, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Asks the OAuth endpoint for a token and caches it. Called with _tokenLock held.
    /// </summary>
    private async Task<DeliverectTokenResult> FetchTokenAsync(DeliverectCredentials credentials, CancellationToken cancellationToken)
    {
        var tokenUrl = GetBaseUrl(credentials.UseProductionApi) + "/oauth/token";
        var payload = new DeliverectOAuthTokenRequest
        {
            ClientId = credentials.ClientId,
            ClientSecret = credentials.ClientSecret,
            Audience = credentials.AccountId
        };

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(tokenUrl, payload, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _log($"Deliverect OAuth token request refused: HTTP {(int)response.StatusCode} {body}");
                return Result(credentials, "AuthFailed", $"Deliverect OAuth answered HTTP {(int)response.StatusCode} ({response.ReasonPhrase}): {body}", string.Empty);
            }

            var token = System.Text.Json.JsonSerializer.Deserialize<DeliverectOAuthTokenResponse>(body);
            if (token == null || string.IsNullOrWhiteSpace(token.AccessToken))
                return Result(credentials, "InvalidResponse", "Deliverect OAuth answer carried no access token.", string.Empty);

            // expires_at (unix seconds) wins when given; otherwise the lifetime counts from now.
            var expiresAt = token.ExpiresAt.HasValue
                ? DateTimeOffset.FromUnixTimeSeconds(token.ExpiresAt.Value)
                : _now().AddSeconds(token.ExpiresIn);
            _tokens[credentials] = (token.AccessToken, expiresAt);
            _log($"Deliverect access token acquired for account {credentials.AccountId}, valid until {expiresAt:u}.");
            return Result(credentials, "Success", "Access token acquired.", token.AccessToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _log($"Deliverect OAuth token request failed: {ex.Message}");
            return Result(credentials, "Exception", $"Deliverect OAuth token request failed: {ex.Message}", string.Empty);
        }
    }

    private static DeliverectTokenResult Result(DeliverectCredentials credentials, string code, string desc, string accessToken)
        => new(code, desc, accessToken, credentials.AccountId, credentials.UseProductionApi);
}
