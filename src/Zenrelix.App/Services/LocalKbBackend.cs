/*
 * Exposes the loaded knowledge base to the UI through IKbBackend. Every method reads _loader.Kb at
 * call time, so while no KB is loaded it returns empty lists, an empty graph, an empty string,
 * null or false instead of throwing. Results are built synchronously and returned as completed
 * tasks; only deletion awaits, handing the work to KbManager. Engine search modes and navigation
 * nodes are converted to their UI counterparts by the two Map overloads.
 */
using System.Reflection;
using Zenrelix.Engine.Content;
using Zenrelix.Engine.Graph;
using Zenrelix.Engine.Search;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using KNavNode = Zenrelix.Engine.Navigation.NavNode;

namespace Zenrelix.App.Services;

public sealed class LocalKbBackend : IKbBackend
{
    private readonly KbLoader _loader;
    private readonly KbManager _kbManager;
    public event Action? Changed;

    /// <summary>
    /// Changes on the loader are forwarded to subscribers only when the loader is Ready afterwards;
    /// a change that leaves it in any other status raises nothing here.
    /// </summary>
    public LocalKbBackend(KbLoader loader, KbManager kbManager)
    {
        _loader = loader;
        _kbManager = kbManager;
        // Kb cambiata e pronta: segnala l'UI.
        _loader.Changed += () => { if (_loader.Status == KbStatus.Ready) Changed?.Invoke(); };
    }

    /// <summary>
    /// Computed once, when the type is first used, and shared by every instance.
    /// </summary>
    private static readonly string AppVersion = ResolveVersion();

