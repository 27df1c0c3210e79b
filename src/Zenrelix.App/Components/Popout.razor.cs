/*
 * Shows one document full-window: on init it builds its own ReaderTab from Slug and the optional
 * Page, and renders both a note article and a PDF.js iframe, hiding one by style according to the
 * tab type. After rendering, JavaScript finishes the note with zenrelix.renderNote, or loads the
 * PDF into the captured iframe once. An empty Slug leaves _tab null and shows the unavailable
 * message.
 */
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Zenrelix.App.Components;

/// <summary>
/// Finestra popout per il lettore: documento a tutto schermo senza shell.
/// Nota renderizzata oppure PDF.js, secondo il tipo di documento.
/// </summary>
public class Popout : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IKbFileUrlProvider Urls { get; set; } = default!;
    [Inject] private IKbBackend Backend { get; set; } = default!;

    [Parameter] public string Slug { get; set; } = "";
    /// <summary>
    /// Values of 0 or less mean no page: Page 5 navigates with "5", Page 0 with null.
    /// </summary>
    [Parameter] public int Page { get; set; }

    private ReaderTab? _tab;
    private ElementReference _pdfFrame;
    /// <summary>
    /// OnAfterRenderAsync runs after every render, so this flag keeps openPdf to a single call per
    /// component instance.
    /// </summary>
    private bool _pdfLoaded;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "popout");
        if (_tab is { } tab)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "note-scroll");
            // Both elements are always rendered and only hidden, so the iframe reference exists
            // whatever the tab type.
            builder.AddAttribute(4, "style", tab.IsPdf ? "display:none" : "");
            builder.OpenElement(5, "article");
            builder.AddAttribute(6, "class", "note");
            // A changed RenderKey makes Blazor recreate the article instead of patching it,
            // replacing any DOM altered by renderNote.
            builder.SetKey(tab.RenderKey);
            builder.AddContent(7, (MarkupString)tab.BodyHtml);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(9, "iframe");
            builder.AddAttribute(10, "class", "pdf-frame");
            builder.AddAttribute(11, "src", "pdfjs/web/viewer.html");
            builder.AddAttribute(12, "style", tab.IsPdf ? "" : "display:none");
            // The reference is valid only after render, which is why openPdf is called from
            // OnAfterRenderAsync.
            builder.AddElementReferenceCapture(13, value => _pdfFrame = value);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(14, "<div class=\"reader-empty\"><p class=\"reader-empty-sub\">Documento non disponibile.</p></div>");
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        if (string.IsNullOrEmpty(Slug)) return;
        var tab = new ReaderTab(Backend, Urls);
        await tab.NavigateAsync(Slug, Page > 0 ? Page.ToString() : null);
        // _tab is assigned only after navigation finishes, so if NavigateAsync awaits, the render
        // during that await shows the unavailable message.
        _tab = tab;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // NeedsPostRender and MarkRendered keep renderNote to one call per note content instead of
        // one per render.
        if (_tab is { IsPdf: false, NeedsPostRender: true } note)
        {
            await JS.InvokeVoidAsync("zenrelix.renderNote");
            note.MarkRendered();
        }
        if (_tab is { IsPdf: true } pdf && !_pdfLoaded)
        {
            _pdfLoaded = true;
            await JS.InvokeVoidAsync("zenrelix.openPdf", _pdfFrame, pdf.PdfFileUrl, pdf.Page);
        }
    }
}
