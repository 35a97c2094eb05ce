/*
 * Wraps the backend HTTP API in one HttpClient. Its default headers carry the device UUID and,
 * once DeviceTokenStore holds one, a per-PC token. Registration is the only call here that writes
 * a token: it stores the returned token and re-applies the headers, so every later request sends
 * it. Failure handling differs by call: some throw on any non-success status, some turn 404 into
 * null or false, and the password and online lookups return null or an empty map on any error
 * status. All bodies use snake_case JSON.
 */
using System.Net.Http.Json;

namespace PeltaNia.Client.WinForms;

internal sealed class ZenraLioApi
{
    private readonly HttpClient http;
    /// <summary>
    /// The policy names properties that have no explicit attribute; for example, ViewerDeviceUuid
    /// is sent as viewer_device_uuid.
    /// </summary>
    private readonly System.Text.Json.JsonSerializerOptions jsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower
    };

    public ZenraLioApi(string baseUrl, string deviceUuid)
    {
        http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        http.DefaultRequestHeaders.Add("X-ZenraLio-Device", deviceUuid);
        ApplyStoredToken();
    }

    /// <summary>Re-reads the per-PC token (e.g. after a successful register).</summary>
    public void ApplyStoredToken()
    {
        // Removing first prevents a duplicate header value on repeated calls, and clears the token
        // when the store is now empty.
        http.DefaultRequestHeaders.Remove("X-ZenraLio-Token");
        var token = DeviceTokenStore.Read();
        if (!string.IsNullOrWhiteSpace(token))
        {
            http.DefaultRequestHeaders.Add("X-ZenraLio-Token", token);
        }
    }

    public async Task<LauncherResponse> GetLauncherAsync(string deviceUuid, string companyId)
    {
        // A JSON null body becomes this exception, while error statuses throw HttpRequestException
        // from GetFromJsonAsync.
        return await http.GetFromJsonAsync<LauncherResponse>(
            $"api/launcher/{Uri.EscapeDataString(deviceUuid)}/company/{Uri.EscapeDataString(companyId)}",
            jsonOptions
        ) ?? throw new InvalidOperationException("Empty launcher response.");
    }

    public async Task<List<CompanySummaryInfo>> GetCompaniesAsync(string deviceUuid)
    {
        // Only a null body maps to an empty list; HTTP errors still throw.
        return await http.GetFromJsonAsync<List<CompanySummaryInfo>>(
            $"api/device/{Uri.EscapeDataString(deviceUuid)}/companies",
            jsonOptions
        ) ?? new List<CompanySummaryInfo>();
    }

    public async Task<SessionValidationDecision> ValidateSessionAsync(SessionValidationRequest request)
    {
        var response = await http.PostAsJsonAsync("api/session/validate", request, jsonOptions);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SessionValidationDecision>(jsonOptions)
            ?? throw new InvalidOperationException("Empty session validation response.");
    }

    public async Task<object?> SyncRustDeskIdAsync(string deviceUuid, string? oldId, string newId)
    {
        var response = await http.PostAsJsonAsync(
            $"api/device/{Uri.EscapeDataString(deviceUuid)}/rustdesk-id",
            new RustDeskIdUpdate(oldId, newId), jsonOptions);
        // A 404 is reported as null instead of throwing; other error statuses throw.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<object>(jsonOptions);
    }

    public async Task<string?> GetConnectPasswordAsync(string deviceUuid)
    {
        var response = await http.GetAsync($"api/device/{Uri.EscapeDataString(deviceUuid)}/connect-password");
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        var result = await response.Content.ReadFromJsonAsync<ConnectPasswordResult>(jsonOptions);
        // A blank or whitespace-only password is treated the same as no password.
        return string.IsNullOrWhiteSpace(result?.ConnectPassword) ? null : result.ConnectPassword;
    }

    // Any failure degrades to an empty map.
    public async Task<Dictionary<string, bool>> GetOnlineAsync(string companyId)
    {
        // No EnsureSuccessStatusCode here: an error status returns an empty map, and a null body
        // does too.
        var response = await http.GetAsync($"api/company/{Uri.EscapeDataString(companyId)}/online");
        if (!response.IsSuccessStatusCode)
        {
            return new Dictionary<string, bool>();
        }
        return await response.Content.ReadFromJsonAsync<Dictionary<string, bool>>(jsonOptions)
               ?? new Dictionary<string, bool>();
    }

    public async Task<bool> SetConnectPasswordAsync(string deviceUuid, string connectPassword)
    {
        var response = await http.PostAsJsonAsync(
            $"api/device/{Uri.EscapeDataString(deviceUuid)}/connect-password",
            new ConnectPasswordUpdate(connectPassword), jsonOptions);
        // A 404 returns false; any other error status throws HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return false;
        }
        response.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<DeviceRegistrationResult> RegisterDeviceAsync(DeviceRegistrationRequest request)
    {
        var response = await http.PostAsJsonAsync("api/device/register", request, jsonOptions);
        // Unlike the other calls, a failure here puts the server's response body into a
        // ZenraLioApiException message.
        await EnsureSuccessAsync(response, "Registration was rejected");
        var result = await response.Content.ReadFromJsonAsync<DeviceRegistrationResult>(jsonOptions);
        // Store the per-PC token from the response for all later calls.
        if (!string.IsNullOrWhiteSpace(result?.DeviceToken))
        {
            DeviceTokenStore.Write(result.DeviceToken);
            // The header must be re-applied after writing, because the HttpClient does not reread
            // the store by itself.
            ApplyStoredToken();
        }
        return result!;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string fallback)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        var body = await response.Content.ReadAsStringAsync();
        // For example, a 403 with the body bad pin gives "Registration was rejected. Server
        // returned 403: bad pin"; an empty body drops the colon part.
        throw new ZenraLioApiException(string.IsNullOrWhiteSpace(body)
            ? $"{fallback}. Server returned {(int)response.StatusCode}."
            : $"{fallback}. Server returned {(int)response.StatusCode}: {body}");
    }
}

internal sealed class ZenraLioApiException : Exception
{
    public ZenraLioApiException(string message) : base(message)
    {
    }
}
