/*
 * Finds the delivery company, with its receivables account, that a Deliverect channel maps to. One
 * path queries the local POS DeliveryCompanies table on a caller's connection and optional
 * transaction. The other path matches against an in-memory list. GetDeliveryCompaniesAsync fills
 * that list from a cloud endpoint and keeps it in static fields shared by every caller for 30
 * minutes, guarded by a semaphore. When the cloud yields nothing and nothing is cached, it loads
 * the list from the local database through FetchFromLocalDbAsync and keeps it for 5 minutes. Both
 * resolvers return a (Company_ID, Company_Name, Receivables_Account) tuple. Zero ID and account
 * plus the caller's fallback name mean nothing was resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Helpers.Deliverect
{
    public static class DeliveryCompaniesCloudService
    {
        /// <summary>
        /// Null means no load has happened yet. The same list reference is handed straight to every
        /// caller.
        /// </summary>
        private static List<DeliveryCompanyDto> _cachedCompanies = null;
        /// <summary>
        /// MinValue makes the first freshness check fail, so the first call always loads.
        /// </summary>
        private static DateTime _cacheExpiresAt = DateTime.MinValue;
        /// <summary>
        /// An async-compatible mutex with one slot, so only one caller refreshes at a time while
        /// others await instead of blocking a thread.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One shared client for all cloud calls. A request exceeding 10 seconds throws, and
        /// FetchFromCloudAsync turns that into a null result.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Resolves a company directly from the shared local POS database with Deliverect ID priority.
        /// Supports direct transaction pass-through (@transaction) to avoid SQL connection locking conflicts.
        /// </summary>
        public static async Task<(long Company_ID, string Company_Name, long Receivables_Account)> ResolveCompanyFromLocalDbAsync(
            SqlConnection connection, 
            long customerId, 
            long restaurantId, 
            string channelLinkId, 
            int deliverectChannelId, 
            string fallbackChannelName,
            SqlTransaction transaction = null,
            bool requireMappedAccount = false)
        {
            // The exception filter below swallows errors only when no transaction was passed in.
            // With a transaction, failures propagate to the caller that owns it.
            try
            {
                // Candidates are active rows for the customer and restaurant that match on channel
                // link, channel ID, exact name or, when not strict, name containment in either
                // direction. MatchPriority ranks link 1, channel ID 2, name containment 3, and
                // ties go to the lowest Company_ID. For example, with channel ID 7 and name
                // "Talabat", a row with channel ID 7 scores 2 and beats a row named "Talabat"
                // without IDs, which scores 3. A NULL parameter makes its comparisons unknown, so
                // that criterion matches nothing.
                using (var cmd = new SqlCommand(@"
                    SELECT TOP 1 Company_ID, Company_Name, Receivables_Account,
                           CASE 
                               WHEN Deliverect_Channel_Link_ID IS NOT NULL AND Deliverect_Channel_Link_ID = @ChannelLink THEN 1
                               WHEN Deliverect_Channel_ID IS NOT NULL AND Deliverect_Channel_ID = @DeliverectChannelId THEN 2
                               WHEN Company_Name LIKE '%' + @FallbackName + '%' OR @FallbackName LIKE '%' + Company_Name + '%' THEN 3
                               ELSE 4
                           END AS MatchPriority
                    FROM [dbo].[DeliveryCompanies]
                    WHERE Customer_ID = @CustomerID 
                      AND Restaurant_ID = @RestaurantID 
                      AND isActive = 1
                      AND (@RequireMapped = 0 OR Receivables_Account > 0)
                      AND (
                          (Deliverect_Channel_Link_ID IS NOT NULL AND Deliverect_Channel_Link_ID = @ChannelLink)
                          OR (Deliverect_Channel_ID IS NOT NULL AND Deliverect_Channel_ID = @DeliverectChannelId)
                          OR Company_Name = @FallbackName
                          OR (@RequireMapped = 0 AND (Company_Name LIKE '%' + @FallbackName + '%' OR @FallbackName LIKE '%' + Company_Name + '%'))
                      )
                    ORDER BY MatchPriority ASC, Company_ID ASC;", connection, transaction))
                {
                    // When true, only link, channel ID or exact-name matches count, and the row
                    // must have a Receivables_Account above zero.
                    cmd.Parameters.Add("@RequireMapped", System.Data.SqlDbType.Bit).Value = requireMappedAccount;
                    cmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                    cmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                    // A blank link becomes DBNull, which disables link matching. Otherwise the
                    // link is compared trimmed.
                    cmd.Parameters.Add("@ChannelLink", System.Data.SqlDbType.NVarChar, 100).Value = string.IsNullOrWhiteSpace(channelLinkId) ? (object)System.DBNull.Value : channelLinkId.Trim();
                    // Zero or negative channel IDs become DBNull, so they never match.
                    cmd.Parameters.Add("@DeliverectChannelId", System.Data.SqlDbType.BigInt).Value = deliverectChannelId > 0 ? (object)deliverectChannelId : System.DBNull.Value;
                    cmd.Parameters.Add("@FallbackName", System.Data.SqlDbType.NVarChar, 50).Value = string.IsNullOrWhiteSpace(fallbackChannelName) ? (object)System.DBNull.Value : fallbackChannelName.Trim();

                    // The reader is disposed at the end of this block, before the fallback command
                    // runs on the same connection, which can hold only one open reader unless MARS
                    // is enabled.
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            long id = reader.GetInt64(0);
                            string name = reader.GetString(1);
                            // A NULL account is reported as 0, the same value used for "no
                            // account".
                            long account = reader.IsDBNull(2) ? 0L : reader.GetInt64(2);
                            return (id, name, account);
                        }
                    }
                }

                // If strict mapping was required and failed, return no-match immediately
                if (requireMappedAccount)
                {
                    // Strict mode skips the restaurant-wide fallback below, so the caller gets the
                    // untrimmed fallback name and zero ID and account.
                    return (0L, fallbackChannelName, 0L);
                }

                // Fallback: first active company of this restaurant
                using var cmd2 = new SqlCommand(@"
                    SELECT TOP 1 Company_ID, Company_Name, Receivables_Account
                    FROM [dbo].[DeliveryCompanies] WITH (NOLOCK)
                    WHERE Customer_ID = @CustomerID 
                      AND Restaurant_ID = @RestaurantID 
                      AND isActive = 1
                    ORDER BY Company_ID ASC;", connection, transaction);

                cmd2.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                cmd2.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;

                using var reader2 = await cmd2.ExecuteReaderAsync();
                if (await reader2.ReadAsync())
                {
                    long id = reader2.GetInt64(0);
                    string name = reader2.GetString(1);
                    long account = reader2.IsDBNull(2) ? 0L : reader2.GetInt64(2);
                    return (id, name, account);
                }
            }
            catch (Exception ex) when (transaction == null)
            {
                DebugHelper.Print("DeliveryCompaniesCloudService: Local resolution error: " + ex.Message);
            }

            // Returned when neither query found a row, or after a swallowed error.
            return (0L, fallbackChannelName, 0L);
        }

        /// <summary>
        /// Fetches delivery companies from cloud API with in-memory caching and local DB fallback.
        /// </summary>
        public static async Task<List<DeliveryCompanyDto>> GetDeliveryCompaniesAsync(bool forceRefresh = false)
        {
            // Lock-free fast path while the cache is loaded and unexpired. forceRefresh always
            // goes on to refetch.
            if (!forceRefresh && _cachedCompanies != null && DateTime.UtcNow < _cacheExpiresAt)
            {
                return _cachedCompanies;
            }

            // Callers that miss the cache queue here, so concurrent misses trigger one fetch at a
            // time.
            await _lock.WaitAsync();
            try
            {
                // Re-checked because another caller may have refreshed the cache while this one
                // waited.
                if (!forceRefresh && _cachedCompanies != null && DateTime.UtcNow < _cacheExpiresAt)
                {
                    return _cachedCompanies;
                }

                var cloudCompanies = await FetchFromCloudAsync();
                // An empty cloud list is treated like a failure and never replaces the cache.
                if (cloudCompanies != null && cloudCompanies.Count > 0)
                {
                    _cachedCompanies = cloudCompanies;
                    _cacheExpiresAt = DateTime.UtcNow.Add(CacheDuration);
                    DebugHelper.Print($"DeliveryCompaniesCloudService: Loaded {cloudCompanies.Count} companies from cloud.");
                    return _cachedCompanies;
                }

                // If cloud fetch fails and cache is empty, fallback to local DB directly
                if (_cachedCompanies == null || _cachedCompanies.Count == 0)
                {
                    DebugHelper.Print("DeliveryCompaniesCloudService: Cloud fetch failed/empty, falling back to local DB.");
                    var localCompanies = await FetchFromLocalDbAsync();
                    // On a local error this is an empty list. Being non-null, it is served by the
                    // fast path for the 5 minutes that follow.
                    _cachedCompanies = localCompanies;
                    _cacheExpiresAt = DateTime.UtcNow.AddMinutes(5); // Short cache for local fallback, retry cloud sooner
                }

                return _cachedCompanies ?? new List<DeliveryCompanyDto>();
            }
            finally
            {
                // Released in finally, so an exception cannot leave the semaphore held and block
                // every later caller.
                _lock.Release();
            }
        }

        /// <summary>
        /// Resolves the internal Deliverect receivables account for a given Deliverect Channel ID or channel name.
        /// </summary>
        public static async Task<(long Company_ID, string Company_Name, long Receivables_Account)> ResolveCompanyAsync(
            int deliverectChannelId,
            string fallbackChannelName)
        {
            var companies = await GetDeliveryCompaniesAsync();
            // Inactive companies are excluded from every matching step below, including the final
            // fallback.
            var active = companies.Where(c => c.isActive).ToList();
            if (active.Count == 0)
            {
                return (0L, fallbackChannelName, 0L);
            }

            // Try exact Channel ID match
            if (deliverectChannelId > 0)
            {
                var match = active.FirstOrDefault(c => c.Deliverect_Channel_ID == deliverectChannelId);
                if (match != null && match.Company_ID > 0)
                {
                    return (match.Company_ID, match.Company_Name, match.Receivables_Account);
                }
            }

            // Fallback: Name match (none without a channel name)
            var nameMatch = string.IsNullOrEmpty(fallbackChannelName) ? null : active.FirstOrDefault(c =>
                c.Company_Name.IndexOf(fallbackChannelName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                fallbackChannelName.IndexOf(c.Company_Name, StringComparison.OrdinalIgnoreCase) >= 0);

            if (nameMatch != null && nameMatch.Company_ID > 0)
            {
                return (nameMatch.Company_ID, nameMatch.Company_Name, nameMatch.Receivables_Account);
            }

            // Absolute fallback to first active
            var first = active[0];
            return (first.Company_ID, first.Company_Name, first.Receivables_Account);
        }

        private static async Task<List<DeliveryCompanyDto>> FetchFromCloudAsync()
        {
            try
            {
                // Trimming then re-adding the slash gives exactly one separator whether or not the
                // configured URL ends with "/".
                string baseUrl = AppConfig.CloudServicesBaseUrl.TrimEnd('/') + "/";
                // The restaurant comes from AppConfig, so the cached list always belongs to the
                // configured restaurant.
                string apiUrl = $"{baseUrl}RestaurantSettings/GetDeliveryCompanies?Restaurant_ID={AppConfig.Restaurant_ID}";

                using var request = new HttpRequestMessage(HttpMethod.Get, apiUrl);
                request.Headers.TryAddWithoutValidation("Accept", "application/json");

                string apiKey = AppConfig.CloudServicesApiKey;
                // The key header is sent only when a key is configured.
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.Headers.TryAddWithoutValidation("X-Api-Key", apiKey);
                }

                using var response = await _httpClient.SendAsync(request);
                // Null tells GetDeliveryCompaniesAsync to keep the cache or fall back to the local
                // database.
                if (!response.IsSuccessStatusCode)
                {
                    DebugHelper.Print($"DeliveryCompaniesCloudService: Cloud API returned {response.StatusCode} from {apiUrl}");
                    return null;
                }

                string json = await response.Content.ReadAsStringAsync();
                // Case-insensitive keys and numbers sent as JSON strings both bind to the DTO.
                var opts = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    NumberHandling = JsonNumberHandling.AllowReadingFromString
                };
                // A JSON body of literal null deserializes to null, which callers handle like a
                // failed fetch.
                return JsonSerializer.Deserialize<List<DeliveryCompanyDto>>(json, opts);
            }
            catch (Exception ex)
            {
                DebugHelper.Print("DeliveryCompaniesCloudService: Exception fetching from cloud: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Opens its own connection from the configured POS connection string. It returns every
        /// company of the configured customer and restaurant, inactive ones included, because
        /// ResolveCompanyAsync filters on isActive itself.
        /// </summary>
        public static async Task<List<DeliveryCompanyDto>> FetchFromLocalDbAsync()
        {
            var list = new List<DeliveryCompanyDto>();
            try
            {
                using var conn = new SqlConnection(AppConfig.POSConnString);
                await conn.OpenAsync();

                using var cmd = new SqlCommand(@"
                    SELECT [Customer_ID], [Restaurant_ID], [Company_ID], [Company_Name], 
                           [isActive], [Receivables_Account], [Expenses_Account], 
                           [Per_Order_Percentage], [Per_Order_Fixed], [Per_Order_Minimum], [Remarks],
                           [Deliverect_Channel_ID], [Deliverect_Channel_Link_ID]
                    FROM [dbo].[DeliveryCompanies] WITH (NOLOCK)
                    WHERE [Customer_ID] = @CustomerID 
                      AND [Restaurant_ID] = @RestaurantID;", conn);

                cmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = AppConfig.Customer_ID;
                cmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = AppConfig.Restaurant_ID;

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns are read by ordinal, so this mapping must stay in step with the
                    // SELECT column order. NULLs become 0, empty string or null.
                    list.Add(new DeliveryCompanyDto
                    {
                        Customer_ID = reader.GetInt64(0),
                        Restaurant_ID = reader.GetInt64(1),
                        Company_ID = reader.GetInt64(2),
                        Company_Name = reader.GetString(3),
                        isActive = reader.GetBoolean(4),
                        Receivables_Account = reader.IsDBNull(5) ? 0L : reader.GetInt64(5),
                        Expenses_Account = reader.IsDBNull(6) ? 0L : reader.GetInt64(6),
                        Per_Order_Percentage = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7),
                        Per_Order_Fixed = reader.IsDBNull(8) ? 0m : reader.GetDecimal(8),
                        Per_Order_Minimum = reader.IsDBNull(9) ? 0m : reader.GetDecimal(9),
                        Remarks = reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
                        Deliverect_Channel_ID = reader.IsDBNull(11) ? (long?)null : reader.GetInt64(11),
                        Deliverect_Channel_Link_ID = reader.IsDBNull(12) ? null : reader.GetString(12),
                    });
                }
            }
            catch (Exception ex)
            {
                // Rows read before a failure stay in the list, so a partial or empty list is
                // returned instead of an exception.
                DebugHelper.Print("DeliveryCompaniesCloudService: Local DB fallback failed: " + ex.Message);
            }
            return list;
        }
    }
}
