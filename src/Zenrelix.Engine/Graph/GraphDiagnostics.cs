/*
 * Summarises a knowledge graph's connectivity. It counts nodes and wikilink and semantic edges,
 * lists slugs with no wikilink edge and slugs with no edge at all, and groups nodes into connected
 * components with a union-find over every edge kind. Edges whose endpoints are not node slugs, or
 * that loop to the same node, are skipped for degrees, counts and components alike.
 */
namespace Zenrelix.Engine.Graph;

public sealed record GraphDiagnostics(
    int NodeCount,
    int WikilinkEdgeCount,
    int SemanticEdgeCount,
    IReadOnlyList<string> WikilinkOrphans,   // degree 0 over wikilink edges
    IReadOnlyList<string> Isolated,          // degree 0 over ALL edges
    int ComponentCount,
    int LargestComponentSize,
    IReadOnlyList<IReadOnlyList<string>> SmallComponents)  // components other than the largest, for diagnostic output
{
    /// <summary>
    /// This is true only when at least one semantic edge exists; embed and proxy edges do not count.
    /// </summary>
    public bool SemanticConsidered => SemanticEdgeCount > 0;

    public static GraphDiagnostics Compute(KnowledgeGraph graph)
    {
        var nodes = graph.Nodes.Select(n => n.Slug).ToList();
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Slugs map case-insensitively, so if two nodes share a slug, edges count toward the later
        // node.
        for (int i = 0; i < nodes.Count; i++) index[nodes[i]] = i;

        var wikiDeg = new int[nodes.Count];
        var anyDeg = new int[nodes.Count];
        int wikiEdges = 0, semEdges = 0;

        var parent = new int[nodes.Count];
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        // Path halving: each step points a node at its grandparent, keeping later lookups short.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        void Union(int a, int b) { var ra = Find(a); var rb = Find(b); if (ra != rb) parent[ra] = rb; }

        foreach (var e in graph.Edges)
        {
            if (!index.TryGetValue(e.Source, out var si) || !index.TryGetValue(e.Target, out var ti)) continue;
            if (si == ti) continue;
            anyDeg[si]++; anyDeg[ti]++;
            if (e.Kind == EdgeKind.Wikilink) { wikiDeg[si]++; wikiDeg[ti]++; wikiEdges++; }
            else if (e.Kind == EdgeKind.Semantic) semEdges++;
            Union(si, ti);
        }

        var wikilinkOrphans = nodes.Where((n, i) => wikiDeg[i] == 0).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        var isolated = nodes.Where((n, i) => anyDeg[i] == 0).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();

        var groups = new Dictionary<int, List<string>>();
        for (int i = 0; i < nodes.Count; i++)
        {
            var root = Find(i);
            if (!groups.TryGetValue(root, out var g)) groups[root] = g = [];
            g.Add(nodes[i]);
        }
        // Members are sorted by slug, then components by size, largest first, with ties broken by
        // first slug: sizes 3, 1 ("b") and 1 ("a") order as 3, "a", "b".
        var comps = groups.Values
            .Select(c => (IReadOnlyList<string>)c.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList())
            .OrderByDescending(c => c.Count).ThenBy(c => c.Count > 0 ? c[0] : "", StringComparer.OrdinalIgnoreCase).ToList();
        int largest = comps.Count > 0 ? comps[0].Count : 0;
        // On an empty graph, comps is empty, so largest is 0 and small is empty.
        var small = comps.Skip(1).ToList();

        return new GraphDiagnostics(nodes.Count, wikiEdges, semEdges, wikilinkOrphans, isolated, comps.Count, largest, small);
    }
}
