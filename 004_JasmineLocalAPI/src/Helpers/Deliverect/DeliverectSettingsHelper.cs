using System;
using JasmineLocalAPI.Helpers.Deliverect;

namespace JasmineLocalAPI.Helpers.Deliverect
{
    public static class DeliverectSettingsHelper
    {
        private static DateTime _lastLoadedUtc = DateTime.MinValue;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);
        private static readonly object _syncLock = new object();

        private static DeliverectSettingsEntity? _cachedSettings;

        /// <summary>
        /// Provides synchronous, cached access to the current Deliverect settings.
        /// </summary>
        public static DeliverectSettingsEntity Current
        {
            get
            {
                return GetSettings();
            }
        }

        /// <summary>
        /// Gets the cached settings, optionally forcing a refresh from the database.
        /// </summary>
        public static DeliverectSettingsEntity GetSettings(bool forceRefresh = false)
        {
            // Fast path without the lock: a warm cache within the 60-second TTL is returned
            // directly, so most reads never contend on _syncLock.
            // Read once, so a reset by another thread between the check and the return cannot
            // turn the result into null.
            var cached = _cachedSettings;
            if (!forceRefresh && cached != null && (DateTime.UtcNow - _lastLoadedUtc) < CacheTtl)
            {
                return cached;
            }

            lock (_syncLock)
            {
                // Re-checked under the lock so that threads queued behind a loader reuse its
                // result instead of each querying the database again.
                if (!forceRefresh && _cachedSettings != null && (DateTime.UtcNow - _lastLoadedUtc) < CacheTtl)
                {
                    return _cachedSettings;
                }

                var (status, error, freshSettings) = LoadFromDatabase();
                if (status == "OK" && freshSettings != null)
                {
                    _cachedSettings = freshSettings;
                    _lastLoadedUtc = DateTime.UtcNow;
                }
                else
                {
                    // Keep previous state valid
                    if (_cachedSettings == null)
                    {
                        _cachedSettings = new DeliverectSettingsEntity();
                        _lastLoadedUtc = DateTime.UtcNow;
                    }
                    DebugHelper.Print("DeliverectSettingsHelper: Notice - {0} ({1})", error, status);
                }

                return _cachedSettings;
            }
        }

        /// <summary>
        /// Reloads the Deliverect settings from the database synchronously, invalidating the current memory cache.
        /// </summary>
        public static DeliverectSettingsEntity ReloadSettings()
        {
            // Expiring the cache inside the same lock sends other readers to the lock, where they
            // wait for the reload instead of seeing the old settings after the token cache has been
            // dropped. The old settings stay as the fallback when the reload fails.
            lock (_syncLock)
            {
                _lastLoadedUtc = DateTime.MinValue;
                // OAuth tokens are cleared together with the settings, since new credentials must
                // not reuse a token issued under the old ones.
                DeliverectAuthHelper.ClearTokenCache();
                // GetSettings takes _syncLock again; this works because C# locks are re-entrant
                // for the thread that holds them.
                return GetSettings(forceRefresh: true);
            }
        }

        /// <summary>
        /// Manually clears the static cache of Deliverect settings and OAuth tokens, forcing a fresh DB read.
        /// </summary>
        public static void InvalidateCache()
        {
            lock (_syncLock)
            {
                _lastLoadedUtc = DateTime.MinValue;
                _cachedSettings = null;
                DeliverectAuthHelper.ClearTokenCache();
            }
        }

