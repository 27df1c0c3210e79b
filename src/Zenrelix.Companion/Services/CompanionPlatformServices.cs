using Zenrelix.Ui.Abstractions;
using Microsoft.JSInterop;

namespace Zenrelix.Companion.Services;

/// Apre il link in una nuova scheda del browser.
public sealed class WebLauncher(IJSRuntime js) : ILauncher
{
    public async Task OpenExternalAsync(string url)
    {
        // Any JS failure, such as a blocked pop-up, is swallowed and the call returns normally.
        try { await js.InvokeVoidAsync("open", url, "_blank", "noopener"); } catch { }
    }
}

/// No-op: sul web non esistono finestre separate.
public sealed class WebPopoutService : IPopoutService
{
    public bool CanPopout => false;
    public void Open(string slug, string title) { }
    public void OpenAt(string slug, string title, int page, double? left, double? top) { }
    public bool IsOutsideMainWindow(double screenX, double screenY) => false;
}

/// Condivisione tramite l'helper JS zenrelix.shareUrl.
public sealed class WebShareService(IJSRuntime js) : IShareService
{
    public bool CanShare => true;

    public async Task<string?> ShareAsync(string slug, string title)
    {
        try
        {
            // The reader address that opens the document.
            await js.InvokeVoidAsync("zenrelix.shareUrl", title, "/reader?doc=" + Uri.EscapeDataString(slug));
            // Returned as soon as the helper runs, even if the user then cancels the share.
            return "Condivisione avviata";
        }
        catch { return "Condivisione non disponibile"; }
    }
}

/// Sul companion niente salvataggio locale del PDF: si condivide tramite URL.
public sealed class WebChatExporter : IChatExporter
{
    /// <summary>
    /// False makes callers use the PdfUrl route instead of a local save.
    /// </summary>
    public bool CanSaveLocally => false;
    public bool CanShare => true;

    public Task<string?> SavePdfAsync(string title, string html) =>
        Task.FromResult<string?>("Non disponibile sul companion");
    public Task<string?> SaveManualPdfAsync(string slug, string title) =>
        Task.FromResult<string?>("Non disponibile sul companion");

    /// <summary>
    /// Both values are escaped, so an id or title with &amp; or spaces stays one query parameter.
    /// </summary>
    public string? PdfUrl(string convId, string title) =>
        $"/api/export/chat-pdf?conv={Uri.EscapeDataString(convId)}&title={Uri.EscapeDataString(title)}";
}

/// Il tema resta in memoria: niente file di settings sul server.
public sealed class MemoryThemeStore : IThemeStore
{
    /// <summary>
    /// Lives only as long as this instance, so the theme resets whenever it is recreated.
    /// </summary>
    public bool IsDark { get; set; }
    public void Save() { }
}

/// Identificativo del dispositivo letto dal browser (zenrelix.deviceId); null se assente.
public sealed class CompanionChatDevice(IJSRuntime js) : IChatDevice
{
    public async Task<string?> GetDeviceIdAsync()
    {
        try
        {
            var id = await js.InvokeAsync<string?>("zenrelix.deviceId");
            // An empty id is folded into null, so callers only need to check for null.
            return string.IsNullOrEmpty(id) ? null : id;
        }
        catch { return null; }
    }
}

/// I documenti del companion sono in lettura: niente salvataggio al volo.
public sealed class NoNoteDraftService : INoteDraftService
{
    public bool CanSave => false;
    /// <summary>
    /// Always null, so no draft is ever offered for saving.
    /// </summary>
    public NoteDraft? Detect(string rawMarkdown) => null;
    public Task<string?> SaveAsync(NoteDraft draft, string? existingSlug = null, bool existingIsLocal = false)
        => Task.FromResult<string?>("Non disponibile sul companion");
}

/// Niente authoring manuali sul companion.
public sealed class NoAuthoringSession : IAuthoringSession
{
    public bool Available => false;
    public bool IsBusy => false;
    public Task StartFromChatAsync(IEnumerable<(bool User, string Text)> transcript) => Task.CompletedTask;
    public Task StartFromExistingAsync(NoteSource src) => Task.CompletedTask;
}
