/*
 * Loads a knowledge-base folder and holds everything the app needs from it at run time: documents,
 * resolver, renderer, full-text and optional semantic search, chat, navigation tree, graph and the
 * proxy pairing maps. Load reads the documents and builds a full-text body for each one. When an
 * embedding model is loaded, it also collects chunk vectors from a sidecar folder, a shared cache
 * or fresh computation, and reports byte-based progress as it goes. The private constructor wraps
 * the results. RenderNote turns a slug into what the reading pane shows.
 */
using System.IO;
using Zenrelix.Engine.Ai;
using Zenrelix.Engine.Content;
using Zenrelix.Engine.Graph;
using Zenrelix.Engine.Ingestion;
using Zenrelix.Engine.Navigation;
using Zenrelix.Engine.Rendering;
using Zenrelix.Engine.Search;
using Zenrelix.Ui.Services;

namespace Zenrelix.App.Services;

public sealed class KbContext : IDisposable
{
    /// <summary>
    /// For PDFs and images Html is empty and PdfUrl carries the escaped relative path. For notes
    /// PdfUrl is empty and Html holds the rendered body. ProxySlug and DrawingSlug come from the
    /// pairing maps and are null when no pair exists.
    /// </summary>
    public readonly record struct RenderedNote(string Title, bool IsPdf, string Html,
        string PdfUrl, bool IsLocal, bool IsImage = false, string? ProxySlug = null,
        string? DrawingSlug = null);

    public string KbPath { get; }
    public IReadOnlyList<KbDocument> Documents { get; }
    public NoteResolver Resolver { get; }
    public MarkdownRenderer Renderer { get; }
    public SearchEngine Search { get; }
    public SemanticIndex? Semantic { get; }
    public ChatService? Chat { get; }
    public IReadOnlyList<NavNode> NavRoots { get; }
    public KnowledgeGraph Graph { get; }
    public bool SemanticAvailable => Search.SemanticAvailable;
    public IReadOnlyDictionary<string, string> ImageProxyBySlug { get; }
    public IReadOnlyDictionary<string, string> PdfByProxySlug { get; }
    public IReadOnlyDictionary<string, string> ProxyByPdfSlug { get; }

    // modello di embedding (null se il modello non è installato)
    public EmbeddingModel? Embedding => _embedding;

    private readonly SearchIndex _index;
    private readonly EmbeddingModel? _embedding;

    private KbContext(string kbPath, IReadOnlyList<KbDocument> docs,
        NoteResolver resolver, MarkdownRenderer renderer, SearchIndex index,
        EmbeddingModel? embedding, SemanticIndex? semantic, ChatService? chat,
        SearchEngine search, IReadOnlyList<NavNode> nav, KnowledgeGraph graph,
        IReadOnlyDictionary<string, string> imageProxyBySlug,
        IReadOnlyDictionary<string, string> pdfByProxySlug)
    {
        ImageProxyBySlug = imageProxyBySlug;
        PdfByProxySlug = pdfByProxySlug;
        // Unlike the other two maps, this one is derived here from the documents rather than
        // passed in by Load.
        ProxyByPdfSlug = ProxyPairing.ProxyByPdfSlug(docs);
        KbPath = kbPath; Documents = docs; Resolver = resolver; Renderer = renderer;
        _index = index; _embedding = embedding; Semantic = semantic; Chat = chat;
        Search = search; NavRoots = nav; Graph = graph;
    }

