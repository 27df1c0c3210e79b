using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenrelix.Engine.Graph;

public sealed partial record KnowledgeGraph
{
    /// <summary>
    /// Sotto-grafo centrato sul documento <paramref name="slug"/>, limitato a <paramref name="depth"/> salti
    /// (collegamenti anche attraverso il grafo semantico). Se lo slug non è in grafo restituisce un grafo vuoto.
    /// </summary>
    public KnowledgeGraph Neighborhood(string slug, int depth = 1)
    {
        // mappa di adiacenza non orientata (wiki + semantico)
        var adj = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Edges are treated as undirected, so each edge is added in both directions and a node
        // reaches documents that link to it as well as those it links to.
        void Link(string a, string b)
        {
            if (!adj.TryGetValue(a, out var l)) adj[a] = l = new List<string>();
            l.Add(b);
        }
        foreach (var e in Edges) { Link(e.Source, e.Target); Link(e.Target, e.Source); }

        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An unknown slug yields an empty graph rather than a graph holding only that slug.
        if (!Nodes.Any(n => string.Equals(n.Slug, slug, StringComparison.OrdinalIgnoreCase)))
            return new KnowledgeGraph(System.Array.Empty<GraphNode>(), System.Array.Empty<GraphEdge>());

        keep.Add(slug);
        var frontier = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { slug };
        // Breadth-first expansion: depth 0 or less keeps only the slug itself, and the loop stops
        // early once no new nodes are found.
        for (int d = 0; d < depth && frontier.Count > 0; d++)
        {
            var next = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in frontier)
                if (adj.TryGetValue(s, out var nb))
                    foreach (var t in nb)
                        if (keep.Add(t)) next.Add(t);
            frontier = next;
        }

        var nodes = Nodes.Where(n => keep.Contains(n.Slug)).ToList();
        // Only edges with both ends kept are returned, including edges between two outer nodes.
        var edges = Edges.Where(e => keep.Contains(e.Source) && keep.Contains(e.Target)).ToList();
        return new KnowledgeGraph(nodes, edges);
    }
}
