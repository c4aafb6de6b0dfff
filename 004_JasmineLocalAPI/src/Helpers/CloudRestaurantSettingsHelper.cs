using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace JasmineLocalAPI.Helpers
{
    /// <summary>
    /// Clean data class for holding restaurant formatting and VAT settings retrieved from Cloud.
    /// </summary>
    public class CloudRestaurantSettings
    {
        /// <summary>
        /// Defaults apply when the cloud gives no record, or when a field is missing, blank or of
        /// the wrong JSON type.
        /// </summary>
        public string Currency_Symbol_PL { get; set; } = "QR";
        public string Currency_Symbol_SL { get; set; } = "ر.ق";
        public int Currency_Minor_Unit { get; set; } = 2;
        public decimal Sales_VAT_Percentage { get; set; } = 0.0m;
    }

    /// <summary>
    /// Singleton helper that fetches, caches, and exposes restaurant settings from the Jasmine POS Cloud API.
    /// </summary>
    public static class CloudRestaurantSettingsHelper
    {
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private static CloudRestaurantSettings? _cachedSettings = null;
        private static DateTime _lastLoadedUtc = DateTime.MinValue;
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);
        private static readonly object _syncLock = new object();

        /// <summary>
        /// Gets the Currency Symbol code (English / PL) e.g. "QR".
        /// Will perform a blocking cache load if stale.
        /// </summary>
        public static string Currency_Symbol => GetSettings().Currency_Symbol_PL;

        /// <summary>
        /// Gets the Currency Minor Unit decimal places (e.g. 2 decimal places).
        /// Performs a blocking cache load if stale.
        /// </summary>
        public static int Currency_Minor_Unit => GetSettings().Currency_Minor_Unit;

        /// <summary>
        /// Gets the Sales VAT percentage (e.g. 10.0).
        /// Performs a blocking cache load if stale.
        /// </summary>
        public static decimal Sales_VAT_Percentage => GetSettings().Sales_VAT_Percentage;

        /// <summary>
        /// Retrieves the restaurant settings from the memory cache (TTL 10 min) or loads them synchronously from cloud.
        /// </summary>
        public static CloudRestaurantSettings GetSettings(bool forceRefresh = false)
        {
            // Lock-free fast path; the same test repeats inside the lock so that only one thread
            // fetches when the cache expires.
            if (!forceRefresh && _cachedSettings != null && (DateTime.UtcNow - _lastLoadedUtc) < CacheTtl)
            {
                return _cachedSettings;
            }

            lock (_syncLock)
            {
                if (!forceRefresh && _cachedSettings != null && (DateTime.UtcNow - _lastLoadedUtc) < CacheTtl)
                {
                    return _cachedSettings;
                }

                try
                {
                    // Blocks on the async fetch while holding the lock, so callers wait up to the
                    // HTTP timeout; the request itself contains no await that depends on this
                    // thread.
                    var fetched = FetchFromCloudAsync().GetAwaiter().GetResult();
                    // On a null result or a failure, an older cached value is kept and the
                    // timestamp is not moved, so the next call tries the cloud again.
                    if (fetched != null)
                    {
                        _cachedSettings = fetched;
                        _lastLoadedUtc = DateTime.UtcNow;
                        return _cachedSettings;
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.Print("CloudRestaurantSettingsHelper: Fetch exception: {0}", ex.Message);
                }

                // Safe defaults if cloud call fails and no previous cache exists
                if (_cachedSettings == null)
                {
                    // Defaults are stamped as fresh, so with no cloud access the cloud is tried at
                    // most once per 10 minutes and not on every property read.
                    _cachedSettings = new CloudRestaurantSettings();
                    _lastLoadedUtc = DateTime.UtcNow; // cache defaults so we don't spam the cloud on every POS query
                }

                return _cachedSettings;
            }
        }

        /// <summary>
        /// Async implementation of the Cloud REST call to retrieve restaurant settings.
        /// </summary>
        public static async Task<CloudRestaurantSettings?> FetchFromCloudAsync()
        {
            try
            {
                var customerId = AppConfig.Customer_ID;
                var restaurantId = AppConfig.Restaurant_ID;

                // With no valid IDs configured, no request is made; the caller then falls back to
                // its cache or the defaults.
                if (customerId <= 0 || restaurantId <= 0)
                {
                    return null;
                }

                var baseUrl = AppConfig.CloudServicesBaseUrl.TrimEnd('/') + "/";

                var url = $"{baseUrl}OnPremisesSync/GetRestaurantSettings?Customer_ID={customerId}&Restaurant_ID={restaurantId}";

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.TryAddWithoutValidation("Accept", "application/json");
                    var apiKey = AppConfig.CloudServicesApiKey;
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        request.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
                    }

                    using (var response = await _httpClient.SendAsync(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            DebugHelper.Print("CloudRestaurantSettingsHelper: Cloud returned HTTP {0}", response.StatusCode);
                            return null;
                        }

                        var jsonString = await response.Content.ReadAsStringAsync();
                        using (var doc = JsonDocument.Parse(jsonString))
                        {
                            var root = doc.RootElement;
                            // default(JsonElement) has ValueKind Undefined, so an empty array or
                            // an unexpected shape skips parsing and returns null.
                            JsonElement recordElement = default;

                            // Case 1: Root is a direct Array
                            if (root.ValueKind == JsonValueKind.Array)
                            {
                                if (root.GetArrayLength() > 0)
                                {
                                    recordElement = root[0];
                                }
                            }
                            // Case 2: Root is an Object containing a 'value' property
                            else if (root.ValueKind == JsonValueKind.Object && 
                                     root.TryGetProperty("value", out var valueProp) && 
                                     valueProp.ValueKind == JsonValueKind.Array)
                            {
                                if (valueProp.GetArrayLength() > 0)
                                {
                                    recordElement = valueProp[0];
                                }
                            }

                            // Parse record if a valid Object was found
                            if (recordElement.ValueKind == JsonValueKind.Object)
                            {
                                var parsed = new CloudRestaurantSettings();

                                if (recordElement.TryGetProperty("Currency_Symbol_PL", out var p1) && p1.ValueKind == JsonValueKind.String)
                                {
                                    var val = p1.GetString()?.Trim() ?? "";
                                    if (!string.IsNullOrWhiteSpace(val)) parsed.Currency_Symbol_PL = val;
                                }

                                if (recordElement.TryGetProperty("Currency_Symbol_SL", out var p2) && p2.ValueKind == JsonValueKind.String)
                                {
                                    var val = p2.GetString()?.Trim() ?? "";
                                    if (!string.IsNullOrWhiteSpace(val)) parsed.Currency_Symbol_SL = val;
                                }

                                // TryGetInt32 takes only whole JSON numbers in Int32 range; 2.5 or
                                // a quoted "2" leaves the default of 2.
                                if (recordElement.TryGetProperty("Currency_Minor_Unit", out var p3) && p3.TryGetInt32(out var minorUnit))
                                {
                                    parsed.Currency_Minor_Unit = minorUnit;
                                }

                                // A value such as 10.0 is stored as given, with no check of its
                                // range.
                                if (recordElement.TryGetProperty("Sales_VAT_Percentage", out var p4) && p4.TryGetDecimal(out var vatPercent))
                                {
                                    parsed.Sales_VAT_Percentage = vatPercent;
                                }

                                DebugHelper.Print("CloudRestaurantSettingsHelper: Successfully loaded Currency_Symbol_PL='{0}', Currency_Minor_Unit={1}, Sales_VAT_Percentage={2}",
                                    parsed.Currency_Symbol_PL, parsed.Currency_Minor_Unit, parsed.Sales_VAT_Percentage);

                                return parsed;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Print("CloudRestaurantSettingsHelper: Error calling Cloud API: {0}", ex);
            }

            return null;
        }

        /// <summary>
        /// Forces an immediate refresh of the cached settings from the cloud.
        /// </summary>
        public static void Reload()
        {
            lock (_syncLock)
            {
                // Clearing the cache first means that if the refetch fails, defaults replace the
                // old settings rather than keeping them.
                _lastLoadedUtc = DateTime.MinValue;
                _cachedSettings = null;
                // Re-entering the same lock inside GetSettings is allowed because C# Monitor locks
                // are reentrant.
                GetSettings(forceRefresh: true);
            }
        }
    }
}
