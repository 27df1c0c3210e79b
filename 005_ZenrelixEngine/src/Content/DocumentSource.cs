namespace Zenrelix.Engine.Content;

/// Sorgente dei documenti della knowledge base.
public interface IDocumentSource
{
    /// <summary>
    /// Returns the full document set of the knowledge base.
    /// </summary>
    IReadOnlyList<KbDocument> Load();
}

/// Classificazione di un PDF estratto durante la conversione.
public enum PdfClass
{
    /// Testo ordinario.
    Ok,
    /// Pagine senza strato testuale (scansioni).
    ImmagineNonCercabile,
    /// Disegno o tavola tecnica.
    DisegnoTavola
}
