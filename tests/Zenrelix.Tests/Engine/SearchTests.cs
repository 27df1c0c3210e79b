/*
 * Indexes a small KB once per test class through the SearchKb fixture. The tests check
 * SearchEngine's fulltext, title, semantic and hybrid modes, plus the SQLite IndexCache. SearchKb
 * writes three notes and a one-page PDF manual and loads them with FolderDocumentSource. It builds
 * each document's FTS text and chunk vectors once with DocIndexer and feeds both SearchIndex and
 * SemanticIndex from that single result. Engine and NoModel share the same fulltext index; only
 * Engine has the semantic index, so the tests can compare behaviour with and without a model.
 */
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Zenrelix.Engine.Content;
using Zenrelix.Engine.Navigation;
using Zenrelix.Engine.Rendering;
using Zenrelix.Engine.Search;
using Zenrelix.Stubs.Model;

namespace Zenrelix.Tests.Engine;

/// <summary>A small KB indexed as KbContext.Load does it, with the stand-in embedding model.</summary>
public sealed class SearchKb : IDisposable
{
    /// <summary>
    /// Slug of the only PDF; unlike note slugs, it keeps its extension.
    /// </summary>
    public const string Manual = "manuali/p600-utente.pdf";
    private readonly string _dir = Directory.CreateTempSubdirectory("zx-search").FullName;
    private readonly SearchIndex _index = new();
    private readonly EmbeddingModel _model;
    public SearchEngine Engine { get; }
    public SearchEngine NoModel { get; }

    public SearchKb()
    {
        // The "<" in this note is expected back HTML-encoded in snippets.
        File.WriteAllText(Path.Combine(_dir, "caldaia.md"),
            "# Manutenzione caldaia\n\nLa caldaia richiede manutenzione annuale, pressione < 3 bar e pulizia del bruciatore.");
        File.WriteAllText(Path.Combine(_dir, "giardino.md"),
            "# Cura del giardino\n\nIl prato va annaffiato ogni sera d'estate; le siepi si potano in autunno.");
        File.WriteAllText(Path.Combine(_dir, "pasta.md"), "# Pasta al pomodoro\n\nRicetta con basilico fresco e olio.");
        Directory.CreateDirectory(Path.Combine(_dir, "manuali"));
        var pdf = new PdfDocumentBuilder();
        var font = pdf.AddStandard14Font(Standard14Font.Helvetica);
        pdf.AddPage(PageSize.A4).AddText("Caldaia P600: accensione del bruciatore", 12, new PdfPoint(50, 700), font);
        File.WriteAllBytes(Path.Combine(_dir, Manual), pdf.Build());

        var docs = new FolderDocumentSource(_dir).Load();
        var resolver = new NoteResolver(docs);
        var renderer = new MarkdownRenderer(resolver, resolver);
        // The model folder is the directory of the first path returned by StubModel.Write.
        _model = EmbeddingModel.TryLoad(Path.GetDirectoryName(StubModel.Write(Path.Combine(_dir, "model"))[0])!)!;
        // Each document is built once, and this dictionary serves both the FTS text and the
        // chunks, so both indexes see the same content.
        var built = docs.ToDictionary(d => d.Slug, d => DocIndexer.Build(d, renderer, _model));
        _index.Build(docs, d => built[d.Slug].FtsText);
        var semantic = new SemanticIndex(_model);
        semantic.Load(docs.SelectMany(d => built[d.Slug].Chunks.Select(ch =>
            new SemanticIndex.Entry(d.Slug, ch.Heading, ch.Text, ch.Vector, d.IsManual, ch.Page))));
        Engine = new SearchEngine(_index, semantic, docs);
        // With a null semantic index this engine reports SemanticAvailable as false.
        NoModel = new SearchEngine(_index, null, docs);
    }

    public void Dispose() { _index.Dispose(); _model.Dispose(); Directory.Delete(_dir, true); }
}

public class SearchTests(SearchKb kb) : IClassFixture<SearchKb>
{
    /// <summary>
    /// Slugs of the top 10 hits, in ranking order.
    /// </summary>
    private string[] Slugs(SearchEngine e, string q, SearchMode mode, bool manuals = false)
        => e.Search(q, mode, 10, manuals).Select(h => h.Slug).ToArray();

