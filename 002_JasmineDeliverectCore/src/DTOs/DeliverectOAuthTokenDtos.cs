using System.Text.Json.Serialization;

namespace Jasmine.Deliverect.Core.DTOs;

/// <summary>
/// Immutable local credentials used to request a Deliverect access token.
/// </summary>
/// <param name="ClientId">OAuth client identifier.</param>
/// <param name="ClientSecret">OAuth client secret.</param>
/// <param name="AccountId">Deliverect account identifier sent as token audience.</param>
/// <param name="UseProductionApi">True for production API; false for test API.</param>
public sealed record DeliverectCredentials(string ClientId, string ClientSecret, string AccountId, bool UseProductionApi);

/// <summary>
/// Token request payload sent to Deliverect OAuth endpoint.
/// </summary>
public sealed class DeliverectOAuthTokenRequest
{
    /// <summary>Gets or sets OAuth client id.</summary>
    [JsonPropertyName("client_id")]
    public string ClientId { get; set; } = string.Empty;

    /// <summary>Gets or sets OAuth client secret.</summary>
    [JsonPropertyName("client_secret")]
    public string ClientSecret { get; set; } = string.Empty;

    /// <summary>Gets or sets token audience.</summary>
    [JsonPropertyName("audience")]
    public string Audience { get; set; } = string.Empty;

    /// <summary>Gets or sets grant type.</summary>
    [JsonPropertyName("grant_type")]
    public string GrantType { get; set; } = "client_credentials";
}

/// <summary>
/// Token response payload returned by Deliverect OAuth endpoint.
/// </summary>
public sealed class DeliverectOAuthTokenResponse
{
    /// <summary>Gets or sets access token value.</summary>
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>Gets or sets token type.</summary>
    [JsonPropertyName("token_type")]
    public string TokenType { get; set; } = "Bearer";

    /// <summary>Gets or sets token lifetime in seconds.</summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; } = 86400;

    /// <summary>Gets or sets absolute expiry as unix timestamp when provided by response.</summary>
    [JsonPropertyName("expires_at")]
    public long? ExpiresAt { get; set; }
}

/// <summary>
/// Normalized token result consumed by gateway code.
/// </summary>
/// <param name="Code">Result code; "Success" means a usable token, anything else names the failure.</param>
/// <param name="Desc">Human-readable result text.</param>
/// <param name="AccessToken">Best-effort token value on success.</param>
/// <param name="AccountId">Deliverect account identifier.</param>
/// <param name="UseProductionApi">True for production API; false for test API.</param>
public sealed record DeliverectTokenResult(string Code, string Desc, string AccessToken, string AccountId, bool UseProductionApi);
