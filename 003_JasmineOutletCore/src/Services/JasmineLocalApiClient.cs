using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Jasmine.Outlet.Core.DTOs;
using Jasmine.Outlet.Core.Helpers;

namespace Jasmine.Outlet.Core.Services;

/// <summary>
/// HTTP client for the outlet's LocalAPI. Every path is relative to {ServerUrl}api/v1/ and every
/// request carries the X-Api-Key header when an API key is set.
/// </summary>
public class JasmineLocalApiClient
{
    public const string ApiKeyHeader = "X-Api-Key";
    public const string LicenceCodeHeader = "X-License-Code";
    public const string DeviceTokenHeader = "X-Device-Token";

    /// <summary>
    /// The LocalAPI keeps C# property names (PropertyNamingPolicy = null); reading ignores case so
    /// the camel-cased anonymous answers (success, message) bind too.
    /// </summary>
    public static JsonSerializerOptions DefaultJsonOptions { get; } = new()
    {
        PropertyNamingPolicy = null,
        DictionaryKeyPolicy = null,
        PropertyNameCaseInsensitive = true
    };

    public HttpClient HttpClient { get; }

    /// <summary>
    /// Base address of the LocalAPI, e.g. "http://127.0.0.1:5000/". When blank, paths stay relative
    /// to HttpClient.BaseAddress.
    /// </summary>
    public string ServerUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string LicenceCode { get; set; } = string.Empty;
    public string DeviceToken { get; set; } = string.Empty;

