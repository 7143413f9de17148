/*
 * Sends each license action to one server URL as a JSON POST and turns every outcome into a
 * LicenseResponse instead of an exception. Each public method fills a Request whose "action" field
 * names the operation, then hands it to Post, which serializes it, reads the JSON reply and maps
 * it field by field. Timeouts and transport failures become Error "offline", which IsOffline
 * tests. An empty or unparsable reply becomes Error "server" with a localized message. The reply
 * body is read whatever the HTTP status is.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Licensing;

public record LicenseResponse(
    bool Ok,
    string? Token,
    string? Error,
    string? Message)
{
    /// <summary>تعذر الوصول للسيرفر (لا إنترنت / السيرفر لا يستجيب).</summary>
    public bool IsOffline => Error == "offline";
}

/// <summary>
/// عميل سيرفر التراخيص: نداء HTTP للسيرفر المركزي، وأي عطل في الشبكة يصير
/// «غير متصل» وأي رد غير مفهوم يصير خطأ سيرفر بدل استثناء.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>
    /// One static client is shared by every instance; a request running past 12 seconds throws
    /// TaskCanceledException, which Post reports as offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private readonly string _url;

    public LicenseClient(string url) => _url = url;

    /// <summary>
    /// The trailing Z is a literal in the format string, so no conversion to UTC happens here and
    /// the caller must pass a UTC time; null sends a null "started".
    /// </summary>
    public Task<LicenseResponse> TrialAsync(string machine, string machineName, string version,
        DateTime? localStartUtc)
        => Post(new Request("trial", machine, machineName, version, null,
            localStartUtc?.ToString("yyyy-MM-ddTHH:mm:ssZ")));

    public Task<LicenseResponse> ActivateAsync(string key, string machine,
        string machineName, string version)
        => Post(new Request("activate", machine, machineName, version, key, null));

    public Task<LicenseResponse> ValidateAsync(string key, string machine, string version)
        => Post(new Request("validate", machine, null, version, key, null));

    public Task<LicenseResponse> DeactivateAsync(string key, string machine)
        => Post(new Request("deactivate", machine, null, null, key, null));

    /// <summary>
    /// Only this action fills the optional Code field; every other action leaves it at its null
    /// default.
    /// </summary>
    public Task<LicenseResponse> AdminResetAsync(string key, string machine, string code)
        => Post(new Request("admin_reset", machine, null, null, key, null, code));

    private async Task<LicenseResponse> Post(Request body)
    {
        try
        {
            // The request body uses the JsonPropertyName names declared on Request, and the
            // response is disposed when Post returns.
            using var response = await Http.PostAsJsonAsync(_url, body).ConfigureAwait(false);
            var data = await response.Content.ReadFromJsonAsync<Raw>().ConfigureAwait(false);
            // ReadFromJsonAsync yields null when the body is the JSON literal null.
            if (data is null)
                return new LicenseResponse(false, null, "server",
                    L.T("رد غير مفهوم من سيرفر التراخيص"));
            return new LicenseResponse(data.Ok, data.Token, data.Error, data.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new LicenseResponse(false, null, "offline",
                L.T("تعذر الاتصال بسيرفر التراخيص — تأكد من اتصال الإنترنت"));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
        {
            return new LicenseResponse(false, null, "server",
                L.T("رد غير مفهوم من سيرفر التراخيص — تأكد من عنوان السيرفر"));
        }
    }

    /// <summary>
    /// Positional record; the property attributes set the snake_case JSON names the server reads.
    /// </summary>
    private sealed record Request(
        [property: JsonPropertyName("action")] string Action,
        [property: JsonPropertyName("machine")] string Machine,
        [property: JsonPropertyName("machine_name")] string? MachineName,
        [property: JsonPropertyName("app_version")] string? AppVersion,
        [property: JsonPropertyName("key")] string? Key,
        [property: JsonPropertyName("started")] string? Started,
        [property: JsonPropertyName("code")] string? Code = null);

    /// <summary>
    /// Fields missing from the reply keep their defaults, so a reply without "ok" counts as a
    /// failure.
    /// </summary>
    private sealed class Raw
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}
