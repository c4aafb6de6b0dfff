/*
 * Builds Deliverect credentials from per-call overrides, falling back to AppConfig values, then
 * asks one shared gateway for an access token. The gateway is a static property created once, so
 * token requests and ClearTokenCache act on the same instance. A non-success result is logged
 * through DebugHelper and still returned to the caller.
 */
using Jasmine.Deliverect.Core.Services;
using Jasmine.Deliverect.Core.DTOs;

namespace JasmineLocalAPI.Helpers.Deliverect;

/// <summary>
/// Bridge between JasmineLocalAPI and the Jasmine.Deliverect.Core library.
/// Thin wrapper — all token management and HTTP logic lives in the core library.
/// </summary>
public static class DeliverectAuthHelper
{
    public const string StagingBaseUrl    = "https://api.staging.deliverect.com";
    public const string ProductionBaseUrl = "https://api.deliverect.com";

    /// <summary>
    /// Asks the gateway for the base URL rather than choosing between the constants above.
    /// </summary>
    public static string GetBaseUrl(bool useProductionAPI)
        => DeliverectApiGateway.GetBaseUrl(useProductionAPI);

    public static DeliverectCredentials BuildCredentials(
        string clientIdOverride      = null,
        string clientSecretOverride  = null,
        string accountIdOverride     = null,
        bool?  useProductionOverride = null)
    {
        // An override that is null, empty or whitespace falls back to config; for example, "  "
        // yields AppConfig.Deliverect_Client_ID.
        string  clientId        = !string.IsNullOrWhiteSpace(clientIdOverride)     ? clientIdOverride     : AppConfig.Deliverect_Client_ID;
        string  clientSecret    = !string.IsNullOrWhiteSpace(clientSecretOverride) ? clientSecretOverride : AppConfig.Deliverect_Client_Secret;
        string  accountId       = !string.IsNullOrWhiteSpace(accountIdOverride)    ? accountIdOverride    : AppConfig.Deliverect_Account_ID;
        // Only a null override falls back, so an explicit false wins even when the config says
        // true.
        bool    useProduction   = useProductionOverride ?? AppConfig.Deliverect_UseProductionAPI;

        return new DeliverectCredentials(clientId, clientSecret, accountId, useProduction);
    }

    /// <summary>
    /// Returns (Code, Desc, AccessToken, AccountId, UseProductionApi).
    /// </summary>
    public static async Task<(string Code, string Desc, string AccessToken, string AccountId, bool UseProductionApi)>
        GetValidAccessTokenAsync(
            string              clientIdOverride     = null,
            string              clientSecretOverride = null,
            string              accountIdOverride    = null,
            bool?               useProductionOverride = null,
            System.Threading.CancellationToken cancellationToken = default)
    {
        var credentials = BuildCredentials(clientIdOverride, clientSecretOverride, accountIdOverride, useProductionOverride);
        var result      = await Gateway.GetValidAccessTokenAsync(credentials, cancellationToken).ConfigureAwait(false);

        // The comparison is exact and case-sensitive, so any other code, such as "success", is
        // logged.
        if (result.Code != "Success")
        {
            DebugHelper.Print("Deliverect OAuth Error ({0}): {1}", result.Code, result.Desc);
        }

        // The tuple is returned whatever the code, so callers must check Code before using
        // AccessToken.
        return (result.Code, result.Desc, result.AccessToken, result.AccountId, result.UseProductionApi);
    }

    /// <summary>
    /// Acts on the shared Gateway instance, so it affects every caller of GetValidAccessTokenAsync.
    /// </summary>
    public static void ClearTokenCache()
        => Gateway.ClearTokenCache();

    /// <summary>
    /// The single shared Gateway instance for the whole application lifetime.
    /// Routes Deliverect.Core debug output to DebugHelper.
    /// </summary>
    public static DeliverectApiGateway Gateway { get; } = new(
        httpClient:          null,
        currentTimeProvider: null,
        logger:             msg => DebugHelper.Print(msg)
    );
}
