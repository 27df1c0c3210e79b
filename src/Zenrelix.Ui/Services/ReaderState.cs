using Zenrelix.Ui.Abstractions;

namespace Zenrelix.Ui.Services;

/// <summary>
/// Holds the reader tabs, the selected one and the return link, and raises Changed after every
/// mutation so subscribed components re-render.
/// </summary>
public sealed class ReaderState : IDisposable
{
    private readonly IKbBackend _backend;
    private readonly IKbFileUrlProvider _urls;

    public List<ReaderTab> Tabs { get; } = [];
    public ReaderTab? Selected { get; private set; }
    public string? ReturnRoute { get; private set; }
    public string? ReturnLabel { get; private set; }
    public event Action? Changed;
    public event Action? ReaderRequested;

    // Vista della tavola: lo stesso schema, viste diverse. Condivisa per sessione, niente stato
    // nell'URL (niente deep link).
    public TavolaView TavolaView { get; private set; } = TavolaView.Tavola;

    // True dopo che la tavola corrente ha riallineato la vista alle capacità dello schema aperto.
    public bool TavolaViewRestored { get; set; }

    public void SetTavolaView(TavolaView view)
    {
        if (view == TavolaView) return;
        TavolaView = view;
        Changed?.Invoke();
    }

    // Una pagina mostra i suoi due elementi: la nota (markdown) e il tracciato (pdf). Il selettore
    // TavolaView sceglie cosa far prevalere.
    public bool ShowsArticle(ReaderTab t) => !t.IsPdf || (t.HasNote && TavolaView != TavolaView.Tavola);
    /// <summary>
    /// With no note the drawing is always shown whatever the view; with a note it is hidden only in
    /// Descrizione.
    /// </summary>
    public bool ShowsDrawing(ReaderTab t) => t.IsPdf && (!t.HasNote || TavolaView != TavolaView.Descrizione);
    public bool IsSplit(ReaderTab t) => t.HasNote && TavolaView == TavolaView.Entrambi;

    public ReaderState(IKbBackend backend, IKbFileUrlProvider urls)
    {
        _backend = backend;
        _urls = urls;
        // Arrivano soprattutto dal desktop (scrittura + reindex a caldo); per il browser
        // Changed non scatta mai e questo è un no-op.
        _backend.Changed += OnKbChanged;
    }

    /// <summary>
    /// async void because it is an event handler: the catch swallows any refresh failure so it
    /// cannot escape onto the event's caller.
    /// </summary>
    private async void OnKbChanged()
    {
        try
        {
            if (Tabs.Count == 0) return;
            // Ogni tab ricarica se stessa: una per volta.
            foreach (var t in Tabs.ToList()) await t.RefreshAsync();
            Changed?.Invoke();
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Unsubscribes from the backend, which may outlive this state; without it the handler would
    /// keep this instance alive.
    /// </summary>
    public void Dispose() => _backend.Changed -= OnKbChanged;

    public event Action<ImageOpenRequest>? ImageRequested;

    public async Task OpenNoteAsync(string slug, string? anchor = null, string? returnRoute = null, string? returnLabel = null)
    {
        var doc = await _backend.GetDocumentAsync(slug);
        // Images never become tabs: they are handed to ImageRequested and no tab, selection or
        // return route changes.
        if (doc is not null && doc.IsImage)
        {
            ImageRequested?.Invoke(new ImageOpenRequest(_urls.ToFileUrl(doc.PdfUrl), doc.Title, doc.ProxySlug));
            return;
        }

        // Aprire lo schema apre l'unità: mai due scritture parallele sull'AR dello stesso
        // schema. La vista è un'interpretazione del documento, non un documento.
        if (doc?.DrawingSlug is { Length: >0 } drawingSlug
            && await _backend.GetDocumentAsync(drawingSlug) is { } drawing)
        {
            (slug, anchor, doc) = (drawingSlug, null, drawing);
        }

        // Descrizione al tempo presente sullo schema in circolazione: i due elementi della
        // pagina, sempre a confronto.
        if (doc is { IsPdf: true, ProxySlug.Length: > 0 } && TavolaView == TavolaView.Descrizione)
            TavolaView = TavolaView.Entrambi;

        // A null returnRoute keeps the previous return link rather than clearing it; only
        // ClearReturn removes it.
        if (returnRoute is not null)
        {
            ReturnRoute = returnRoute;
            ReturnLabel = returnLabel;
        }

        // Tab pinned stile browser: riusa se c'è già, altrimenti aggiunge — l'originale non si tocca.
        var existing = Tabs.FirstOrDefault(t => string.Equals(t.CurrentSlug, slug, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // Without an anchor the existing tab keeps its current scroll and content, it is only
            // selected.
            if (anchor is not null) await existing.ShowAsync(slug, anchor, doc);
            Selected = existing;
        }
        else
        {
            var tab = new ReaderTab(_backend, _urls);
            await tab.ShowAsync(slug, anchor, doc);
            Tabs.Add(tab);
            Selected = tab;
        }
        Changed?.Invoke();
        ReaderRequested?.Invoke();
    }

    public void Select(ReaderTab tab)
    {
        Selected = tab;
        Changed?.Invoke();
    }

    // Dismette la connessione di provenienza.
    public void ClearReturn()
    {
        ReturnRoute = null;
        ReturnLabel = null;
        Changed?.Invoke();
    }

        public void Close(ReaderTab tab)
    {
        var idx = Tabs.IndexOf(tab);
        Tabs.Remove(tab);
        if (ReferenceEquals(Selected, tab))
            Selected = Tabs.Count > 0 ? Tabs[Math.Min(idx, Tabs.Count - 1)] : null;
        Changed?.Invoke();
    }

    // "Chiudi tutto": lascia la barra vuota.
    public void CloseAll()
    {
        if (Tabs.Count == 0) return;
        Tabs.Clear();
        Selected = null;
        Changed?.Invoke();
    }

    // "Chiudi altri": mantiene la scheda del menu e rimuove le altre.
    public void CloseOthers(ReaderTab keep)
    {
        if (!Tabs.Contains(keep)) return;
        Tabs.RemoveAll(t => !ReferenceEquals(t, keep));
        Selected = keep;
        Changed?.Invoke();
    }

    // "Chiudi a destra": rimuove le tab che seguono quella del menu; se l'attiva era tra queste, passa a quella del menu.
    public void CloseToRight(ReaderTab from)
    {
        var idx = Tabs.IndexOf(from);
        // Nothing to do when the tab is unknown or already last, so Changed is not raised.
        if (idx < 0 || idx >= Tabs.Count - 1) return;
        Tabs.RemoveRange(idx + 1, Tabs.Count - idx - 1);
        if (Selected is not null && !Tabs.Contains(Selected)) Selected = from;
        Changed?.Invoke();
    }
}
