namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Salvataggio bozze risposta AI come nota locale.
/// </summary>
public interface INoteDraftService
{
    /// <summary>
    /// Tells whether saving is possible on this platform; when false, hide the save action.
    /// </summary>
    bool CanSave { get; }

    /// <summary>Riconosce una bozza nel markdown della risposta, o null.</summary>
    NoteDraft? Detect(string rawMarkdown);

    /// <summary>
    /// Salva la bozza. Con <paramref name="existingSlug"/> != null e existingIsLocal=true
    /// riscrive la nota esistente.
    /// Restituisce il path del file salvato.
    /// </summary>
    Task<string> SaveAsync(NoteDraft draft, string? existingSlug = null, bool existingIsLocal = false);
}
