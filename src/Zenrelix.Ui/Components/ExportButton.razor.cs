using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components;

/// <summary>
/// PDF export of a reader tab: the same button the reader header uses, reusable next to a
/// document's header (e.g. in the graph explorer). <see cref="Compact"/> renders the small
/// viewer-style button.
/// </summary>
public partial class ExportButton : ComponentBase
{
    [Inject] private ReaderState State { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IChatExporter Exporter { get; set; } = default!;

    [Parameter] public bool Compact { get; set; }

    private bool _exporting;

    private async Task ExportCurrent()
    {
        // Re-entrancy guard: a second click while an export runs is ignored.
        if (_exporting) return;
        var tab = State.Selected;
        if (tab is null) return;

        _exporting = true;
        StateHasChanged();
        // Without yielding, the overlay and disabled button would not render until the export
        // finished.
        await Task.Yield(); // let the spinner paint before the (blocking) export work

        try
        {
            string? result;
            // PDF tabs are saved from their slug; other tabs are first turned into HTML from the
            // rendered body.
            if (tab.IsPdf)
            {
                result = await Exporter.SaveManualPdfAsync(tab.CurrentSlug, tab.Header);
            }
            else
            {
                var html = NoteExportHtml.Build(tab.Header, tab.BodyHtml);
                result = await Exporter.SavePdfAsync(tab.Header, html);
            }
            // The toast may fail if the UI has gone away meanwhile; the export result stands
            // regardless.
            try { await JS.InvokeVoidAsync("zenrelix.toast", result); } catch { /* overlay gone */ }
        }
        finally
        {
            // In finally so the button re-enables even when the export throws.
            _exporting = false;
            StateHasChanged();
        }
    }
}
