// Stand-in for the web-search services that WebSearchService calls: Tavily's search API (POST /search, JSON,
// key as "Authorization: Bearer") and DuckDuckGo's HTML endpoint (GET /html/?q=).
// Results are built from the query; each links to a page on this server (/web/{n}?q=) that shows it.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenrelix.Stubs.Server;

public static class WebSearch
{
    private sealed record Result(string Title, string Url, string Snippet);

    public static void Map(WebApplication app)
    {
        app.MapPost("/search", async ctx =>
        {
            var req = (await JsonNode.ParseAsync(ctx.Request.Body))?.AsObject() ?? [];
            var key = ctx.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
            // Any non-empty key passes, whereas Tavily checks the key and refuses one it does not
            // know; only a missing or blank key, a bare "Bearer " included, gets the 401.
            if (string.IsNullOrWhiteSpace(key))
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { detail = new { error = "Unauthorized: missing or invalid API key." } });
                return;
            }
            var query = (string?)req["query"] ?? "";
            var results = Build(ctx, query, (int?)req["max_results"] ?? 5);
            await ctx.Response.WriteAsJsonAsync(new
            {
                query,
                results = results.Select((r, i) => new { title = r.Title, url = r.Url, content = r.Snippet, score = 0.9 - i * 0.05 }),
                response_time = 0.01,
            });
        });
        app.MapGet("/html", async ctx =>
        {
            var q = ctx.Request.Query["q"].ToString();
            var html = new StringBuilder("<!DOCTYPE html><html><head><title>")
                .Append(WebUtility.HtmlEncode(q)).Append(" at DuckDuckGo</title></head><body><div id=\"links\" class=\"results\">\n");
            foreach (var r in Build(ctx, q, 10))
                html.Append("<div class=\"result results_links results_links_deep web-result \"><div class=\"links_main links_deep result__body\">")
                    .Append("<h2 class=\"result__title\"><a rel=\"nofollow\" class=\"result__a\" href=\"//duckduckgo.com/l/?uddg=")
                    .Append(WebUtility.UrlEncode(r.Url)).Append("&amp;rut=0\">").Append(WebUtility.HtmlEncode(r.Title)).Append("</a></h2>")
                    .Append("<a class=\"result__snippet\" href=\"").Append(WebUtility.HtmlEncode(r.Url)).Append("\">")
                    .Append(WebUtility.HtmlEncode(r.Snippet)).Append("</a></div></div>\n");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.WriteAsync(html.Append("</div></body></html>").ToString());
        });
        app.MapGet("/web/{n:int}", (HttpContext ctx, int n, string? q) =>
        {
            var r = Build(ctx, q ?? "", n).Last();
            return Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(r.Title)}</title></head>" +
                $"<body><h1>{WebUtility.HtmlEncode(r.Title)}</h1><p>{WebUtility.HtmlEncode(r.Snippet)}</p></body></html>", "text/html");
        });
    }

    /// The first n results for a query: result i treats the query from its i-th word on.
    private static List<Result> Build(HttpContext ctx, string query, int n)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var site = $"{ctx.Request.Scheme}://{ctx.Request.Host}/web/";
        return Enumerable.Range(1, words.Length == 0 ? 0 : Math.Clamp(n, 1, 20)).Select(i =>
        {
            var focus = string.Join(' ', words.Skip((i - 1) % words.Length));
            return new Result($"{query} – risultato {i}", site + i + "?q=" + Uri.EscapeDataString(query),
                $"Pagina {i} su «{query}»: approfondisce «{focus}» ({words.Length} termini cercati: {string.Join(", ", words)}).");
        }).ToList();
    }
}