    public JasmineLocalApiClient(HttpClient? httpClient = null)
    {
        HttpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// relativePath comes without a leading slash and without "api/v1/", and may carry a query
    /// string, e.g. "DeliverectOrders/12/details?history=true".
    /// </summary>
    public HttpRequestMessage CreateRequest(HttpMethod method, string relativePath)
    {
        var path = "api/v1/" + relativePath.TrimStart('/');
        var uri = string.IsNullOrWhiteSpace(ServerUrl)
            ? new Uri(path, UriKind.Relative)
            : new Uri(ServerUrl.Trim().TrimEnd('/') + "/" + path);

        var request = new HttpRequestMessage(method, uri);
        if (!string.IsNullOrWhiteSpace(ApiKey))
        {
            request.Headers.TryAddWithoutValidation(ApiKeyHeader, ApiKey);
        }
        return request;
    }

    /// <summary>
    /// Reads the readable text out of an error body: ProblemDetails detail/title, a message/error
    /// field or a Description; other text follows "HTTP {status}: ", an empty body gives just that.
    /// </summary>
    public static string ExtractErrorMessage(string body, int statusCode)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return $"HTTP {statusCode}";
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var name in new[] { "detail", "message", "error", "Description", "title" })
                {
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase) &&
                            prop.Value.ValueKind == JsonValueKind.String &&
                            !string.IsNullOrWhiteSpace(prop.Value.GetString()))
                        {
                            return prop.Value.GetString()!;
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON: the body itself is the message.
        }

        return $"HTTP {statusCode}: {body.Trim()}";
    }

    // ------- Cloud services hub (version check, download URL, licence) -------

    /// <summary>
    /// A body carrying a Code is returned whatever the HTTP status, so "Invalid" reaches the caller;
    /// any other failure throws.
    /// </summary>
    public async Task<AppVersionCheckResultDto?> CheckApplicationVersionAsync(string appId, string localVersion)
    {
        using var request = CreateRequest(HttpMethod.Get,
            $"JRMSCloudServicesHub/CheckApplicationVersion?App_ID={Uri.EscapeDataString(appId)}&Local_Version={Uri.EscapeDataString(localVersion)}");
        using var response = await HttpClient.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();

        var (code, _) = ReadCodeAndDescription(body);
        if (code == null)
        {
            throw new HttpRequestException(ExtractErrorMessage(body, (int)response.StatusCode));
        }
        return JsonSerializer.Deserialize<AppVersionCheckResultDto>(body, DefaultJsonOptions);
    }

    public async Task<string?> GetApplicationDownloadUrlAsync(string appId)
    {
        using var request = CreateRequest(HttpMethod.Get,
            $"JRMSCloudServicesHub/GetApplicationDownloadURL?App_ID={Uri.EscapeDataString(appId)}");
        using var response = await HttpClient.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(ExtractErrorMessage(body, (int)response.StatusCode));
        }
        return JsonSerializer.Deserialize<AppDownloadUrlResultDto>(body, DefaultJsonOptions)?.URL;
    }

    /// <summary>
    /// Status is "OK" only for a success answer whose body is an activation (or carries Code "OK");
    /// a refusal comes back as the server's Code and Description with no activation, and a failure
    /// to reach the server as "Error".
    /// </summary>
    public async Task<(string Status, string Message, LicenceActivationResultDto? Activation)> ActivateLicenceAsync(
        string licenceCode, string deviceToken, string deviceInfo)
    {
        try
        {
            using var request = CreateLicenceRequest(HttpMethod.Post, "Licencing/ActivateLicence", licenceCode, deviceToken);
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "Device_Info", deviceInfo ?? string.Empty }
            });
            using var response = await HttpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            var (code, description) = ReadCodeAndDescription(body);

            if (!response.IsSuccessStatusCode)
            {
                return (code ?? "Error", description ?? ExtractErrorMessage(body, (int)response.StatusCode), null);
            }

            if (code != null && !string.Equals(code, "OK", StringComparison.OrdinalIgnoreCase))
            {
                return (code, description ?? string.Empty, null);
            }

            var activation = JsonSerializer.Deserialize<LicenceActivationResultDto>(body, DefaultJsonOptions);
            if (activation == null)
            {
                return ("Error", "The licence server returned no activation.", null);
            }
            return ("OK", activation.Subscription_Message, activation);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"JasmineLocalApiClient.ActivateLicenceAsync error: {ex.Message}");
            return ("Error", ex.Message, null);
        }
    }

    /// <summary>
    /// Returns the server's Code and Description (e.g. "Invalid" with the reason); "Error" when
    /// the server could not be reached or gave no status, so callers keep their cached values.
    /// </summary>
    public async Task<(string Status, string Description)> CheckLicenceStatusAsync(string licenceCode, string deviceToken)
    {
        try
        {
            using var request = CreateLicenceRequest(HttpMethod.Get, "Licencing/CheckLicenceStatus", licenceCode, deviceToken);
            using var response = await HttpClient.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            var (code, description) = ReadCodeAndDescription(body);

            if (code == null)
            {
                return ("Error", ExtractErrorMessage(body, (int)response.StatusCode));
            }
            return (code, description ?? string.Empty);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"JasmineLocalApiClient.CheckLicenceStatusAsync error: {ex.Message}");
            return ("Error", ex.Message);
        }
    }

    private HttpRequestMessage CreateLicenceRequest(HttpMethod method, string cloudPath, string licenceCode, string deviceToken)
    {
        var request = CreateRequest(method, "JRMSCloudServicesHub/Forward/" + cloudPath);
        request.Headers.TryAddWithoutValidation(LicenceCodeHeader, (licenceCode ?? string.Empty).Trim());
        request.Headers.TryAddWithoutValidation(DeviceTokenHeader, deviceToken ?? string.Empty);
        return request;
    }

    /// <summary>
    /// Reads the cloud's {"Code": ..., "Description": ...} answer; Code is null when the body is
    /// not such an object.
    /// </summary>
    private static (string? Code, string? Description) ReadCodeAndDescription(string body)
    {
        try
        {
            var result = JsonSerializer.Deserialize<LicenceStatusResultDto>(body, DefaultJsonOptions);
            return string.IsNullOrWhiteSpace(result?.Code) ? (null, null) : (result.Code, result.Description);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    // ------- KDS (the packaging station uses the ...ForPackaging routes) -------

    public async Task<int> GetKdsOrdersCountAsync(long stationId, long? customerId = null, long? restaurantId = null, long? outletId = null)
    {
        var result = await GetKdsAsync<KdsOrderCountDto>("GetOrdersCount", stationId, null, customerId, restaurantId, outletId);
        return result?.Qty ?? 0;
    }

    public async Task<List<OrderMasterDto>> GetKdsOrdersMastersAsync(long stationId, long? customerId = null, long? restaurantId = null, long? outletId = null)
        => await GetKdsAsync<List<OrderMasterDto>>("GetOrdersMasters", stationId, null, customerId, restaurantId, outletId) ?? new List<OrderMasterDto>();

    public async Task<List<OrderDetailDto>> GetKdsOrderDetailsAsync(long masterId, long stationId, long? customerId = null, long? restaurantId = null, long? outletId = null)
        => await GetKdsAsync<List<OrderDetailDto>>("GetOrdersDetails", stationId, masterId, customerId, restaurantId, outletId) ?? new List<OrderDetailDto>();

    public async Task<List<OrderDetailDto>> GetAllKdsOrdersDetailsAsync(long stationId, long? customerId = null, long? restaurantId = null, long? outletId = null)
        => await GetKdsAsync<List<OrderDetailDto>>("GetAllOrdersDetails", stationId, null, customerId, restaurantId, outletId) ?? new List<OrderDetailDto>();

    /// <summary>
    /// Builds e.g. "KDS/GetOrdersMastersForStation?Station_ID=3&amp;Customer_ID=1" and throws on a
    /// non-success answer.
    /// </summary>
    private async Task<T?> GetKdsAsync<T>(string action, long stationId, long? masterId, long? customerId, long? restaurantId, long? outletId)
    {
        var query = new List<string>();
        if (masterId.HasValue) query.Add("Master_ID=" + masterId.Value.ToString(CultureInfo.InvariantCulture));

        string route;
        if (stationId == KdsOrderHelper.PackagingStationId)
        {
            route = action + "ForPackaging";
        }
        else
        {
            route = action + "ForStation";
            query.Add("Station_ID=" + stationId.ToString(CultureInfo.InvariantCulture));
        }

        if (customerId.HasValue) query.Add("Customer_ID=" + customerId.Value.ToString(CultureInfo.InvariantCulture));
        if (restaurantId.HasValue) query.Add("Restaurant_ID=" + restaurantId.Value.ToString(CultureInfo.InvariantCulture));
        if (outletId.HasValue) query.Add("Outlet_ID=" + outletId.Value.ToString(CultureInfo.InvariantCulture));

        var path = "KDS/" + route + (query.Count > 0 ? "?" + string.Join("&", query) : string.Empty);
        using var request = CreateRequest(HttpMethod.Get, path);
        using var response = await HttpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException(ExtractErrorMessage(body, (int)response.StatusCode), null, response.StatusCode);
        }
        return await response.Content.ReadFromJsonAsync<T>(DefaultJsonOptions);
    }
}
