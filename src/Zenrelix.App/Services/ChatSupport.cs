using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Zenrelix.Engine.Ai;
using Zenrelix.Engine.Content;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;

namespace Zenrelix.App.Services;

/// <summary>
/// Implementazioni desktop dei servizi chat: il ChatService della KB caricata, in processo.
/// </summary>
public sealed class LocalChatBackend(KbLoader loader) : IChatBackend
{
    /// <summary>
    /// loader.Kb is read on each access, so these values follow a KB reload.
    /// </summary>
    public bool ChatAvailable => loader.Kb?.Chat is not null;

    public ChatService? Chat => loader.Kb?.Chat;

    /// <summary>Autore di documenti sopra lo stesso ChatService.</summary>
    public AuthoringService? Authoring =>
        loader.Kb?.Chat is { } c ? new AuthoringService(c) : null;
}

/// <summary>Desktop: nessun device id (nessun codice di accesso; il controllo è la password di modifica).</summary>
public sealed class DesktopChatDevice : IChatDevice
{
    /// <summary>
    /// A null id makes ChatStore read and write the conversations whose device_id is NULL.
    /// </summary>
    public Task<string?> GetDeviceIdAsync() => Task.FromResult<string?>(null);
}

/// <summary>Scheda da chat incollata (desktop: genera/salva da subito in Le mie note, gated dalla password di modifica).</summary>
public sealed class DesktopNoteDraftService(EditLock editLock, KbManager kb) : INoteDraftService
{
    public bool CanSave => editLock.IsUnlocked;

    public NoteDraft? Detect(string rawMarkdown)
    {
        var draft = NoteMarkdownParser.TryParse(rawMarkdown);
        return draft is null ? null
            : new NoteDraft { Title = draft.Title, Area = draft.Area, Tipo = draft.Tipo, Body = draft.Body };
    }

    /// <summary>
    /// The note is updated in place only when it has a slug and is local; otherwise a new note is
    /// saved, even when a non-local slug is given.
    /// </summary>
    public Task<string> SaveAsync(NoteDraft draft, string? existingSlug = null, bool existingIsLocal = false) =>
        string.IsNullOrEmpty(existingSlug) || !existingIsLocal
            ? kb.SaveNoteAsync(draft.Title, draft.Area, draft.Tipo, draft.Body)
            : kb.UpdateNoteAsync(existingSlug, draft.Title, draft.Area, draft.Tipo, draft.Body);
}

/// <summary>Desktop: i file della KB sono serviti dal virtual host "kbfiles" della WebView.</summary>
public sealed class DesktopFileUrlProvider : IKbFileUrlProvider
{
    /// <summary>
    /// The relative path is appended unchanged after the host name.
    /// </summary>
    public string ToFileUrl(string relativePath) => "https://kbfiles/" + relativePath;
}

public sealed class DesktopLauncher : ILauncher
{
    public Task OpenExternalAsync(string url)
    {
        try
        {
            // UseShellExecute makes the shell open the URL with its associated handler. Any
            // failure is swallowed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch { /* nessun browser associato */ }
        return Task.CompletedTask;
    }
}

/// <summary>DataDir reale della KB caricata.</summary>
public sealed class KbLoaderDataLocation(KbLoader loader) : IKbDataLocation
{
    public string? DataDir => loader.DataDir;
}
// Esportazione desktop: la chat viene resa in PDF dal renderer offscreen, il manuale
// viene copiato dal PDF sorgente; il dialogo nativo WPF sceglie nome e destinazione.
public sealed class DesktopChatExporter(IChatPdfRenderer renderer, WpfDialogService dialogs, KbLoader loader) : IChatExporter
{
    public bool CanSaveLocally => true;
    public bool CanShare => false;

    /// <summary>
    /// Desktop has no download URL; export goes through SavePdfAsync instead.
    /// </summary>
    public string PdfUrl(string convId, string title) => "";

    public async Task<string> SavePdfAsync(string title, string html)
    {
        byte[] pdf;
        try
        {
            // Rendering happens before the dialog, so cancelling the dialog discards a finished
            // PDF.
            pdf = await renderer.RenderAsync(html);
        }
        catch (Exception ex)
        {
            return "Errore nella generazione del PDF: " + ex.Message;
        }

        var fileName = ChatExportHtml.SafeFileName(title) + ".pdf";
        var dest = await dialogs.PickSaveFileAsync("Esporta la chat in PDF", "PDF (*.pdf)|*.pdf", fileName);
        if (dest is null)
        {
            return "Esportazione annullata";
        }

        try
        {
            await File.WriteAllBytesAsync(dest, pdf);
        }
        catch (Exception ex)
        {
            return "Impossibile salvare il PDF: " + ex.Message;
        }

        return "PDF salvato";
    }

    /// <summary>
    /// Esporta il PDF sorgente del manuale. Nessuna composizione: è il file
    /// stesso del documento; il dialogo serve solo a nominarlo e
    /// a salvarlo dove l'operatore vuole.
    /// </summary>
    public async Task<string> SaveManualPdfAsync(string slug, string title)
    {
        // Only documents of kind Pdf have a source file to copy.
        var source = loader.Kb is { } kb && kb.Resolver.TryGet(slug, out var doc) && doc.Kind == DocKind.Pdf
            ? doc.AbsolutePath
            : null;
        if (source is null)
        {
            return "Documento non disponibile";
        }

        if (!File.Exists(source))
        {
            return "File del manuale non trovato";
        }

        var fileName = ChatExportHtml.SafeFileName(title) + ".pdf";
        var dest = await dialogs.PickSaveFileAsync("Esporta il manuale in PDF", "PDF (*.pdf)|*.pdf", fileName);
        if (dest is null)
        {
            return "Esportazione annullata";
        }

        try
        {
            // The copy is skipped when the source and destination are the same file, so a manual
            // is not copied onto itself.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, dest, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            return "Impossibile salvare il PDF: " + ex.Message;
        }

        return "PDF salvato";
    }
}
