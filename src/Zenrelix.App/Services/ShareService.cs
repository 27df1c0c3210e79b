using System.Collections.Specialized;
using System.IO;
using System.Windows;

namespace Zenrelix.App.Services;

/// <summary>
/// Condivisione a livello di Windows. "Condividi" in ZenreLix = copia il contenuto negli appunti, che è ciò a cui
/// servono le destinazioni tipiche (mail, chat, note). Per l'intero documento si copia il file stesso (formato
/// FileDrop: incollabile in Esplora-file o email), per una nota il testo.
/// </summary>
public static class ShareService
{
    /// <summary>Copia testo puro negli appunti, preceduto dal titolo se presente. Restituisce il toast da mostrare.</summary>
    public static string ShareText(string? title, string text)
    {
        try
        {
            // With no title only the text is copied; otherwise the title and text are separated by
            // a blank line.
            var payload = string.IsNullOrWhiteSpace(title) ? text : title + "\n\n" + text;
            // Clipboard calls can fail when another process holds the clipboard; any exception
            // becomes the failure toast instead of propagating.
            Clipboard.SetText(payload ?? "");
            return "Testo copiato negli appunti";
        }
        catch { return "Impossibile copiare il testo"; }
    }

    /// <summary>Copia il file stesso negli appunti (FileDrop): incollabile come file in Esplora/email. Restituisce il toast.</summary>
    public static string ShareFile(string absolutePath, string title)
    {
        try
        {
            // A missing file gets its own toast, and nothing is placed on the clipboard.
            if (!File.Exists(absolutePath)) return "File non trovato";
            var files = new StringCollection { absolutePath };
            Clipboard.SetFileDropList(files);
            return "File copiato negli appunti";
        }
        catch { return "Impossibile copiare il file"; }
    }
}
