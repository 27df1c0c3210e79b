/*
 * Holds the search page's query, mode, options and results, and runs searches through the
 * knowledge-base backend. Call EnsureInitAsync before the first Run: it picks Hybrid as the
 * default mode only when the backend reports semantic search, otherwise Fulltext. Run turns each
 * backend hit into a SearchHit and then sets HasSearched and Status.
 */
using Zenrelix.Engine.Search;
using Zenrelix.Ui.Abstractions;
using Microsoft.AspNetCore.Components;

namespace Zenrelix.Ui.Services;

public sealed class SearchHit
{
    public required string Slug { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Holds the backend's snippet HTML as MarkupString, so it renders as markup rather than
    /// escaped text.
    /// </summary>
    public required MarkupString Snippet { get; init; }
    public string? Area { get; init; }
    public string? Tipo { get; init; }
    public bool IsLocal { get; init; }
}

public sealed class SearchState
{
    private readonly IKbBackend _backend;
    private bool _init;

    public SearchState(IKbBackend backend)
    {
        _backend = backend;
    }

    public string Query { get; set; } = "";
    public string Status { get; private set; } = "";
    public List<SearchHit> Hits { get; } = new();
    public SearchMode Mode { get; set; }
    public bool IncludeManuals { get; set; }
    public bool HasSearched { get; private set; }
    public bool SemanticAvailable { get; private set; }
    public string? LastOpenedSlug { get; set; }

    public async Task EnsureInitAsync()
    {
        // The backend info is read once per instance, so later calls return at once and keep any
        // mode the user chose.
        if (_init) return;
        var info = await _backend.GetInfoAsync();
        SemanticAvailable = info.SemanticAvailable;
        Mode = SemanticAvailable ? SearchMode.Hybrid : SearchMode.Fulltext;
        _init = true;
    }

    public void Run()
    {
        Hits.Clear();
        var q = Query.Trim();
        // An empty or whitespace-only query clears the hits and resets HasSearched, so no "no
        // results" status appears.
        if (q.Length == 0)
        {
            HasSearched = false;
            Status = "";
            return;
        }
        // Waits synchronously for the backend, with at most 30 hits requested.
        foreach (var h in _backend.SearchAsync(q, Map(Mode), IncludeManuals, 30).GetAwaiter().GetResult())
            Hits.Add(new SearchHit
            {
                Slug = h.Slug, Title = h.Title, Snippet = (MarkupString)h.SnippetHtml,
                Area = h.Area, Tipo = h.Tipo, IsLocal = h.IsLocal,
            });
        HasSearched = true;
        // For example, 0 hits for "pompa" gives "Nessun risultato per «pompa»", and 5 hits give "5
        // risultati".
        Status = Hits.Count switch { 0 => $"Nessun risultato per «{q}»", 1 => "1 risultato", _ => $"{Hits.Count} risultati" };
    }

    /// <summary>
    /// Any mode other than Semantic, Fulltext or Title maps to Hybrid.
    /// </summary>
    private static KbSearchMode Map(Engine.Search.SearchMode mode) => mode switch
    {
        Engine.Search.SearchMode.Semantic => KbSearchMode.Semantic,
        Engine.Search.SearchMode.Fulltext => KbSearchMode.Fulltext,
        Engine.Search.SearchMode.Title => KbSearchMode.Title,
        _ => KbSearchMode.Hybrid,
    };
}
