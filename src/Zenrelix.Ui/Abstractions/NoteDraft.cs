namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Bozza di una nota nuova o da aggiornare, formulata dalla chat: solo semantica
/// (titolo, area, tipo, corpo markdown). Il path è catalogazione che sceglie il
/// sistema, mai un dato di questo modello. Applicarla scrive il file nel repository:
/// sempre conferma dell'utente, mai scrittura automatica.
/// </summary>
public sealed class NoteDraft
{
    /// <summary>
    /// Fields default to empty strings, never null, so an unfilled draft has blank title, area,
    /// type and body.
    /// </summary>
    public string Title = "";
    public string Area = "";
    public string Tipo = "";
    public string Body = "";
}
