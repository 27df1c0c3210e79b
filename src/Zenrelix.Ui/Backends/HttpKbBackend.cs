using System.Net.Http.Json;
using Zenrelix.Engine.Graph;
using Zenrelix.Ui.Abstractions;

namespace Zenrelix.Ui.Backends;

/// <summary>
/// Backend del client Web: le stesse primitive dell'interfaccia verso il server
/// (Host.Api). Non implementa la chat — il seam IKbChatService la offre solo alle
/// applicazioni che possiedono il proprio processo — né gli schemi: un'app server
/// che scrive il proprio store sarebbe un percorso parallelo verso la stessa unità.
/// La redazione live è pane di chi apre il repository sul proprio disco. Changed non
/// scatta mai: uno store remoto cambia senza inviare il suo stato.
/// </summary>
public sealed class HttpKbBackend : IKbBackend
{
    private readonly HttpClient _http;

    public HttpKbBackend(HttpClient http) => _http = http;

    /// <summary>
    /// Subscriptions are discarded, so handlers attached here are never invoked and never held.
    /// </summary>
    public event Action? Changed
    {
        add { }
        remove { }
    }

    /// <summary>
    /// A null JSON body becomes an info with semantic search, chat and readiness all off.
    /// </summary>
    public async Task<KbInfo> GetInfoAsync()
        => await _http.GetFromJsonAsync<KbInfo>("api/kb/info")
           ?? new KbInfo(null, 0, false, false, false);

    public async Task<IReadOnlyList<KbSearchHit>> SearchAsync(string query, KbSearchMode mode, bool includeManuals, int limit = 30)
    {
        // Query and slug are escaped; mode and the boolean go in as their enum and bool text.
        var url = $"api/kb/search?q={Uri.EscapeDataString(query)}&mode={mode}&manuals={includeManuals}&limit={limit}";
        return await _http.GetFromJsonAsync<List<KbSearchHit>>(url) ?? [];
    }

    /// <summary>
    /// Unlike the list calls, a null body yields null rather than an empty value.
    /// </summary>
    public Task<KbDocView?> GetDocumentAsync(string slug) => _http.GetFromJsonAsync<KbDocView>("api/kb/doc?slug=" + Uri.EscapeDataString(slug));

    public async Task<IReadOnlyList<KbDocCard>> GetDocumentsAsync()
        => await _http.GetFromJsonAsync<List<KbDocCard>>("api/kb/docs") ?? [];

    public async Task<IReadOnlyList<KbNavNode>> GetNavAsync()
        => await _http.GetFromJsonAsync<List<KbNavNode>>("api/kb/nav") ?? [];

    public async Task<KnowledgeGraph> GetKnowledgeGraphAsync()
        => await _http.GetFromJsonAsync<KnowledgeGraph>("api/kb/graph")
           ?? new KnowledgeGraph(Array.Empty<GraphNode>(), Array.Empty<GraphEdge>());

    public Task<string> RenderMarkdownAsync(string markdown)
        => throw new NotSupportedException("La redazione assistita è disponibile solo nell'app desktop.");

    /// <summary>
    /// Returns null instead of throwing, so callers can show the note as having no editable source.
    /// </summary>
    public Task<NoteSource?> GetNoteSourceAsync(string slug) => Task.FromResult<NoteSource?>(null);

    public Task<bool> DeleteNoteAsync(string slug)
        => throw new NotSupportedException("L'eliminazione delle note è disponibile solo nell'app desktop.");
}
