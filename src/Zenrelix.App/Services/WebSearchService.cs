/*
 * Runs a web search with whichever provider the settings name at call time. SearchAsync returns
 * nothing when the provider is off or the query is blank, picks the base URL (the configured
 * override or the provider default), calls Tavily or DuckDuckGo, and caps the hits at maxResults.
 * Tavily is a JSON POST whose results array maps to hits; DuckDuckGo is an HTML page parsed with
 * regexes, its redirect links unwrapped and its tags stripped. Both share one static HttpClient.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenrelix.Engine.Ai;

namespace Zenrelix.App.Services;

/// <summary>
/// Ricerca web per il tool search_web, col provider scelto nelle impostazioni (letto a ogni uso):
/// Tavily (API JSON, key nello slot "tavily" di <see cref="SecureKeyStore"/>) o DuckDuckGo (pagina HTML dei
/// risultati, senza key, best-effort). <see cref="AppConfig.WebSearchBaseUrl"/> sposta l'indirizzo del servizio.
/// </summary>
public sealed partial class WebSearchService(AppConfig config) : IWebSearch
{
    public const string TavilyBaseUrl = "https://api.tavily.com";
    public const string DuckDuckGoBaseUrl = "https://html.duckduckgo.com";

    /// <summary>
    /// Shared by every instance and both providers; the 20-second timeout applies to each request
    /// alongside the caller's token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// DuckDuckGo needs no key, so it is enabled outright; Tavily is enabled only once its key is
    /// stored; any other setting disables search.
    /// </summary>
    public bool IsEnabled => config.WebSearch switch
    {
        WebSearchProvider.DuckDuckGo => true,
        WebSearchProvider.Tavily => SecureKeyStore.Has(SecureKeyStore.TavilyKey),
        _ => false
    };

    public string ProviderLabel => IsEnabled ? config.WebSearch.ToString() : "";

    public async Task<IReadOnlyList<WebHit>> SearchAsync(string query, int maxResults, CancellationToken ct = default)
    {
        // Skips the network entirely: a disabled provider or a blank query gives an empty list.
        if (!IsEnabled || string.IsNullOrWhiteSpace(query)) return [];
        var tavily = config.WebSearch == WebSearchProvider.Tavily;
        var baseUrl = (string.IsNullOrWhiteSpace(config.WebSearchBaseUrl)
            ? tavily ? TavilyBaseUrl : DuckDuckGoBaseUrl
            : config.WebSearchBaseUrl).TrimEnd('/');
        var hits = tavily ? await TavilyAsync(baseUrl, query, maxResults, ct) : await DuckDuckGoAsync(baseUrl, query, ct);
        // The cap is applied again because the DuckDuckGo page ignores maxResults.
        return hits.Take(maxResults).ToList();
    }

    // POST /search con la key come Bearer; i risultati sono results[] con title, url, content.
    private static async Task<IEnumerable<WebHit>> TavilyAsync(string baseUrl, string query, int maxResults, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/search")
        {
            Content = JsonContent.Create(new { query, max_results = maxResults })
        };
        req.Headers.Authorization = new("Bearer", SecureKeyStore.Load(SecureKeyStore.TavilyKey) ?? "");
        using var resp = await Http.SendAsync(req, ct);
        // A non-success status throws to the caller rather than returning an empty list.
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("results", out var results)) return [];
        return results.EnumerateArray().Select(r => new WebHit(
            Str(r, "title"), Str(r, "url"), Str(r, "content"))).ToList();
    }

    /// <summary>
    /// A missing or non-string field becomes an empty string instead of failing the whole result.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    // GET /html/?q=…: ogni risultato è un link "result__a" (spesso un rinvio /l/?uddg=<url>) seguito dal suo estratto.
    private static async Task<IEnumerable<WebHit>> DuckDuckGoAsync(string baseUrl, string query, CancellationToken ct)
    {
        var html = await Http.GetStringAsync(baseUrl + "/html/?q=" + Uri.EscapeDataString(query), ct);
        // Groups u, t and s hold the link, title and snippet; hits whose resolved URL is empty are
        // dropped.
        return DdgResult().Matches(html).Select(m => new WebHit(
            Text(m.Groups["t"].Value), TargetUrl(WebUtility.HtmlDecode(m.Groups["u"].Value)), Text(m.Groups["s"].Value)))
            .Where(h => h.Url.Length > 0).ToList();
    }

    private static string TargetUrl(string href)
    {
        var i = href.IndexOf("uddg=", StringComparison.Ordinal);
        if (i < 0) return href.StartsWith("//") ? "https:" + href : href;
        var v = href[(i + 5)..];
        var end = v.IndexOf('&');
        return Uri.UnescapeDataString(end < 0 ? v : v[..end]);
    }

    /// <summary>
    /// Tags are removed before entities are decoded, so an encoded "&amp;lt;b&amp;gt;" survives as
    /// visible text.
    /// </summary>
    private static string Text(string html) => WebUtility.HtmlDecode(Tags().Replace(html, "")).Trim();

    /// <summary>
    /// Singleline lets '.' cross newlines; the tempered part refuses to pass another result__a, so
    /// a link without its own snippet cannot borrow the next result's snippet.
    /// </summary>
    [GeneratedRegex("""class="result__a"[^>]*?href="(?<u>[^"]*)"[^>]*>(?<t>.*?)</a>(?:(?!class="result__a").)*?class="result__snippet"[^>]*>(?<s>.*?)</(?:a|div|td)>""", RegexOptions.Singleline)]
    private static partial Regex DdgResult();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();
}
