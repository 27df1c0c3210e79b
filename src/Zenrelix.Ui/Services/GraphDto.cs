/*
 * Turns a KnowledgeGraph into an anonymous object with nodes and edges lists, each item nesting
 * its fields under data, with each node carrying a seeded position. Edge ids join source, target
 * and kind, so two edges between the same notes stay distinct when their kinds differ. Any edge
 * kind other than wikilink, embed or proxy is labeled semantic.
 */
using Zenrelix.Engine.Graph;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;

namespace Zenrelix.Ui.Services
{
    public static class GraphDto
    {
        /// <summary>Dati del grafo: nodo = nota con area + grado, arco = wikilink/embed/proxy/semantic.
        /// I nodi arrivano gia' con la posizione seed calcolata dal layout per area.</summary>
        public static object From(KnowledgeGraph g)
        {
            var seeds = GraphLayoutSeed.Positions(g.Nodes);
            return new
            {
                nodes = g.Nodes.Select(n =>
                {
                    var fam = AreaFamily.Of(n.Area);
                    // A node whose slug has no seed is placed at the origin (0, 0).
                    var pos = seeds.TryGetValue(n.Slug, out var p) ? p : (0.0, 0.0);
                    // IsImage is checked before IsManual, so a node with both flags gets kind
                    // "image". A null area or tipo becomes an empty string.
                    return new
                    {
                        data = new
                        {
                            id = n.Slug, label = n.Title, area = n.Area ?? "", tipo = n.Tipo ?? "",
                            kind = n.IsImage ? "image" : (n.IsManual ? "pdf" : "note"),
                            degree = n.Degree, family = fam.Name, famIdx = fam.Index,
                        },
                        position = new { x = pos.Item1, y = pos.Item2 },
                    };
                }).ToList(),
                edges = g.Edges.Select(e => new
                {
                    data = new
                    {
                        id = $"{e.Source}__{e.Target}__{e.Kind}", source = e.Source, target = e.Target,
                        kind = e.Kind switch { EdgeKind.Wikilink => "wikilink", EdgeKind.Embed => "embed",
                                               EdgeKind.Proxy => "proxy", _ => "semantic" },
                        weight = e.Weight,
                    },
                }).ToList(),
            };
        }
    }
}
