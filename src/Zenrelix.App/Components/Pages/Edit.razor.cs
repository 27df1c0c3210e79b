using Zenrelix.Ui;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.App.Components.Pages;

/// <summary>
/// LLM-assisted note editor: left pane is the collaborative AI chat, right pane is a
/// live preview of the working draft.
/// </summary>
public partial class Edit : IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ReaderState Reader { get; set; } = default!;
    [Inject] private IKbBackend Kb { get; set; } = default!;
    [Inject] private INoteDraftService Drafts { get; set; } = default!;
    [Inject] private AuthoringSession Session { get; set; } = default!;

    private ElementReference _transcriptEl;
    private ElementReference _previewEl;
    private string _input = "";
    private string _lastPreviewHtml = "";
    private int _lastCount;
    private bool _saving;
    private string? _status;
    private bool _showDup;
    private bool _dupChecked;
    private IReadOnlyList<KbSearchHit> _dups = Array.Empty<KbSearchHit>();

    private ElementReference _composerEl;
    private readonly List<ChatImage> _pendingImages = new();
    private DotNetObjectReference<Edit>? _imgRef;

    private string Placeholder => Session.Draft.Body.Length == 0
        ? "Descrivi la nota da creare…"
        : "Chiedi una modifica al documento…";

    protected override void OnInitialized()
    {
        Session.Changed += OnChanged;
        // A consumed arm keeps the draft already loaded in the session (e.g. when returning from
        // the reader); otherwise a fresh blank draft replaces it.
        if (!Session.TryConsumeArmed()) Session.StartBlank();

        // The duplicate warning shows the list the session already holds for this draft.
        _dups = Session.DuplicateHits;
        _showDup = _dups.Count > 0;
    }

    private async Task Send()
    {
        string q = _input.Trim();
        if (q.Length == 0) return;
        _input = "";
        // Copied before Clear, because the session receives the list after the composer has
        // already been emptied.
        var imgs = _pendingImages.Count > 0 ? _pendingImages.ToList() : null;
        _pendingImages.Clear();
        _showDup = false;
        // Re-arms the duplicate check, so the next Save after any new message probes the knowledge
        // base again instead of going straight through.
        _dupChecked = false;               // the dup check is once per sequence
        StateHasChanged();
        // Yields so the cleared input, cleared thumbnails and hidden warning render before the
        // send starts streaming.
        await Task.Yield();
        await Session.SendAsync(q, imgs);
    }

    private async Task Save()
    {
        // «Salva ed esci» only. New notes are checked against the KB once at this point:
        // titling the note is what makes it a specific duplicate candidate.
        // Clicking Save a second time goes through.
        if (Session.Draft.ExistingSlug == null && !_dupChecked)
        {
            // Set before the search, so a search that throws or finds nothing still counts as the
            // one check, and the next click saves.
            _dupChecked = true;
            try
            {
                string title = Session.Draft.Title ?? "";
                // An untitled draft falls back to its first Markdown heading; with neither, no
                // search runs and the save proceeds.
                string probe = string.IsNullOrWhiteSpace(title) ? FirstHeading(Session.Draft.Body) : title;
                if (!string.IsNullOrWhiteSpace(probe))
                {
                    // Only the top 5 semantic hits are considered, and each must also share a
                    // title word with the probe.
                    var hits = (await Kb.SearchAsync(probe, KbSearchMode.Semantic, false, 5))
                        .Where(h => TitlesOverlap(probe, h.Title))
                        .ToList();
                    if (hits.Count > 0)
                    {
                        _dups = hits;
                        _showDup = true;
                        _status = "Esiste già qualcosa di simile (vedi sopra). Premi di nuovo «Salva ed esci» per procedere.";
                        StateHasChanged();
                        return;
                    }
                }
            }
            catch { /* search unavailable → save anyway */ }
        }

        _saving = true; _status = "Salvataggio…"; StateHasChanged();
        try
        {
            _status = await Session.SaveAsync();
            // Navigation happens only after a successful save; on failure the page stays open with
            // the error shown and Save enabled again.
            Nav.NavigateTo(Session.ReturnRoute ?? "explore");
        }
        catch (Exception ex) { _status = "Errore: " + ex.Message; _saving = false; StateHasChanged(); }
    }

    private async Task Exit()
    {
        if (Session.Draft.Dirty
            && !await JS.InvokeAsync<bool>("confirm", "Uscire senza salvare le modifiche?"))
            return;
        Nav.NavigateTo(Session.ReturnRoute ?? "explore");
    }

    /// <summary>
    /// Open a KB note shown as a possible duplicate in the reader, naming the draft surface
    /// as the return target so the opened note brings us back into this very draft.
    /// </summary>
    private async Task OpenExisting(string slug)
    {
        // Arms the session so that on return OnInitialized keeps this draft instead of starting a
        // blank one.
        Session.ArmKeep();
        await Reader.OpenNoteAsync(slug, null, "edit", "Redazione");
        Nav.NavigateTo("reader");
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Skipped while a reply streams, so diagrams are not re-run on every token.
        if (!Session.IsBusy)
            try { await JS.InvokeVoidAsync("zenrelix.runMermaidAll"); } catch { /* best-effort */ }

        // Render the note INSIDE the preview pane. Keyed on the draft html,
        // so it renders only when the preview actually changed — never on every keystroke
        // of the chat nor every transcript token.
        string previewHtml = Session.Draft.DraftHtml.Value ?? "";
        if (previewHtml.Length > 0 && previewHtml != _lastPreviewHtml)
        {
            _lastPreviewHtml = previewHtml;
            try { await JS.InvokeVoidAsync("zenrelix.renderNoteInto", _previewEl); } catch { /* best effort */ }
        }

        if (Session.Transcript.Count != _lastCount)
        {
            _lastCount = Session.Transcript.Count;
            try { await JS.InvokeVoidAsync("zenrelix.scrollToEnd", _transcriptEl); } catch { /* best effort */ }
        }

        // An empty Id means the textarea has not been rendered yet, so there is no element to
        // attach to.
        if (Session.SupportsImages && !string.IsNullOrEmpty(_composerEl.Id))
        {
            // One reference is reused across renders and released in Dispose.
            _imgRef ??= DotNetObjectReference.Create(this);
            try { await JS.InvokeVoidAsync("zenrelix.initComposerPaste", _composerEl, _imgRef); } catch { /* best-effort */ }
        }

        if (!string.IsNullOrEmpty(_composerEl.Id))
            try { await JS.InvokeVoidAsync("zenrelix.autosizeComposer", _composerEl); } catch { /* best-effort */ }
    }

    // JSInterop callback: the paste handler posts a clipboard image as base64.
    [JSInvokable]
    public Task OnImagePasted(string base64, string mediaType)
    {
        // Base64 takes 4 characters per 3 bytes, so 8,400,000 characters is about 6.3 MB of image
        // data.
        if (base64.Length > 8_400_000)
        {
            _ = JS.InvokeVoidAsync("zenrelix.toast", "Immagine troppo grande (max ~6 MB).");
            return Task.CompletedTask;
        }
        _pendingImages.Add(new ChatImage(base64,
            string.IsNullOrEmpty(mediaType) ? "image/png" : mediaType));
        return InvokeAsync(StateHasChanged);
    }

    private void RemoveImage(ChatImage img) => _pendingImages.Remove(img);

    private void OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && !e.ShiftKey) _ = Send();
    }

    // A semantic hit counts as a duplicate only when the draft's title (or first heading)
    // also overlaps the existing note's title; a pure vector match is not enough.
    static string FirstHeading(string body)
    {
        foreach (string raw in (body ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string l = raw.TrimStart();
            // Leading '#' and spaces are stripped, so "## Setup VPN" yields "Setup VPN".
            if (l.StartsWith('#')) return l.TrimStart('#', ' ').Trim();
        }
        return "";
    }

    static bool TitlesOverlap(string a, string b)
        => Words(a).Overlaps(Words(b));

    /// <summary>
    /// Only words of 4 or more characters count, so "a", "di" and "per" never make two titles
    /// overlap; "Setup VPN" contributes only "setup".
    /// </summary>
    static HashSet<string> Words(string? s)
        => new((s ?? "").ToLowerInvariant()
                .Split(new[] { ' ', '-', '_', '/', '.', ',', ':', ';', '(', ')' },
                       StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 4));

    /// <summary>
    /// Changed may be raised off the renderer thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);
    public void Dispose() { Session.Changed -= OnChanged; _imgRef?.Dispose(); }
}
