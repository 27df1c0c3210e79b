#pragma warning disable MEAI001
using Zenrelix.Engine.Content;
using Zenrelix.Engine.Ingestion;
using Zenrelix.Engine.Rendering;
using Zenrelix.Engine.Search;

namespace Zenrelix.Engine.Graph;

/// <summary>
/// Builds the knowledge graph from parsed documents plus an optional per-note semantic
/// index. Pure + deterministic: wikilink edges from bodies, semantic edges as each
/// note's top-K nearest other notes by cosine over the mean of its (already
/// L2-normalised) chunk vectors, embed and proxy edges for images, and degree counts.
/// </summary>
public static class GraphBuilder
{
    /// <summary>
    /// Slugs are compared case-insensitively throughout, so two slugs differing only by case count
    /// as one node for dedup and degree. The returned edge list is in insertion order: wikilinks,
    /// then semantic, then embed, then proxy.
    /// </summary>
    public static KnowledgeGraph Build(
        IReadOnlyList<KbDocument> docs,
        MarkdownRenderer renderer,
        IReadOnlyList<SemanticIndex.Entry> semEntries,
        GraphOptions opts)
    {
        var edges = new List<GraphEdge>();
        // Keys are directed and lower-cased, so A→B and B→A are both kept as wikilink edges, but a
        // repeated link within a note is added once.
        var seenPairs = new HashSet<(string, string)>();

        // 1) Wikilinks from doc bodies (resolved against the live corpus).
        foreach (var d in docs)
        {
            if (d.Kind != DocKind.Markdown) continue;
            foreach (var w in renderer.ExtractWikilinks(d.Body))
            {
                var t = w.ResolvedSlug;
                // Unresolved links and links from a note to itself are dropped, so no wikilink is
                // ever a self-loop.
                if (t is null || string.Equals(t, d.Slug, StringComparison.OrdinalIgnoreCase)) continue;
                if (seenPairs.Add((d.Slug.ToLowerInvariant(), t.ToLowerInvariant())))
                    edges.Add(new GraphEdge(d.Slug, t, EdgeKind.Wikilink, 1.0));
            }
        }

        // Unordered keys let a semantic pair be skipped whichever direction the wikilink runs.
        var linkedPairs = new HashSet<(string, string)>();
        foreach (var e in edges) linkedPairs.Add(UnorderedKey(e.Source, e.Target));

        // 2) Semantic edges — per-note mean of chunk vectors, top-K nearest other.
        if (opts.IncludeSemantic && semEntries.Count > 0)
        {
            var noteVec = AggregateByNote(semEntries); // Slug → mean vector, normalised to unit length
            var slugs = noteVec.Keys.ToList();
            var candidates = new Dictionary<string, List<(string Other, double Score)>>(StringComparer.OrdinalIgnoreCase);
            // Each unordered pair is scored once and offered to both ends, so a note can rank a
            // neighbour that did not rank it back.
            for (int i = 0; i < slugs.Count; i++)
                for (int j = i + 1; j < slugs.Count; j++)
                {
                    var score = EmbeddingModel.Cosine(noteVec[slugs[i]], noteVec[slugs[j]]);
                    // Pairs below the threshold never become candidates, so a note can end with
                    // fewer than SemanticTopK edges, or none.
                    if (score < opts.SemanticThreshold) continue;
                    AddCandidate(candidates, slugs[i], slugs[j], score);
                    AddCandidate(candidates, slugs[j], slugs[i], score);
                }

            var semPairs = new HashSet<(string, string)>();
            foreach (var kv in candidates)
            {
                var src = kv.Key;
                // Ties in score keep insertion order because OrderByDescending is a stable sort,
                // so the result is repeatable for a given slug order.
                foreach (var (other, score) in kv.Value.OrderByDescending(c => c.Score).Take(opts.SemanticTopK))
                {
                    var pair = UnorderedKey(src, other);
                    if (linkedPairs.Contains(pair)) continue;           // dedup: wikilink edge already connects (stronger signal)
                    // If both notes rank each other, the edge's source is whichever note the
                    // candidates dictionary yields first.
                    if (!semPairs.Add(pair)) continue;                  // both directions ranked it → one edge
                    edges.Add(new GraphEdge(src, other, EdgeKind.Semantic, score));
                }
            }
        }

        // 3) Embed edges — note → image for resolved in-body embeds:
        // ![[x.png]] / standard ![x](rel/path).
        var imgBySlug = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // rel image path (normalised) → image slug
        foreach (var d in docs)
            if (d.Kind == DocKind.Image) imgBySlug[d.RelativePath.Replace('\\', '/')] = d.Slug;
        // Proxy edges live inside this block, so no proxy edge is added when the corpus has no
        // images.
        if (imgBySlug.Count > 0)
        {
            // Dedup VIA the Embed-only pair set — do NOT reuse seenPairs: a wikilink
            // to the same image would already be in seenPairs and silently drop this.
            var seen = new HashSet<(string, string)>();
            foreach (var d in docs)
            {
                if (d.Kind != DocKind.Markdown) continue;
                foreach (var i in renderer.ExtractImageEmbeds(d.Body))
                {
                    var p = i.ResolvedPath;
                    if (p is null || p.Length == 0) continue;
                    if (!imgBySlug.TryGetValue(p.Replace('\\', '/'), out var imgSlug)) continue;
                    // Checks the image slug against the embedding note's own slug, so a document
                    // never gets an edge to itself.
                    if (string.Equals(imgSlug, d.Slug, StringComparison.OrdinalIgnoreCase)) continue; // never a self-loop
                    if (seen.Add((d.Slug.ToLowerInvariant(), imgSlug.ToLowerInvariant())))
                        edges.Add(new GraphEdge(d.Slug, imgSlug, EdgeKind.Embed, 1.0));
                }
            }
            // 4) Proxy edges — proxy note → the image it stands in for.
            foreach (var (imageSlug, proxySlug) in ProxyPairing.ImageProxyBySlug(docs))
            {
                // A proxy pairing that maps a slug to itself is skipped, which keeps Proxy edges
                // free of self-loops.
                if (!string.Equals(imageSlug, proxySlug, StringComparison.OrdinalIgnoreCase))
                    edges.Add(new GraphEdge(proxySlug, imageSlug, EdgeKind.Proxy, 1.0));
            }
        }

        // Degrees (all edge kinds).
        var degree = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in edges)
        {
            // An endpoint slug that matches no document still gets a count here, but it gets no
            // node below.
            degree[e.Source] = degree.GetValueOrDefault(e.Source) + 1;
            degree[e.Target] = degree.GetValueOrDefault(e.Target) + 1;
        }

