using Zenrelix.Engine.Graph;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components.Pages;

/// <summary>The knowledge-graph view, backed by a JS canvas renderer.
/// The page only loads the data and hands it over; the drawing happens in script.</summary>
[Route("/graph")]
public partial class Graph
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IKbBackend Backend { get; set; } = default!;

    private KnowledgeGraph? _graph;
    private string _query = "";
    private bool _semanticAvailable;
    private bool _showSemantic = true;
    private bool _showIsolated;
    private bool _showAllLabels;
    private bool _showImages = true;
    private bool _hasImages;
    private IReadOnlyList<GraphAreaLegendEntry> _areas = Array.Empty<GraphAreaLegendEntry>();
    private bool _drawn;

    private int NodeCount => _graph?.Nodes.Count ?? 0;
    private int EdgeCount => _graph?.Edges.Count ?? 0;

    protected override async Task OnInitializedAsync()
    {
        // The toolbar's photo pill and photo legend only render when at least one node is an
        // image; _showImages starts true, so the first draw already includes photo nodes.
        _graph = await Backend.GetKnowledgeGraphAsync();
        _hasImages = _graph.Nodes.Any(n => n.IsImage);

        // The semantic-cluster pill is a feature toggle: there is nothing to switch on when the open
        // knowledge base has no index to compute the clusters from.
        var info = await Backend.GetInfoAsync();
        _semanticAvailable = info.SemanticAvailable;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Draw once after the container <div> exists and the graph has loaded, which with an async
        // backend is a render after the first.
        if (!_drawn && _graph is not null)
        {
            _drawn = true;
            await RenderAsync();
        }
    }

    private async Task RenderAsync()
    {
        // Only called once the graph has loaded; null is still skipped.
        if (_graph is null) return;

        // The current toggle states ride along as one opts bag, so the first draw already reflects them.
        var opts = new
        {
            scope = "global",
            view = new
            {
                edges = new { semantic = _showSemantic },
                nodes = new { image = _showImages },
                isolated = _showIsolated,
                labels = _showAllLabels,
            },
        };
        // The null third argument is passed through as is; the canvas id must match the div id in
        // the markup.
        await JS.InvokeVoidAsync("zenrelix.loadGraph", "kg-canvas", GraphDto.From(_graph), null, opts);
        await RefreshAreasAsync();
    }

    private async Task RefreshAreasAsync()
    {
        try
        {
            // The area legend is read back from the script after every draw or toggle, because
            // visible areas and their counts are computed there.
            var areas = await JS.InvokeAsync<List<GraphAreaLegendEntry>>("zenrelix.areaLegend", "kg-canvas");
            _areas = areas ?? new List<GraphAreaLegendEntry>();
        }
        catch
        {
            // Any interop failure clears the legend rather than failing the page; an empty list
            // hides the whole area row.
            _areas = Array.Empty<GraphAreaLegendEntry>();
        }

        // Needed because toggle handlers awaited interop calls, and the new legend must be
        // re-rendered after the script reply.
        StateHasChanged();
    }

    private async Task ToggleImages()
    {
        _showImages = !_showImages;
        await JS.InvokeVoidAsync("zenrelix.toggleGraphNodes", "kg-canvas", "image", _showImages);
        await RefreshAreasAsync();
    }

    private async Task OnSearch(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        await JS.InvokeVoidAsync("zenrelix.searchGraph", "kg-canvas", _query);
    }

    private async Task ToggleSemantic()
    {
        _showSemantic = !_showSemantic;
        await JS.InvokeVoidAsync("zenrelix.toggleGraphEdges", "kg-canvas", "semantic", _showSemantic);
        await RefreshAreasAsync();
    }

    private async Task ToggleIsolated()
    {
        _showIsolated = !_showIsolated;
        await JS.InvokeVoidAsync("zenrelix.toggleGraphIsolated", "kg-canvas", _showIsolated);
        await RefreshAreasAsync();
    }

    private async Task ToggleLabels()
    {
        _showAllLabels = !_showAllLabels;
        await JS.InvokeVoidAsync("zenrelix.toggleGraphLabels", "kg-canvas", _showAllLabels);
        await RefreshAreasAsync();
    }

    /// <summary>
    /// Only the camera changes, so the area legend is not refreshed.
    /// </summary>
    private async Task ResetView()
    {
        await JS.InvokeVoidAsync("zenrelix.resetGraphView", "kg-canvas");
    }
}
