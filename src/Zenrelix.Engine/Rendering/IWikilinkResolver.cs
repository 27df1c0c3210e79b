using Markdig;

namespace Zenrelix.Engine.Rendering;

/// Risolve il nome di nota di un wikilink nel suo slug interno.
public interface IWikilinkResolver
{
    /// Slug della scheda destinataria, oppure null se non risolvibile.
    string? Resolve(string name);
}
