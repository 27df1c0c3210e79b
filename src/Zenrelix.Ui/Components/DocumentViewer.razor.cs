/*
 * Drives a side document viewer for a reader tab: it re-renders whenever the injected ReaderState
 * raises Changed, and once after rendering it asks JS to apply the viewer width and wire the
 * resize handle. It offers tab actions: open the reader page, edit the note's source, share, and
 * pop out. An in-note find keeps an open flag, query and match count here, while JS does the
 * highlighting. Closing the find bar always clears the query, the count and the highlights. The
 * Changed handler added at init is removed in Dispose.
 */
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components;

public partial class DocumentViewer : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IKbBackend Kb { get; set; } = default!;
    [Inject] private IAuthoringSession Authoring { get; set; } = default!;
    [Inject] private INoteDraftService Drafts { get; set; } = default!;
    [Inject] private IShareService Sharer { get; set; } = default!;
    [Inject] private IPopoutService Popout { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private ReaderState State { get; set; } = default!;

    private ElementReference _resizeHandle;
    private bool _resizeInited;

    protected override void OnInitialized()
    {
        State.Changed += OnChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is used instead of firstRender, so the JS setup runs once per instance, with
        // the width applied before the resize handle is wired.
        if (!_resizeInited)
        {
            _resizeInited = true;
            await JS.InvokeVoidAsync("zenrelix.applyViewerWidth");
            await JS.InvokeVoidAsync("zenrelix.initViewerResize", _resizeHandle);
        }
    }

    private void Expand()
    {
        // The same page in the main content column (DocBody renders directly).
        Ui.CloseViewer();
        Nav.NavigateTo("reader");
    }

    private async Task EditNote(ReaderTab tab)
    {
        var source = await Kb.GetNoteSourceAsync(tab.CurrentSlug);
        // With no source the method stops before starting an authoring session or navigating.
        if (source is null) return;
        await Authoring.StartFromExistingAsync(source);
        Nav.NavigateTo("/edit");
    }

    // --- Viewer find (local, via JS) --

    private bool _findOpen;
    private string _findQuery = "";
    private int _findCount;

    private async Task ToggleFind()
    {
        // Opening only flips the flag, while closing also resets the query, count and JS
        // highlights.
        _findOpen = !_findOpen;
        if (!_findOpen) await CloseFindCore();
    }

    private async Task DoFind()
    {
        // An empty query sets the count to zero and clears the highlights without searching.
        if (string.IsNullOrEmpty(_findQuery)) { _findCount = 0; await JS.InvokeVoidAsync("zenrelix.clearFind"); return; }
        _findCount = await JS.InvokeAsync<int>("zenrelix.findInNote", _findQuery);
    }

    private async Task FindStep(int dir)
        => await JS.InvokeVoidAsync("zenrelix.findNext", dir);

    private void FindKey(KeyboardEventArgs e)
    {
        // Enter steps forward (1) and Shift+Enter steps back (-1); the returned tasks are
        // discarded, so the handler stays synchronous.
        if (e.Key == "Enter") _ = FindStep(e.ShiftKey ? -1 : 1);
        else if (e.Key == "Escape") _ = CloseFind();
    }

    private async Task CloseFind()
    {
        _findOpen = false;
        await CloseFindCore();
    }

    private async Task CloseFindCore()
    {
        _findQuery = "";
        _findCount = 0;
        await JS.InvokeVoidAsync("zenrelix.clearFind");
    }

    private async Task DoShare(ReaderTab tab)
    {
        var result = await Sharer.ShareAsync(tab.CurrentSlug, tab.Header);
        await JS.InvokeVoidAsync("zenrelix.toast", result);
    }

    private void PopOut(ReaderTab tab) => Popout.Open(tab.CurrentSlug, tab.Header);

    /// <summary>
    /// InvokeAsync marshals StateHasChanged onto the component's dispatcher, since Changed may be
    /// raised from another thread.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => State.Changed -= OnChanged;
}