    [Fact]
    public void Fulltext_marks_the_words_in_encoded_html_and_finds_manuals_only_when_asked()
    {
        // Only the caldaia note contains "bruciatore", and manuals are excluded because the last
        // argument is false.
        var hit = Assert.Single(kb.Engine.Search("bruciatore", SearchMode.Fulltext, 10, false));
        Assert.Equal(("caldaia", "Manutenzione caldaia"), (hit.Slug, hit.Title));
        Assert.Contains("<mark>bruciatore</mark>", hit.Snippet);
        Assert.Contains("pressione &lt; 3 bar", hit.Snippet);

        Assert.Equal(["caldaia", SearchKb.Manual], Slugs(kb.Engine, "bruciatore", SearchMode.Fulltext, manuals: true).Order());
        // Every word must be present, and "inverno" appears nowhere.
        Assert.Empty(Slugs(kb.Engine, "bruciatore inverno", SearchMode.Fulltext));   // every word must be there
    }

    [Fact]
    public void Title_mode_looks_in_titles_only()
    {
        Assert.Equal(["giardino"], Slugs(kb.Engine, "giardino", SearchMode.Title));
        // "annaffiato" is in the giardino body but not in any title.
        Assert.Empty(Slugs(kb.Engine, "annaffiato", SearchMode.Title));
    }

    [Fact]
    public void Semantic_ranks_by_meaning_and_falls_back_to_fulltext_without_a_model()
    {
        // Caldaia ranks first even though no note contains "inverno". Its snippet still marks the
        // literal match.
        var hits = kb.Engine.Search("pulizia caldaia inverno", SearchMode.Semantic, 10, false);
        Assert.Equal("caldaia", hits[0].Slug);
        Assert.Contains("<mark>caldaia</mark>", hits[0].Snippet);
        Assert.DoesNotContain(hits, h => h.Slug == SearchKb.Manual);
        Assert.Contains(SearchKb.Manual, Slugs(kb.Engine, "accensione caldaia", SearchMode.Semantic, manuals: true));

        Assert.True(kb.Engine.SemanticAvailable);
        Assert.False(kb.NoModel.SemanticAvailable);
        // Without a model, semantic mode returns nothing, while hybrid mode still finds the word
        // match.
        Assert.Empty(Slugs(kb.NoModel, "pulizia caldaia inverno", SearchMode.Semantic));
        Assert.Equal(["pasta"], Slugs(kb.NoModel, "basilico", SearchMode.Hybrid));
    }

    [Fact]
    public void Hybrid_merges_both_lists_with_the_word_match_first()
    {
        var hits = kb.Engine.Search("basilico", SearchMode.Hybrid, 10, false);
        Assert.Equal("pasta", hits[0].Slug);
        Assert.Contains("<mark>basilico</mark>", hits[0].Snippet);
        // Hybrid puts the word match first, then adds semantic hits. That gives all three notes
        // and no manual, since manuals are off.
        Assert.Equal(["caldaia", "giardino", "pasta"], hits.Select(h => h.Slug).Order());   // the semantic list adds the rest
    }

    [Fact]
    public void An_empty_query_finds_nothing_in_any_mode()
    {
        // A whitespace-only query is empty in every mode, even with manuals included.
        foreach (var mode in Enum.GetValues<SearchMode>())
            Assert.Empty(kb.Engine.Search("  ", mode, 10, true));
    }

    [Fact]
    public void Cache_returns_what_was_put_and_nothing_for_another_model()
    {
        // The first cache is disposed before the file is reopened, so the data read back has gone
        // through the file on disk.
        var path = Path.Combine(Directory.CreateTempSubdirectory("zx-cache").FullName, "index-cache.sqlite");
        var doc = new CachedDoc("testo", [new CachedChunk("Titolo", "corpo", 3, [0.25f, -1f])]);
        using (var cache = new IndexCache(path)) cache.Put("abc", "m1", doc);

        using var reopened = new IndexCache(path);
        var back = reopened.Get("abc", "m1");
        Assert.NotNull(back);
        Assert.Equal("testo", back.FtsText);
        var ch = Assert.Single(back.Chunks);
        Assert.Equal(("Titolo", "corpo", 3), (ch.Heading, ch.Text, ch.Page));
        Assert.Equal([0.25f, -1f], ch.Vector);
        // Entries are keyed by both the key and the model id.
        Assert.Null(reopened.Get("abc", "m2"));
    }
}