    public static KbContext Load(string kbPath, string? modelPath, IProgress<KbLoadProgress>? progress = null)
    {
        progress?.Report(KbLoadProgress.Empty);

        var source = new FolderDocumentSource(kbPath);
        var docs = source.Load();

        // Progresso orientato ai byte: le prime N sul totale dei byte da indicizzare.
        var sizes = new long[docs.Count];
        // The sizes are kept per document so each loop later adds exactly the value summed here,
        // and bytesDone ends equal to bytesTotal. For example, files of 1000 and 3000 bytes give a
        // total of 4000, and finishing the first reports 25%.
        long bytesTotal = 0;
        for (var i = 0; i < docs.Count; i++)
        {
            sizes[i] = SafeLen(docs[i].AbsolutePath);
            bytesTotal += sizes[i];
        }
        long bytesDone = 0;

        var resolver = new NoteResolver(docs);
        var renderer = new MarkdownRenderer(resolver, resolver);

        // With no model path the embedding stays null and only the full-text branch below runs.
        EmbeddingModel? embedding = modelPath is not null ? EmbeddingModel.TryLoad(modelPath) : null;

        // Keys compare case-insensitively, so two slugs differing only by case share one entry and
        // the later document overwrites the earlier.
        var ftsBody = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var semEntries = new List<SemanticIndex.Entry>();

        // Cache condivisa per kb + indice in-kb embeddati → un utente nuovo non
        // ricalcola nulla e il secondo avvio riusa i vettori.
        if (embedding is not null)
        {
            string cachePath = Path.Combine(AppConfig.LocalDir, "index-cache.sqlite");
            using var cache = new IndexCache(cachePath);
            string modelKey = DocIndexer.CacheModel;
            // Per-library sidecar folder inside the knowledge base itself, checked before the
            // shared cache.
            string sidecarDir = Path.Combine(kbPath, ".zenrelix-index");

            for (int i = 0; i < docs.Count; i++)
            {
                var d = docs[i];
                // Images still get a full-text body but produce no chunks, so they never enter the
                // semantic index or the graph's semantic entries.
                if (d.Kind == DocKind.Image) // le immagini non si embeddano
                {
                    progress?.Report(new KbLoadProgress(KbLoadPhase.Indexing, i, docs.Count,
                        bytesDone, bytesTotal, Path.GetFileName(d.RelativePath), false));
                    ftsBody[d.Slug] = DocIndexer.FtsText(d, renderer);
                    bytesDone += sizes[i];
                    continue;
                }
                // Lookups are keyed by the file's SHA-256 and the model key, so an unchanged file
                // reuses vectors even after a rename, while changing the model key forces
                // recomputation.
                string sha = EmbeddingsSidecar.FileSha256(d.AbsolutePath);
                var cached = EmbeddingsSidecar.TryRead(sidecarDir, sha, modelKey)
                             ?? cache.Get(sha, modelKey);
                // Computing is true only when neither sidecar nor cache had an entry, and it is
                // reported before the build so the UI can show work in progress.
                progress?.Report(new KbLoadProgress(KbLoadPhase.Indexing, i, docs.Count,
                    bytesDone, bytesTotal, Path.GetFileName(d.RelativePath), cached is null));
                // Fresh results are written only to the shared cache, never to the sidecar.
                if (cached is null)
                {
                    cached = DocIndexer.Build(d, renderer, embedding);
                    cache.Put(sha, modelKey, cached);
                }
                bytesDone += sizes[i];
                ftsBody[d.Slug] = cached.FtsText;
                // Each chunk becomes one entry carrying slug, heading, text, vector, manual flag
                // and page; the same list feeds both the semantic index and the graph.
                foreach (var ch in cached.Chunks)
                    semEntries.Add(new SemanticIndex.Entry(
                        d.Slug, ch.Heading, ch.Text, ch.Vector, d.IsManual, ch.Page));
            }
        }
        else
        {
            // Without a model, semEntries stays empty, so the graph below is built with no
            // semantic entries.
            for (int i = 0; i < docs.Count; i++)
            {
                var d = docs[i];
                progress?.Report(new KbLoadProgress(KbLoadPhase.Indexing, i, docs.Count,
                    bytesDone, bytesTotal, Path.GetFileName(d.RelativePath), false));
                ftsBody[d.Slug] = DocIndexer.FtsText(d, renderer);
                bytesDone += sizes[i];
            }
        }

        // The Building phase reports every document and every byte as done, so the bar stays full
        // while the indexes are assembled.
        progress?.Report(new KbLoadProgress(KbLoadPhase.Building, docs.Count, docs.Count,
            bytesTotal, bytesTotal, null, false));
        var index = new SearchIndex();
        index.Build(docs, d => ftsBody.GetValueOrDefault(d.Slug, ""));

        var imageByProxy = ProxyPairing.ImageByProxySlug(docs);

        SemanticIndex? semantic = null;
        ChatService? chat = null;
        if (embedding is not null)
        {
            semantic = new SemanticIndex(embedding);
            semantic.Load(semEntries);
            // Missing Area becomes an empty string and missing Tipo defaults to "manuale".
            var manuals = docs.Where(d => d.IsManual)
                .Select(d => new ManualInfo(d.Slug, d.Title, d.Area ?? "", d.Tipo ?? "manuale"))
                .ToList();
            // The title lookup returns null for an unknown slug; imageOf maps a proxy slug to its
            // paired image slug, or null.
            chat = new ChatService(semantic, slug =>
                resolver.TryGet(slug, out var dd) ? dd.Title : null, manuals,
                imageOf: slug => imageByProxy.GetValueOrDefault(slug));
        }

        var search = new SearchEngine(index, semantic, docs);
        var nav = NavTreeBuilder.Build(docs);
        var graph = GraphBuilder.Build(docs, renderer, semEntries,
            new GraphOptions(SemanticThreshold: 0.62, SemanticTopK: 3));
        var imageProxyBySlug = ProxyPairing.ImageProxyBySlug(docs);
        var pdfByProxySlug = ProxyPairing.PdfByProxySlug(docs);

        return new KbContext(kbPath, docs, resolver, renderer, index, embedding, semantic,
            chat, search, nav, graph, imageProxyBySlug, pdfByProxySlug);
    }

