using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using System;
using JasmineLocalAPI.Helpers.Deliverect;

namespace JasmineLocalAPI.Helpers
{

    /// <summary>
    /// Static access to StaticConfig.Configuration. Get, GetFromSection and GetConnectionString
    /// return "NA" when a key is absent or configuration is unset. The Deliverect string getters
    /// fall back to "" instead, and they use the settings value unless it is blank.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// Generic configuration value from the app's configuration.
        /// If key exists in both section and root, section key takes precedence.
        /// if None found, returns "NA".
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string Get(string key) => StaticConfig.Configuration?["AppSettings:" + key] ?? StaticConfig.Configuration?[key] ?? "NA";

        /// <summary>
        /// Configuration value from a specific section.
        /// if None found, returns "NA".
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <returns>Value of key in given secion</returns>
        public static string GetFromSection(string section, string key) => StaticConfig.Configuration?[$"{section}:{key}"] ?? "NA";

        /// <summary>
        /// Configuration value from ConnectionString section in appconfig.json file.
        /// if None found, returns "NA".
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetConnectionString(string key) => StaticConfig.Configuration?.GetConnectionString(key) ?? "NA";

        /// <summary>
        /// POS Database Connection String.
        /// </summary>
        public static string POSConnString => GetConnectionString("POSConnString");

        /// <summary>
        /// Customer ID (Client ID).
        /// Prefers the appsettings.json value and uses the local database as fallback.
        /// </summary>
        public static long Customer_ID
        {
            get
            {
                // The configured value wins only if it parses as a long greater than zero. "0",
                // negative or non-numeric values fall through to the database, e.g. "Customer_ID":
                // "0".
                if (long.TryParse(StaticConfig.Configuration?["Customer_ID"], out var appCid) && appCid > 0)
                    return appCid;

                // Returns 0 when the database gives no usable row and nothing was cached before.
                return GetOutletIdentityFromPosSettings().customerId;
            }
        }

        /// <summary>
        /// Restaurant (Brand) ID. 
        /// Prefers the appsettings.json value and uses the local database as fallback.
        /// </summary>
        public static long Restaurant_ID
        {
            get
            {
                // Each ID is resolved on its own, so configuration can supply one ID while the
                // others come from the database row.
                if (long.TryParse(StaticConfig.Configuration?["Restaurant_ID"], out var appRid) && appRid > 0)
                    return appRid;

                return GetOutletIdentityFromPosSettings().restaurantId;
            }
        }

        /// <summary>
        /// Outlet_ID ID. 
        /// Prefers the appsettings.json value and uses the local database as fallback.
        /// </summary>
        public static long Outlet_ID
        {
            get
            {
                if (long.TryParse(StaticConfig.Configuration?["Outlet_ID"], out var appOid) && appOid > 0)
                    return appOid;

                return GetOutletIdentityFromPosSettings().outletId;
            }


        }

        /// <summary>
        /// Guards the three cache fields below. The fast path in GetOutletIdentityFromPosSettings
        /// reads them without the lock.
        /// </summary>
        private static readonly object _identityLock = new();
        private static (long customerId, long restaurantId, long outletId)? _cachedDbIdentity = null;
        private static DateTime _identityLastLoadedUtc = DateTime.MinValue;
        /// <summary>
        /// Also spaces out retries: the load time is stamped even after a failed load, so an
        /// unreachable database is queried at most once per 5 minutes.
        /// </summary>
        private static readonly TimeSpan IdentityCacheTtl = TimeSpan.FromMinutes(5);

