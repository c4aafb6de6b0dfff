/*
 * Builds a case-sensitive map of API keys from configuration once, when the service is
 * constructed, and answers each Validate call with a lookup in that map. Entries come from the
 * ApiKeys list first. A single ApiKey value is then added as an active Admin entry, but only if
 * its text is not already a key. Validate returns a result object rather than throwing, and tells
 * apart empty, unknown and deactivated keys.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Helpers
{
    public class ApiKeyEntry
    {
        public string Name { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public string? Role { get; set; }
    }

    public class ApiKeyValidationResult
    {
        public bool IsValid { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Role { get; set; }
        public string? FailureReason { get; set; }
    }

    public class ApiKeyValidationService : IApiKeyValidationService
    {
        /// <summary>
        /// The ordinal comparer matches keys only on exact characters, so abc and ABC are different
        /// keys and surrounding spaces are kept.
        /// </summary>
        private readonly Dictionary<string, ApiKeyEntry> _keysMap = new(StringComparer.Ordinal);

        public ApiKeyValidationService(IConfiguration configuration)
        {
            // 1. Load keys from ApiKeys collection (supporting IsActive and Role overrides)
            var keysList = configuration.GetSection("ApiKeys").Get<List<ApiKeyEntry>>();
            if (keysList != null)
            {
                foreach (var entry in keysList)
                {
                    if (!string.IsNullOrWhiteSpace(entry.Key))
                    {
                        // Indexer assignment means that when two list entries share a Key, the
                        // later one replaces the earlier; entries with a blank Key are dropped.
                        _keysMap[entry.Key] = entry;
                    }
                }
            }

            // 2. Fall back on the legacy singular ApiKey field for backwards compatibility
            var legacyKey = configuration.GetValue<string>("ApiKey");
            // The ContainsKey check lets an ApiKeys entry with the same text keep its own IsActive
            // and Role; for example, a listed inactive copy keeps the legacy key rejected.
            if (!string.IsNullOrWhiteSpace(legacyKey) && !_keysMap.ContainsKey(legacyKey))
            {
                _keysMap[legacyKey] = new ApiKeyEntry
                {
                    Name = "Default Local Key",
                    Key = legacyKey,
                    IsActive = true,
                    Role = "Admin"
                };
            }
        }

        public ApiKeyValidationResult Validate(string providedKey)
        {
            if (string.IsNullOrWhiteSpace(providedKey))
            {
                return new ApiKeyValidationResult
                {
                    IsValid = false,
                    FailureReason = "API Key cannot be empty."
                };
            }

            if (_keysMap.TryGetValue(providedKey, out var matchedEntry))
            {
                // A deactivated key still reports its Name and Role, but with IsValid false.
                if (!matchedEntry.IsActive)
                {
                    return new ApiKeyValidationResult
                    {
                        IsValid = false,
                        IsActive = false,
                        Name = matchedEntry.Name,
                        Role = matchedEntry.Role,
                        FailureReason = "This API key has been deactivated."
                    };
                }

                return new ApiKeyValidationResult
                {
                    IsValid = true,
                    IsActive = true,
                    Name = matchedEntry.Name,
                    Role = matchedEntry.Role
                };
            }

            // Invalid Key
            return new ApiKeyValidationResult
            {
                IsValid = false,
                FailureReason = "Invalid API Key."
            };
        }
    }
}
