using System.Collections.Generic;

namespace Zenrelix.Engine.Graph;

/// <summary>Un nodo: un documento (o voce di glossario), già comprensivo dei collegamenti automatici.</summary>
public sealed record GraphNode(
    string Slug,            // path-slug, chiave univoca
    string Title,
    string Area,            // "" = nessuna area
    string Tipo,            // "" = nessun tipo
    bool IsManual,          // true = catalogato a mano; false = collegamenti tutti automatici
    int Degree,             // grado nel grafo (per dimensionare il nodo)
    // true = il nodo rappresenta un'immagine (tavola "sorgente").
    bool IsImage = false
);

/// <summary>
/// Un arco nel grafo, con <c>Kind</c> che ne indica l'origine (collegamento esplicito, automatico o
/// vicinanza semantica).
/// </summary>
public sealed record GraphEdge(
    string Source,          // slug
    string Target,          // slug
    EdgeKind Kind,
    double Weight           // 1.0 per wikilink/auto; cos-sim per embedding
);

/// <summary>Opzioni del collegamento semantico (embedding).</summary>
public sealed record GraphOptions(
    double SemanticThreshold = 0.62,
    int SemanticTopK = 3,          // vicini considerati per documento
    bool IncludeSemantic = true
);

/// <summary>
/// Grafo di conoscenza del vault: nodi (documenti) + archi (wiki / markdown / semantico).
/// </summary>
public sealed partial record KnowledgeGraph(
    IReadOnlyList<GraphNode> Nodes,
    IReadOnlyList<GraphEdge> Edges
);
