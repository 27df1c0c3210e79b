using Zenrelix.Engine.Rendering;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components;

/// <summary>Il corpo della scheda selezionata a destra delle due colonne. Per una Nota: la sua
/// voce, e il grafo locale sotto. Per un PDF o un PPTX (<see cref="ReaderState.ShowsDrawing"/>): il
/// Tavola. Componente vivo: ascolta <see cref="ReaderState.Changed"/>.</summary>
public class DocBody : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ReaderState State { get; set; } = null!;

    private ElementReference _pdfFrame;
    private ElementReference _splitHandle;
    // Cosa il viewer mostra davvero: si rimanda solo se è cambiato. Senza, ogni ridisegno
    // ricaricherebbe il viewer di PDF.js.
    private string _loadedPdfUrl;
    private int _loadedPage;

    /// <summary>
    /// With no selected tab nothing at all is rendered, not even the empty frame.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var tab = State.Selected;
        if (tab is null)
            return;

        var article = State.ShowsArticle(tab);
        var drawing = State.ShowsDrawing(tab);
        var split = State.IsSplit(tab);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "doc-body " + (split ? "split" : null));
        // The iframe is always rendered and only hidden with display:none, so the PDF.js viewer
        // keeps its loaded document across tab switches instead of reloading.
        builder.OpenElement(2, "iframe");
        builder.AddAttribute(3, "class", "pdf-frame");
        builder.AddAttribute(4, "src", "pdfjs/web/viewer.html");
        builder.AddAttribute(5, "style", drawing ? null : "display:none");
        builder.AddElementReferenceCapture(6, value => _pdfFrame = value);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "tavola-split-handle");
        builder.AddAttribute(10, "style", split ? null : "display:none");
        builder.AddAttribute(11, "title", "Trascina per ridimensionare · doppio clic per reimpostare");
        builder.AddElementReferenceCapture(12, value => _splitHandle = value);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "note-scroll");
        builder.AddAttribute(16, "style", article ? null : "display:none");
        builder.OpenElement(17, "article");
        builder.AddAttribute(18, "class", "note");
        // Keying the article by RenderKey makes Blazor rebuild it when the key changes, rather
        // than patching old markup the script has already altered.
        builder.SetKey(tab.RenderKey);
        builder.AddMarkupContent(19, tab.ArticleHtml);
        builder.CloseElement();
        // The local graph is shown only for a full-width article; in split view it is left out.
        if (article && !split)
        {
            builder.OpenComponent<LocalGraphPanel>(20);
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized() => State.Changed += OnChanged;

    /// <summary>
    /// Runs after every render, so each JS call below must be harmless to repeat.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var tab = State.Selected;
        if (tab is null)
            return;

        // Prima lo splitter.
        if (State.IsSplit(tab))
            await JS.InvokeVoidAsync("zenrelix.initTavolaSplit", _splitHandle);

        if (State.ShowsArticle(tab))
        {
            // Sul PDF l’ancora è una pagina nel viewer, non un punto della scheda: non si passa.
            if (tab.NeedsPostRender)
            {
                // For a PDF the anchor is passed as null and MarkRendered is skipped, so
                // NeedsPostRender stays true and this call repeats on later renders.
                await JS.InvokeVoidAsync("zenrelix.renderNote", tab.IsPdf ? null : tab.PendingAnchor);
                // Per un PDF il post-passo resta pendente.
                if (!tab.IsPdf)
                    tab.MarkRendered();
            }
            else
            {
                // Nessuna ancora in sospeso.
                await JS.InvokeVoidAsync("zenrelix.renderNote");
            }
        }

        if (State.ShowsDrawing(tab))
        {
            // Il documento si riapre solo se è cambiato; altrimenti si va alla pagina, se è cambiata.
            if (!string.Equals(_loadedPdfUrl, tab.PdfFileUrl, StringComparison.Ordinal))
            {
                _loadedPdfUrl = tab.PdfFileUrl;
                // Opening records the page too, so the goto branch does not fire again for the
                // same page right after.
                _loadedPage = tab.Page;
                await JS.InvokeVoidAsync("zenrelix.openPdf", _pdfFrame, tab.PdfFileUrl, tab.Page);
            }
            else if (_loadedPage != tab.Page)
            {
                _loadedPage = tab.Page;
                await JS.InvokeVoidAsync("zenrelix.pdfGoto", _pdfFrame, tab.Page);
            }
        }
    }

    /// <summary>
    /// Changed may be raised off the renderer's context, so the rerender is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing prevents the shared state from keeping a disposed component alive and
    /// rerendering it.
    /// </summary>
    public void Dispose() => State.Changed -= OnChanged;
}
