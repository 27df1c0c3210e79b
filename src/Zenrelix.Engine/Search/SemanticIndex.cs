using Zenrelix.Engine.Content;

namespace Zenrelix.Engine.Search;

/// <summary>
/// Vector index over the knowledge base — the semantic layer of hybrid search.
///
/// Embeds at chunk granularity (using <see cref="Chunker"/>, the same logic used for
/// the retrieval in chat): a query matches a <em>passage</em>, not a whole note, which
/// is what makes semantic search good on long or multi-topic notes. Each note is then
/// scored by its best-matching chunk, so results stay note-level.
/// </summary>
public sealed class SemanticIndex
{
    /// <summary>
    /// Shared for both documents and queries; passages and queries go through different embed
    /// calls, so a stored vector is only comparable to one built by EmbedQuery.
    /// </summary>
    private readonly EmbeddingModel _model;
    private readonly List<Entry> _entries = [];

    public SemanticIndex(EmbeddingModel model) => _model = model;

    /// <summary>
    /// Replaces the whole index; entries passed in are taken as-is, so vectors loaded from storage
    /// must come from the same model as later queries.
    /// </summary>
    public void Load(IEnumerable<Entry> entries)
    {
        _entries.Clear();
        _entries.AddRange(entries);
    }

    /// <summary>Build entries for every note and chunk. Heavy — run off the UI thread.</summary>
    public void BuildFrom(IEnumerable<KbDocument> documents)
    {
        // Built into a fresh list and swapped in at the end, so a failure while embedding leaves
        // the previous entries in place.
        var entries = new List<Entry>();
        foreach (var doc in documents)
            foreach (var chunk in Chunker.Split(doc))
                entries.Add(new Entry(
                    doc.Slug, chunk.Heading, chunk.Text,
                    _model.EmbedPassage(Chunker.ToEmbeddingText(chunk)),
                    doc.IsManual, chunk.Page));
        Load(entries);
    }

    /// <summary>
    /// Best semantic matches, one per note, ranked by the cosine similarity of the
    /// note's best chunk. The snippet is the chunk that matched — i.e. the actual
    /// relevant passage rather than the note's opening paragraph.
    /// </summary>
    public IReadOnlyList<Hit> Search(string query, int limit = 30, bool includeManuals = false)
    {
        // An empty index returns no hits without embedding the query at all.
        if (_entries.Count == 0) return Array.Empty<Hit>();

        var q = _model.EmbedQuery(query);
        var bestPerNote = new Dictionary<string, (double Score, string Text, string Heading)>();
        foreach (var e in _entries)
        {
            if (!includeManuals && e.IsManual) continue;
            var s = EmbeddingModel.Cosine(q, e.Vector);
            // Keeps only the highest-scoring chunk per slug; on a tie the earlier chunk wins
            // because the comparison is strict.
            if (!bestPerNote.TryGetValue(e.Slug, out var cur) || s > cur.Score)
                bestPerNote[e.Slug] = (s, e.Text, e.Heading);
        }

        return bestPerNote
            .OrderByDescending(kv => kv.Value.Score)
            .Take(limit)
            .Select(kv => new Hit(kv.Key, kv.Value.Score, MakeSnippet(kv.Value.Heading, kv.Value.Text)))
            .ToList();
    }

    /// <summary>
    /// Top-K question–passage matches for answer generation — returns the passages
    /// themselves (not note-collapsed), best first. This is the retrieval step of RAG.
    /// </summary>
    public IReadOnlyList<Retrieved> Retrieve(string query, int k = 6,
                                             bool includeManuals = false)
    {
        if (_entries.Count == 0) return Array.Empty<Retrieved>();

        var q = _model.EmbedQuery(query);
        return _entries
            .Where(e => includeManuals || !e.IsManual)
            .Select(e => new Retrieved(e.Slug, e.Heading, e.Text, EmbeddingModel.Cosine(q, e.Vector), e.Page))
            .OrderByDescending(r => r.Score)
            .Take(k)
            .ToList();
    }

    /// <summary>
    /// Example: a 200-character passage under heading "Costi" becomes "Costi — " plus its first 160
    /// characters and an ellipsis.
    /// </summary>
    private static string MakeSnippet(string heading, string text)
    {
        var body = text.Length > 160 ? text[..160] + "…" : text;
        return heading.Length > 0 ? $"{heading} — {body}" : body;
    }

    public readonly record struct Entry(string Slug, string Heading, string Text,
                                        float[] Vector, bool IsManual, int Page = 0);
    public readonly record struct Hit(string Slug, double Score, string Snippet);
    public readonly record struct Retrieved(string Slug, string Heading, string Text,
                                            double Score, int Page);
}