        /// <summary>
        /// Loads Deliverect configuration from dbo.DeliverectSettings database table.
        /// </summary>
        public static (string Status, string Error, DeliverectSettingsEntity? Settings) LoadFromDatabase()
        {
            // With several rows, an enabled one wins, then the most recently updated, then the
            // most recently created; a table holding only disabled rows still yields one.
            const string sql = @"
                SELECT TOP 1
                    Customer_ID,
                    Restaurant_ID,
                    Outlet_ID,
                    isEnabled,
                    Client_ID,
                    Client_Secret,
                    Account_ID,
                    Location_ID,
                    Jasmine_Location_ID,
                    useProductionAPI,
                    PublicWebhookLocalUrl,
                    EnableHmacValidation,
                    WebhookSecret,
                    Auto_Accept,
                    Auto_Print,
                    Heartbeat_Interval_Sec,
                    Default_Prep_Minutes
                FROM dbo.DeliverectSettings
                ORDER BY isEnabled DESC, Updated_DateTime DESC, Created_DateTime DESC;";

            var (status, error, dt) = DatabaseHelper.ExecuteQuery(sql);
            // The status strings "DbError", "NotFound" and "OK" are what GetSettings checks; only
            // "OK" replaces the cache.
            if (status != "OK" || dt == null)
            {
                return ("DbError", "Failed to query dbo.DeliverectSettings: " + error, null);
            }

            if (dt.Rows.Count == 0)
            {
                return ("NotFound", "No configuration found in dbo.DeliverectSettings.", null);
            }

            var row = dt.Rows[0];
            var settings = new DeliverectSettingsEntity
            {
                Customer_ID = row["Customer_ID"] != DBNull.Value ? Convert.ToInt64(row["Customer_ID"]) : 0,
                Restaurant_ID = row["Restaurant_ID"] != DBNull.Value ? Convert.ToInt64(row["Restaurant_ID"]) : 0,
                Outlet_ID = row["Outlet_ID"] != DBNull.Value ? Convert.ToInt64(row["Outlet_ID"]) : 0,
                IsEnabled = row["isEnabled"] != DBNull.Value && Convert.ToBoolean(row["isEnabled"]),
                Client_ID = row["Client_ID"] != DBNull.Value ? row["Client_ID"].ToString()?.Trim() ?? string.Empty : string.Empty,
                Client_Secret = row["Client_Secret"] != DBNull.Value ? row["Client_Secret"].ToString()?.Trim() ?? string.Empty : string.Empty,
                Account_ID = row["Account_ID"] != DBNull.Value ? row["Account_ID"].ToString()?.Trim() ?? string.Empty : string.Empty,
                Location_ID = row["Location_ID"] != DBNull.Value ? row["Location_ID"].ToString()?.Trim() ?? string.Empty : string.Empty,
                Jasmine_Location_ID = row.Table.Columns.Contains("Jasmine_Location_ID") && row["Jasmine_Location_ID"] != DBNull.Value ? row["Jasmine_Location_ID"].ToString()?.Trim() ?? string.Empty : string.Empty,
                UseProductionAPI = row["useProductionAPI"] != DBNull.Value && Convert.ToBoolean(row["useProductionAPI"]),
                PublicWebhookLocalUrl = row["PublicWebhookLocalUrl"] != DBNull.Value ? row["PublicWebhookLocalUrl"].ToString()?.Trim() ?? string.Empty : string.Empty,
                EnableHmacValidation = row["EnableHmacValidation"] != DBNull.Value && Convert.ToBoolean(row["EnableHmacValidation"]),
                WebhookSecret = row["WebhookSecret"] != DBNull.Value ? row["WebhookSecret"].ToString()?.Trim() ?? string.Empty : string.Empty,
                Auto_Accept = row["Auto_Accept"] != DBNull.Value && Convert.ToBoolean(row["Auto_Accept"]),
                Auto_Print = row["Auto_Print"] != DBNull.Value && Convert.ToBoolean(row["Auto_Print"]),
                Heartbeat_Interval_Sec = row["Heartbeat_Interval_Sec"] != DBNull.Value ? Convert.ToInt32(row["Heartbeat_Interval_Sec"]) : 600,
                Default_Prep_Minutes = row["Default_Prep_Minutes"] != DBNull.Value ? Convert.ToInt32(row["Default_Prep_Minutes"]) : 15
            };

            DebugHelper.Print("DeliverectSettingsHelper: Successfully loaded Deliverect configuration for Location {0} (Account {1}).", settings.Location_ID, settings.Account_ID);
            return ("OK", "Loaded successfully", settings);
        }
    }
}
