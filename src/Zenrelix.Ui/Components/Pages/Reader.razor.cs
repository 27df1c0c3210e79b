using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components.Pages;

/// <summary>
/// The Reader tab: <b>one</b> outer tab strip above one content panel with <b>one shared toolbar</b>.
///
/// <para>With no document open, the page shows a picker of the knowledge base's documents, filtered by
/// title and by document type.</para>
/// </summary>
[Route("/reader")]
public partial class Reader : IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IChatExporter Exporter { get; set; } = default!;
    [Inject] private IAuthoringSession Authoring { get; set; } = default!;
    [Inject] private IKbBackend Backend { get; set; } = default!;
    [Inject] private ReaderState State { get; set; } = default!;

    /// <summary>The document that a shared address (<c>/reader?doc=slug</c>) opens.</summary>
    [SupplyParameterFromQuery(Name = "doc")] public string? Doc { get; set; }

    private IReadOnlyList<KbDocCard> _docs = Array.Empty<KbDocCard>();
    private List<KbDocCard> _filtered = new();
    private IReadOnlyList<DocTypeChip> _typeChips = Array.Empty<DocTypeChip>();
    private string _title = "";
    private HashSet<string> _active = new();

    protected override void OnInitialized()
    {
        State.Changed += OnChanged;
        // The document picker reloads whenever the open knowledge base changes.
        Backend.Changed += OnBackendChanged;
    }

    protected override async Task OnInitializedAsync()
    {
        if (!string.IsNullOrEmpty(Doc)) await State.OpenNoteAsync(Doc);
        await LoadDocsAsync();
    }

    /// <summary>Loads the knowledge base's document cards, ordered by title.</summary>
    private async Task LoadDocsAsync()
    {
        // Titles sort case-insensitively; a null title compares before any other.
        _docs = (await Backend.GetDocumentsAsync()).OrderBy(d => d.Title, StringComparer.OrdinalIgnoreCase).ToList();
        // The KB types present, each shown with how many docs it holds — the picker's chip row.
        _typeChips = DocTypeVisual.Chips(_docs);
        // Reapplies the current title text and type chips to the new list, so a reload keeps the
        // user's filter.
        Refilter();
    }

    /// <summary>The picker list the title box and the type chips compose, from every doc the KB holds.
    /// Substring, case-insensitive.</summary>
    private void Refilter() => _filtered = _docs.Where(Matches).ToList();

    private bool Matches(KbDocCard d)
    {
        // An empty title box matches every doc; a doc with a null title only matches an empty box.
        if (_title.Length > 0 && !(d.Title ?? "").Contains(_title, StringComparison.OrdinalIgnoreCase)) return false;
        // No active chip means no type filter; with chips active a doc passes when its type key is
        // any of them.
        if (_active.Count > 0 && !_active.Contains(DocTypeVisual.Key(d))) return false;
        return true;
    }

    private void OnTitleChanged(string t) { _title = t; Refilter(); }
    private void OnActiveChanged(IReadOnlySet<string> keys)
    {
        // DocFilterBar may hand us any IReadOnlySet; keep our own copy.
        _active = new HashSet<string>(keys);
        Refilter();
    }

    /// <summary>
    /// async void is required by the event signature, so failures must be caught here or they would
    /// escape to the synchronization context.
    /// </summary>
    private async void OnBackendChanged()
    {
        try
        {
            // Backend events may arrive off the render thread, hence InvokeAsync, for the reload too.
            await InvokeAsync(async () => { await LoadDocsAsync(); StateHasChanged(); });
        }
        catch { /* swallowed: the component may already be disposed */ }
    }

    private void GoBackTo(string route) => Nav.NavigateTo(route, forceLoad: false, replace: false);

    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Both handlers were attached in OnInitialized; without removing them the shared services
    /// would keep this page alive and call it after disposal.
    /// </summary>
    public void Dispose()
    {
        State.Changed -= OnChanged;
        Backend.Changed -= OnBackendChanged;
    }
}