        private static (long customerId, long restaurantId, long outletId) GetOutletIdentityFromPosSettings()
        {
            // The unlocked check keeps cache hits lock-free. The same check is repeated inside the
            // lock so threads that waited do not query again.
            if (_cachedDbIdentity.HasValue && (DateTime.UtcNow - _identityLastLoadedUtc) < IdentityCacheTtl)
                return _cachedDbIdentity.Value;

            lock (_identityLock)
            {
                if (_cachedDbIdentity.HasValue && (DateTime.UtcNow - _identityLastLoadedUtc) < IdentityCacheTtl)
                    return _cachedDbIdentity.Value;

                // Stays (0, 0, 0) if there is no connection string, no qualifying row, or an
                // exception.
                var identity = (0L, 0L, 0L);
                try
                {
                    var cs = POSConnString;
                    // "NA" is GetConnectionString's not-found value, so it has to be excluded
                    // explicitly.
                    if (!string.IsNullOrWhiteSpace(cs) && cs != "NA")
                    {
                        using var conn = new Microsoft.Data.SqlClient.SqlConnection(cs);
                        conn.Open();
                        // The filter means a row is read only when all three IDs are positive.
                        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                            SELECT TOP (1) Customer_ID, Restaurant_ID, Outlet_ID
                            FROM dbo.POSGeneralSettings
                            WHERE Customer_ID > 0 AND Restaurant_ID > 0 AND Outlet_ID > 0;", conn);
                        using var reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            // Convert.ToInt64 accepts int, bigint or decimal column types.
                            identity.Item1 = reader.IsDBNull(0) ? 0 : Convert.ToInt64(reader.GetValue(0));
                            identity.Item2 = reader.IsDBNull(1) ? 0 : Convert.ToInt64(reader.GetValue(1));
                            identity.Item3 = reader.IsDBNull(2) ? 0 : Convert.ToInt64(reader.GetValue(2));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so callers get zeros or the last cached
                    // identity.
                    DebugHelper.Print("AppConfig.GetOutletIdentityFromPosSettings fallback error: {0}", ex.Message);
                }

                // A failed load (Customer_ID 0) replaces the cache only when nothing is cached
                // yet. Otherwise the last good identity is kept and served for another TTL.
                if (identity.Item1 > 0 || !_cachedDbIdentity.HasValue)
                {
                    _cachedDbIdentity = identity;
                }
                _identityLastLoadedUtc = DateTime.UtcNow;
                // HasValue always holds here, because the branch above fills an empty cache.
                return _cachedDbIdentity.Value;
            }
        }

        
        /// <summary>
        /// Base URL for JRMS Cloud APIs.
        /// If key "CloudServices:BaseUrl" exists in appconfig.json, that value takes precedence.
        /// Else, returns a built-in default.
        /// </summary>
        public static string CloudServicesBaseUrl => StaticConfig.Configuration?["CloudServices:BaseUrl"] ?? "https://api.restaurantcloud.example/api/v1/";

        /// <summary>
        /// API Key for JRMS Cloud APIs.
        /// If key "CloudServices:ApiKey" exists in appconfig.json, that value takes precedence.
        /// Else, returns a placeholder default.
        /// </summary>
        public static string CloudServicesApiKey => StaticConfig.Configuration?["CloudServices:ApiKey"] ?? "YOUR_CLOUD_SERVICES_API_KEY";

        // ===== Runtime currency helpers, sourced from CloudRestaurantSettingsHelper.
        public static string Currency_Symbol => CloudRestaurantSettingsHelper.Currency_Symbol;
        public static int Currency_Minor_Unit => CloudRestaurantSettingsHelper.Currency_Minor_Unit;

        // ===== Deliverect Configuration Settings =====

        /// <summary>
        /// Enable flag for Deliverect integration.
        /// </summary>
        public static bool Deliverect_IsEnabled => DeliverectSettingsHelper.Current.IsEnabled;

        /// <summary>
        /// Deliverect Account ID.
        /// </summary>
        public static string Deliverect_Account_ID => string.IsNullOrWhiteSpace(DeliverectSettingsHelper.Current.Account_ID) ? (StaticConfig.Configuration?["Deliverect:Account_ID"] ?? "") : DeliverectSettingsHelper.Current.Account_ID;

        /// <summary>
        /// Deliverect Location (Store) ID. Authoritative value is read from the
        /// local Deliverect settings; only falls back to <c>appsettings.json</c>
        /// when the settings value is empty.
        /// </summary>
        public static string Deliverect_Location_ID => string.IsNullOrWhiteSpace(DeliverectSettingsHelper.Current.Location_ID) ? (StaticConfig.Configuration?["Deliverect:Location_ID"] ?? "") : DeliverectSettingsHelper.Current.Location_ID;

        /// <summary>
        /// Local Jasmine location ID stored in the Deliverect settings (trimmed),
        /// or an empty string when not set.
        /// </summary>
        public static string Deliverect_Jasmine_Location_ID =>
            DeliverectSettingsHelper.Current.Jasmine_Location_ID?.Trim() ?? string.Empty;

        /// <summary>
        /// The absolute public HTTPS URL that Deliverect webhook requests reach this
        /// local POS service (for example, ngrok tunnel). Prefers DB value over config.
        /// </summary>
        public static string Deliverect_PublicWebhookLocalUrl => string.IsNullOrWhiteSpace(DeliverectSettingsHelper.Current.PublicWebhookLocalUrl) ? (StaticConfig.Configuration?["Deliverect:PublicWebhookLocalUrl"] ?? "") : DeliverectSettingsHelper.Current.PublicWebhookLocalUrl;

        /// <summary>
        /// Deliverect Client ID (OAuth). Prefers DB value over config.
        /// </summary>
        public static string Deliverect_Client_ID => string.IsNullOrWhiteSpace(DeliverectSettingsHelper.Current.Client_ID) ? (StaticConfig.Configuration?["Deliverect:Client_ID"] ?? "") : DeliverectSettingsHelper.Current.Client_ID;

        /// <summary>
        /// Deliverect Client Secret (OAuth). Prefers DB value over config.
        /// </summary>
        public static string Deliverect_Client_Secret => string.IsNullOrWhiteSpace(DeliverectSettingsHelper.Current.Client_Secret) ? (StaticConfig.Configuration?["Deliverect:Client_Secret"] ?? "") : DeliverectSettingsHelper.Current.Client_Secret;

        /// <summary>
        /// Flag indicating if the Deliverect API endpoint is the production or staging URL.
        /// </summary>
        public static bool Deliverect_UseProductionAPI => DeliverectSettingsHelper.Current.UseProductionAPI;


        /// <summary>
        /// Automatically accept incoming Deliverect orders without manual confirmation.
        /// </summary>
        public static bool Deliverect_Auto_Accept => DeliverectSettingsHelper.Current.Auto_Accept;

        /// <summary>
        /// Automatically print KOT tickets upon order confirmation.
        /// </summary>
        public static bool Deliverect_Auto_Print => DeliverectSettingsHelper.Current.Auto_Print;

        /// <summary>
        /// Whether local HMAC validation is enabled for incoming Deliverect webhooks.
        /// </summary>
        public static bool Deliverect_EnableHmacValidation => DeliverectSettingsHelper.Current.EnableHmacValidation;

        /// <summary>
        /// Resolves the effective Deliverect webhook secret used to validate
        /// inbound webhooks. Prefers the per-outlet settings value and falls
        /// back to appsettings.json. Returns (secret, fromOutlet).
        /// </summary>
        internal static (string secret, bool fromOutlet) GetDeliverectWebhookSecret(
            DeliverectSettingsEntity settings)
        {
            var dbSecret = settings.WebhookSecret;
            // A whitespace-only outlet secret counts as unset. The flag tells the caller which
            // source was used.
            if (!string.IsNullOrWhiteSpace(dbSecret))
                return (dbSecret, true);

            // Returns "" when neither source has a secret.
            return (StaticConfig.Configuration?["Deliverect:WebhookSecret"] ?? "", false);
        }

        /// <summary>
        /// The update heartbeat poll interval (in seconds) period to fallback check for missed updates recorded upon connection dropouts.
        /// </summary>
        public static int Deliverect_Heartbeat_Interval_Sec => DeliverectSettingsHelper.Current.Heartbeat_Interval_Sec;

        /// <summary>
        /// Default preparation time (minutes) added to incoming Deliverect orders.
        /// </summary>
        public static int Deliverect_Default_Prep_Minutes => DeliverectSettingsHelper.Current.Default_Prep_Minutes;

    }


}
