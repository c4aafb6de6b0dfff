using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jasmine.Outlet.Core.Services
{
    /// <summary>
    /// Persisted settings shared by every outlet client.
    /// </summary>
    public interface IOutletClientSettings
    {
        bool IsFirstRun { get; set; }
        bool IsOnboardingV2Completed { get; set; }
        string ServerUrl { get; set; }
        /// <summary>
        /// API key the client uses to authenticate its requests.
        /// </summary>
        string ApiKey { get; set; }
        /// <summary>
        /// Secrets such as the API key and master password sit alongside ordinary settings, so
        /// anything persisting or logging this object handles them too.
        /// </summary>
        string MasterPassword { get; set; }
        string Language { get; set; }
        /// <summary>
        /// IsArabic and DeviceInfoString have getters only, so they are computed, not set.
        /// </summary>
        bool IsArabic { get; }

        long CustomerId { get; set; }
        long RestaurantId { get; set; }
        long OutletId { get; set; }

        string RestaurantNamePL { get; set; }
        string OutletNamePL { get; set; }

        string LicenceCode { get; set; }
        string LicenceStatus { get; set; }
        string LicenceMessage { get; set; }
        /// <summary>
        /// Stored as a string, not a DateTime.
        /// </summary>
        string LegalStatusLastChecked { get; set; }
        string DeviceToken { get; set; }
        string DeviceInfoString { get; }

        /// <summary>
        /// Copies the persisted settings into the given API client.
        /// </summary>
        void ConfigureApiClient(JasmineLocalApiClient client);
    }
}