    /// <summary>
    /// Any failure reading the length counts as 0 bytes, so a missing or unreadable file does not
    /// abort loading; it just adds nothing to the total.
    /// </summary>
    private static long SafeLen(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    /// <summary>Renderizza una nota per il riquadro di lettura.</summary>
    public RenderedNote? RenderNote(string slug)
    {
        // A direct slug lookup comes first. Only if it fails is the slug resolved to a canonical
        // one, and null is returned when neither finds a document.
        if (!Resolver.TryGet(slug, out var doc))
        {
            // I nodi dell'albero sono i path navigativi (incl. _pdf/, _immagini/):
            // la stessa pagina può spostarsi sul documento canonico.
            var canonical = Resolver.Resolve(slug);
            if (canonical is null || !Resolver.TryGet(canonical, out doc)) return null;
        }

        // PDFs are always marked not local, and the slug of the proxy note paired with the PDF, if
        // any, goes along.
        if (doc.Kind == DocKind.Pdf)
            return new RenderedNote(doc.Title, IsPdf: true, Html: "",
                PdfUrl: KbFileUrls.EscapePath(doc.RelativePath), IsLocal: false,
                ProxySlug: ProxyByPdfSlug.GetValueOrDefault(doc.Slug));

        if (doc.Kind == DocKind.Image)
            return new RenderedNote(doc.Title, IsPdf: false, Html: "",
                PdfUrl: KbFileUrls.EscapePath(doc.RelativePath), IsLocal: doc.IsLocal,
                IsImage: true, ProxySlug: ImageProxyBySlug.GetValueOrDefault(doc.Slug));

        // Markdown notes are rendered and post-processed into HTML; DrawingSlug names the PDF
        // paired with this note when it is a proxy.
        string html = HtmlRender.Process(Renderer.RenderBody(doc.Body));
        return new RenderedNote(doc.Title, IsPdf: false, Html: html, PdfUrl: "",
            IsLocal: doc.IsLocal, DrawingSlug: PdfByProxySlug.GetValueOrDefault(doc.Slug));
    }

    /// <summary>
    /// Only the search index and embedding model are released here.
    /// </summary>
    public void Dispose() { _index.Dispose(); _embedding?.Dispose(); }
}
