using Zenrelix.Engine.Content;
using Markdig;

namespace Zenrelix.Engine.Graph;

/// Natura di un arco del grafo.
public enum EdgeKind { Wikilink, Semantic, Embed, Proxy }
