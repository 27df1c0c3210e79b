using Zenrelix.Engine.Graph;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components;

/// <summary>
/// The "local graph" of the open note (1-hop neighborhood) in a collapsible panel,
/// using the same JS graph canvas as the full view. Hidden when no note is open.
/// </summary>
public partial class LocalGraphPanel : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ReaderState Reader { get; set; } = default!;
    [Inject] private IKbBackend Backend { get; set; } = default!;

    private bool _open = true;
    private KnowledgeGraph? _graph;
    private string? _rendered; // slug of the rendered neighborhood (null = re-render)
    private IReadOnlyList<GraphAreaLegendEntry> _areas = Array.Empty<GraphAreaLegendEntry>(); // areas in the 1-hop view

    private bool HasNote => !string.IsNullOrEmpty(Reader.Selected?.GraphSlug);

    protected override void OnInitialized()
    {
        Reader.Changed += OnReaderChanged;
        Backend.Changed += OnKbChanged;
    }

    protected override async Task OnInitializedAsync()
        => _graph = await Backend.GetKnowledgeGraphAsync();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Clearing _rendered while closed or without a graph forces a redraw once the panel opens
        // and the graph arrives.
        if (!_open || _graph is null) { _rendered = null; return; }
        var slug = Reader.Selected?.GraphSlug;
        if (string.IsNullOrEmpty(slug)) return;
        // Same note already drawn (slug compared case-insensitively): skip reloading the canvas on
        // every render.
        if (string.Equals(slug, _rendered, StringComparison.OrdinalIgnoreCase)) return;
        _rendered = slug;

        // Radius 1 = the note plus its direct neighbours only.
        var dto = GraphDto.From(_graph.Neighborhood(slug, 1));
        await JS.InvokeVoidAsync("zenrelix.loadGraph", "kg-local", dto, slug, new { mode = "local" });
        // The legend is read after loadGraph because JS derives it from the nodes just drawn.
        await RefreshAreasAsync();
    }

    private async Task RefreshAreasAsync()
    {
        try
        {
            // Areas actually present in the displayed neighborhood (JS returns only those).
            var legend = await JS.InvokeAsync<List<GraphAreaLegendEntry>>("zenrelix.areaLegend", "kg-local");
            // A null legend becomes an empty list so the markup can always read Count.
            _areas = legend ?? new();
        }
        catch { _areas = Array.Empty<GraphAreaLegendEntry>(); }
        // Legend data arrives after render, so another render is needed to show it.
        StateHasChanged();
    }

    private void OnReaderChanged()
    {
        // Any reader change may mean a new note; forget the drawn slug so the next render reloads.
        _rendered = null;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// async void event handler: failures are swallowed here since nothing awaits it.
    /// </summary>
    private async void OnKbChanged()
    {
        try
        {
            _graph = await Backend.GetKnowledgeGraphAsync();
            // Rebuilt graph: force a redraw even for the same slug.
            _rendered = null;
            await InvokeAsync(StateHasChanged);
        }
        catch { /* gone/closed: ignore */ }
    }

    private void SetOpen(bool open)
    {
        _open = open;
        // Reopening must redraw because the canvas element was removed while closed.
        _rendered = null;
        if (!open) _areas = Array.Empty<GraphAreaLegendEntry>();
        StateHasChanged();
    }

    public void Dispose()
    {
        Reader.Changed -= OnReaderChanged;
        Backend.Changed -= OnKbChanged;
    }

}
