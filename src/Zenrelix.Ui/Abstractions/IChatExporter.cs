namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Export delle risposte chat come PDF. Implementazione platform-specific.
/// </summary>
public interface IChatExporter
{
    /// <summary>
    /// `true` se la piattaforma puo' salvare il file su disco.
    /// </summary>
    bool CanSaveLocally { get; }

    /// <summary>
    /// `true` se la piattaforma espone uno share-sheet nativo.
    /// </summary>
    bool CanShare { get; }

    /// <summary>
    /// Render dell'HTML page in PDF e salvataggio.
    /// Ritorna path locale del file salvato.
    /// </summary>
    Task<string> SavePdfAsync(string title, string html);

    /// <summary>
    /// Salvataggio del manuale come PDF.
    /// <para>
    /// <paramref name="slug"/> identifica il manuale.
    /// </para>
    /// <para>
    /// <paramref name="title"/> e' il titolo del documento.
    /// </para>
    /// </summary>
    Task<string> SaveManualPdfAsync(string slug, string title);

    /// <summary>
    /// Costruisce l'URL del PDF di una conversazione.
    /// </summary>
    string PdfUrl(string convId, string title);
}