    // Versione per la pagina Informazioni: AssemblyInformationalVersion (o, in mancanza, la versione dell'assembly),
    // senza i metadati di build dopo '+'.
    private static string ResolveVersion()
    {
        var asm = typeof(LocalKbBackend).Assembly;
        // ProductVersion è l'AssemblyInformationalVersion, letta senza caricare gli altri attributi dell'assembly (tipi WPF,
        // assenti fuori da Windows).
        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location).ProductVersion
                   ?? asm.GetName().Version?.ToString() ?? "?";
        var plus = info.IndexOf('+');                                                      // scarta i metadati di build (`+githash`)
        // For example, "1.4.0+a1b2" has '+' at index 5, so info[..5] gives "1.4.0"; a string
        // without '+' is returned as is.
        return plus < 0 ? info : info[..plus];
    }

    public Task<KbInfo> GetInfoAsync()
    {
        var kb = _loader.Kb;
        // Nome della KB corrente: l'ultimo componente del suo percorso.
        var rawName = Path.GetFileName((kb?.KbPath ?? _loader.DataDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A blank name becomes null; counts fall back to 0 and flags to false when no KB is
        // loaded.
        return Task.FromResult(new KbInfo(string.IsNullOrWhiteSpace(rawName) ? null : rawName,
            kb?.Documents.Count ?? 0, kb?.SemanticAvailable ?? false, kb?.Chat != null,
            _loader.Status == KbStatus.Ready, kb?.Documents.Count(d => d.IsManual) ?? 0, AppVersion));
    }

    public Task<IReadOnlyList<KbSearchHit>> SearchAsync(string query, KbSearchMode mode, bool includeManuals, int limit = 30)
    {
        var kb = _loader.Kb;
        if (kb == null) return Task.FromResult<IReadOnlyList<KbSearchHit>>(Array.Empty<KbSearchHit>());
        var list = new List<KbSearchHit>();
        // Hits keep the engine's order, and limit and includeManuals are passed through unchanged.
        foreach (var r in kb.Search.Search(query, Map(mode), limit, includeManuals))
        {
            // The TryGet result is ignored: for an unknown slug doc stays null, so Area and Tipo
            // are null and IsLocal is false.
            kb.Resolver.TryGet(r.Slug, out var doc);
            list.Add(new KbSearchHit(r.Slug, r.Title, r.Snippet, doc?.Area, doc?.Tipo, doc?.IsLocal == true));
        }
        return Task.FromResult<IReadOnlyList<KbSearchHit>>(list);
    }

    public Task<KbDocView?> GetDocumentAsync(string slug)
    {
        var r = _loader.Kb?.RenderNote(slug);
        // Null both when no KB is loaded and when RenderNote returns null for the slug.
        return Task.FromResult(r is not { } n
            ? null
            : new KbDocView(n.Title, n.IsPdf, n.Html, n.PdfUrl, n.IsLocal, n.IsImage, n.ProxySlug, n.DrawingSlug));
    }

    public Task<IReadOnlyList<KbDocCard>> GetDocumentsAsync()
    {
        var kb = _loader.Kb;
        if (kb == null) return Task.FromResult<IReadOnlyList<KbDocCard>>(Array.Empty<KbDocCard>());
        static string Snippet(KbContext k, KbDocument d)
        {
            // Newlines become spaces so the card shows one line; the text is cut to 180 characters
            // plus an ellipsis.
            var s = k.Renderer.ToPlainText(d.Body).Replace('\n', ' ').Trim();
            return s.Length > 180 ? s[..180] + "…" : s;
        }
        // Only documents that DocListing.Visible keeps become cards, in the order it returns them.
        var cards = DocListing.Visible(kb.Documents).Select(d =>
        {
            var isImage = d.Kind == DocKind.Image;
            // Images show their relative path and manuals a fixed label instead of rendered body
            // text.
            var snippet = isImage ? d.RelativePath : (d.IsManual ? "Manuale PDF" : Snippet(kb, d));
            // Applied again because images show their relative path, which the Snippet
            // helper's own cut does not cover; a 200-char path becomes 180 chars plus an ellipsis.
            if (snippet.Length > 180) snippet = snippet[..180] + "…";
            return new KbDocCard(d.Slug, d.Title, d.Area, d.Tipo, d.IsManual, d.IsLocal, snippet,
                isImage,                                                 // non indicizzato né cercabile
                d.HasProxy,                                             // distingui quando hai già creato il proxy
                isImage ? Zenrelix.Engine.Rendering.KbFileUrls.EscapePath(d.RelativePath) : null, // direttamente il file (non indicizzato)
                isImage ? kb.ImageProxyBySlug.GetValueOrDefault(d.Slug) : null); // proxy dell'immagine, se c'è
        }).ToList();
        return Task.FromResult<IReadOnlyList<KbDocCard>>(cards);
    }

    public Task<IReadOnlyList<KbNavNode>> GetNavAsync() =>
        Task.FromResult<IReadOnlyList<KbNavNode>>((_loader.Kb?.NavRoots ?? Array.Empty<KNavNode>()).Select(Map).ToList());

    public Task<KnowledgeGraph> GetKnowledgeGraphAsync() =>
        Task.FromResult(_loader.Kb?.Graph ?? new KnowledgeGraph(Array.Empty<GraphNode>(), Array.Empty<GraphEdge>()));

    public Task<string> RenderMarkdownAsync(string markdown)
    {
        var kb = _loader.Kb;
        // With no KB there is no renderer, so the result is an empty string.
        if (kb == null) return Task.FromResult("");
        var html = HtmlRender.Process(kb.Renderer.RenderBody(markdown ?? ""));
        return Task.FromResult(html);
    }

    public Task<NoteSource?> GetNoteSourceAsync(string slug)
    {
        var kb = _loader.Kb;
        // Manuals have no editable source, so they give null just like a missing slug.
        if (kb == null || !kb.Resolver.TryGet(slug, out var doc) || doc == null || doc.IsManual)
            return Task.FromResult<NoteSource?>(null);
        return Task.FromResult<NoteSource?>(new NoteSource(doc.Slug, doc.Title, doc.Area ?? "", doc.Tipo ?? "", doc.Body, doc.IsLocal));
    }

    public async Task<bool> DeleteNoteAsync(string slug)
    {
        var kb = _loader.Kb;
        // The manager is called only after these checks pass; otherwise false is returned without
        // touching the KB.
        if (kb == null || !kb.Resolver.TryGet(slug, out var doc) || doc == null || doc.IsManual || !doc.IsLocal) return false; // solo note locali
        return await _kbManager.DeleteNoteAsync(slug);
    }

    /// <summary>
    /// Recursive: each child list is mapped the same way, so the whole tree is converted.
    /// </summary>
    private static KbNavNode Map(KNavNode n) => new(n.Label, n.Slug, n.Children.Select(Map).ToList());

    /// <summary>
    /// Any unlisted mode falls back to Hybrid.
    /// </summary>
    private static SearchMode Map(KbSearchMode m) => m switch
    {
        KbSearchMode.Fulltext => SearchMode.Fulltext,
        KbSearchMode.Semantic => SearchMode.Semantic,
        KbSearchMode.Hybrid => SearchMode.Hybrid,
        KbSearchMode.Title => SearchMode.Title,
        _ => SearchMode.Hybrid,
    };
}
