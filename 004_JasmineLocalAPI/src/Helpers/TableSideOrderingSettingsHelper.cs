using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using JasmineLocalAPI.DTOs;

namespace JasmineLocalAPI.Helpers
{
    /// <summary>
    /// JasmineMenu (QR table-ordering) settings of a restaurant, taken from its cloud restaurant
    /// settings record (OnPremisesSync/GetRestaurantSettings, the record CloudRestaurantSettingsHelper
    /// reads). Fields are named as in JasmineMenuSettingsDto; a field the record lacks keeps the
    /// DTO's default.
    /// </summary>
    public static class TableSideOrderingSettingsHelper
    {
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private static readonly ConcurrentDictionary<long, (JasmineMenuSettingsDto Settings, DateTime LoadedUtc)> _cache = new();
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Settings of the restaurant from the memory cache (TTL 10 min) or the cloud. When the
        /// cloud gives no record, an older cached value is kept, else the defaults apply (cached
        /// like a fetched value, so the cloud is not asked on every order).
        /// </summary>
        public static async Task<JasmineMenuSettingsDto> GetSettingsAsync(long restaurantId)
        {
            if (_cache.TryGetValue(restaurantId, out var cached) && (DateTime.UtcNow - cached.LoadedUtc) < CacheTtl)
            {
                return cached.Settings;
            }

            var settings = await FetchFromCloudAsync(restaurantId) ?? cached.Settings ?? new JasmineMenuSettingsDto();
            _cache[restaurantId] = (settings, DateTime.UtcNow);
            return settings;
        }

        private static async Task<JasmineMenuSettingsDto?> FetchFromCloudAsync(long restaurantId)
        {
            try
            {
                var customerId = AppConfig.Customer_ID;
                if (customerId <= 0 || restaurantId <= 0)
                {
                    return null;
                }

                var url = $"{AppConfig.CloudServicesBaseUrl.TrimEnd('/')}/OnPremisesSync/GetRestaurantSettings?Customer_ID={customerId}&Restaurant_ID={restaurantId}";

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("Accept", "application/json");
                var apiKey = AppConfig.CloudServicesApiKey;
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
                }

                using var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    DebugHelper.Print("TableSideOrderingSettingsHelper: Cloud returned HTTP {0}", response.StatusCode);
                    return null;
                }

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var root = doc.RootElement;

                // The same shapes CloudRestaurantSettingsHelper accepts: an array of records, or
                // an object whose 'value' is that array.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("value", out var valueProp))
                {
                    root = valueProp;
                }

                if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0 || root[0].ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                return root[0].Deserialize<JasmineMenuSettingsDto>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception ex)
            {
                DebugHelper.Print("TableSideOrderingSettingsHelper: Error calling Cloud API: {0}", ex);
            }

            return null;
        }
    }
}
