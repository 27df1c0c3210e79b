using Zenrelix.Engine.Graph;

namespace Zenrelix.Ui.Abstractions;

public interface IKbBackend
{
    /// <summary>Notifica che i contenuti della KB sono cambiati.</summary>
    event Action Changed;

    Task<KbInfo> GetInfoAsync();
    /// <summary>
    /// When no limit is passed, at most 30 hits are requested; includeManuals chooses whether
    /// manuals are searched as well.
    /// </summary>
    Task<IReadOnlyList<KbSearchHit>> SearchAsync(string query, KbSearchMode mode, bool includeManuals, int limit = 30);
    Task<KbDocView> GetDocumentAsync(string slug);
    Task<IReadOnlyList<KbDocCard>> GetDocumentsAsync();
    Task<IReadOnlyList<KbNavNode>> GetNavAsync();
    /// <summary>
    /// Returns the graph type from Zenrelix.Engine.Graph, not a UI model.
    /// </summary>
    Task<KnowledgeGraph> GetKnowledgeGraphAsync();
    Task<string> RenderMarkdownAsync(string markdown);

    /// <summary>Cancella la nota indicata. Ritorna true se la cancellazione e' riuscita.</summary>
    Task<bool> DeleteNoteAsync(string slug);

    /// <summary>
    /// Ritorna il sorgente markdown per edit, o null se slug non esiste.
    /// </summary>
    Task<NoteSource?> GetNoteSourceAsync(string slug);
}