        // Every document becomes a node, including ones with no edges, which then have degree 0.
        var nodes = docs.Select(d => new GraphNode(d.Slug, d.Title, d.Area, d.Tipo,
            d.IsManual, degree.GetValueOrDefault(d.Slug), d.Kind == DocKind.Image)).ToList();
        return new KnowledgeGraph(nodes, edges);
    }

    private static (string, string) UnorderedKey(string a, string b)
    {
        var x = a.ToLowerInvariant();
        var y = b.ToLowerInvariant();
        // Ordinal order on the lower-cased strings gives the same key for (a,b) and (b,a). For
        // example, ("Beta","alpha") becomes ("alpha","beta").
        return string.CompareOrdinal(x, y) <= 0 ? (x, y) : (y, x);
    }

    private static void AddCandidate(Dictionary<string, List<(string, double)>> map, string key, string other, double score)
    {
        if (!map.TryGetValue(key, out var list)) map[key] = list = [];
        list.Add((other, score));
    }

    /// <summary>
    /// Element-wise mean over a note's chunk vectors (manual entries skipped),
    /// normalised back to unit length.
    /// </summary>
    private static Dictionary<string, float[]> AggregateByNote(IReadOnlyList<SemanticIndex.Entry> entries)
    {
        var accum = new Dictionary<string, (double[] Sum, int N)>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            if (e.IsManual) continue;
            // The sum buffer is fixed at 384 dimensions. A longer vector is cut to 384, and a
            // shorter one fills only its leading slots.
            if (!accum.TryGetValue(e.Slug, out var cur)) accum[e.Slug] = cur = (new double[EmbeddingModel.Dimension], 0);
            int dim = Math.Min(cur.Sum.Length, e.Vector.Length);
            for (int i = 0; i < dim; i++) cur.Sum[i] += e.Vector[i];
            accum[e.Slug] = (cur.Sum, cur.N + 1);
        }
        var result = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (slug, (sum, n)) in accum)
        {
            // Notes with only manual entries never reach accum, so they get no vector and no
            // semantic edges.
            if (n == 0) continue;
            var v = new float[sum.Length];
            // Mean of already-unit chunk vectors → normalise the mean back to unit length.
            double norm = 0;
            for (int i = 0; i < v.Length; i++) { var m = sum[i] / n; v[i] = (float)m; norm += m * m; }
            norm = Math.Sqrt(norm);
            // An all-zero mean is left as zeros, not divided by zero.
            if (norm > 0) for (int i = 0; i < v.Length; i++) v[i] = (float)(v[i] / norm);
            result[slug] = v;
        }
        return result;
    }
}
