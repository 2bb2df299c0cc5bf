/*
 * Wraps every backend call in one static HttpClient. The client keeps cookies in a single
 * container, so a session cookie returned by Login is sent with all later requests. JSON reads go
 * through Get, and every call catches its exceptions. Failures therefore come back as null, false,
 * a fallback message or nothing at all.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace LanteZa;

// Talks to the backend over the operator's session cookie.
public static class Api
{
    /// <summary>
    /// The API_BASE environment variable overrides the built-in address. It is read once, when the
    /// class is first used.
    /// </summary>
    public static readonly string Base = Environment.GetEnvironmentVariable("API_BASE") ?? "https://backend.example/api/operate";

    private static readonly HttpClient _http;
    /// <summary>
    /// Case-insensitive matching lets lowercase JSON property names bind to the record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions J = new() { PropertyNameCaseInsensitive = true };

    static Api()
    {
        var handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            UseCookies = true,
            AutomaticDecompression = DecompressionMethods.All,
        };
        // The trailing slash keeps the last segment when relative paths resolve: "…/api/operate"
        // plus "sites" becomes "…/api/operate/sites", not "…/api/sites".
        _http = new HttpClient(handler) { BaseAddress = new Uri(Base + "/"), Timeout = TimeSpan.FromSeconds(60) };
        _http.DefaultRequestHeaders.Add("User-Agent", "LanteZa-WPF/1.0");
    }

    public static async Task<bool> Login(string email, string pw)
    {
        // A rejected login and a network exception both return false.
        try { var r = await _http.PostAsJsonAsync("auth/login", new { email, password = pw }); return r.IsSuccessStatusCode; }
        catch { return false; }
    }

    public static async Task Logout()
    {
        try { await _http.PostAsync("auth/logout", null); } catch { }
    }

    public static Task<MeResp?> Me() => Get<MeResp>("me");
    public static Task<Summary?> GetSummary() => Get<Summary>("summary");
    public static Task<SitesResp?> GetSites() => Get<SitesResp>("sites");
    public static Task<AlertsResp?> GetAlerts() => Get<AlertsResp>("alerts");
    public static Task<Analytics?> GetAnalytics() => Get<Analytics>("analytics");
    public static Task<Insights?> GetInsights() => Get<Insights>("ai/insights");
    public static Task<SiteDetailResp?> GetSiteDetail(int id) => Get<SiteDetailResp>($"sites/{id}");
    /// <summary>
    /// The hours value goes into the query string unchecked.
    /// </summary>
    public static Task<SeriesResp?> GetSeries(int id, int hours) => Get<SeriesResp>($"sites/{id}/series?hours={hours}");

    public static async Task<CreateResp?> CreateSite(object body)
    {
        try
        {
            var r = await _http.PostAsJsonAsync("sites", body);
            // A non-success status gives null, the same as an exception.
            return r.IsSuccessStatusCode ? await r.Content.ReadFromJsonAsync<CreateResp>(J) : null;
        }
        catch { return null; }
    }

    public static async Task<byte[]?> ExportBytes()
    {
        try { return await _http.GetByteArrayAsync("export"); }
        catch { return null; }
    }

    public static async Task AckAlert(int id)
    {
        try { await _http.PostAsync($"alerts/{id}/ack", null); } catch { }
    }

    public static async Task<string> Ask(string question)
    {
        try
        {
            var r = await _http.PostAsJsonAsync("ai/ask", new { question });
            // A failed status and an exception give different messages, so the caller can tell
            // them apart.
            if (!r.IsSuccessStatusCode) return "The AI analyser is unavailable right now.";
            var a = await r.Content.ReadFromJsonAsync<AskResp>(J);
            return a?.answer ?? "No answer.";
        }
        catch { return "Could not reach the AI analyser."; }
    }

    private static async Task<T?> Get<T>(string path)
    {
        // Any HTTP error, timeout or malformed JSON yields default, which is null for these
        // reference types.
        try { return await _http.GetFromJsonAsync<T>(path, J); }
        catch { return default; }
    }
}
