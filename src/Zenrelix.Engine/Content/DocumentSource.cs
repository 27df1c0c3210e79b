namespace Zenrelix.Engine.Content;

/// Sorgente dei documenti della knowledge base.
public interface IDocumentSource
{
    /// <summary>
    /// Returns the full document set of the knowledge base.
    /// </summary>
    IReadOnlyList<KbDocument> Load();
}
