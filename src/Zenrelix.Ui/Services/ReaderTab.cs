using Zenrelix.Ui.Abstractions;

namespace Zenrelix.Ui.Services
{
    /// <summary>Stato di rendering di UNA finestra di lettura: header adattivo (nota↔PDF),
    /// PDF con nota associata, ancora da rivelare dopo il render e cronologia Indietro.</summary>
    public sealed class ReaderTab
    {
        private readonly IKbBackend _backend;
        private readonly IKbFileUrlProvider _urls;

        public string Header { get; private set; } = "";
        public bool IsPdf { get; private set; }
        public bool IsLocal { get; private set; }
        public string? ProxySlug { get; private set; } // PDF con nota associata
        public string CurrentSlug { get; private set; } = "";
        public string NoteHtml { get; private set; } = "";   // solo PDF con nota: il body (il PDF è in PdfFileUrl)
        public string BodyHtml { get; private set; } = "";
        public string PdfFileUrl { get; private set; } = "";
        public int Page { get; private set; }
        public string? PendingAnchor { get; private set; }
        /// <summary>
        /// True only for a PDF whose associated note loaded with content.
        /// </summary>
        public bool HasNote => IsPdf && NoteHtml.Length > 0;
        /// <summary>La nota mostrata: del PDF la sua nota associata; di nota/immagine se stessi.</summary>
        public string ArticleHtml => IsPdf ? NoteHtml : BodyHtml;
        /// <summary>
        /// Graph focus: the associated note's slug while a PDF shows its note, otherwise the
        /// current slug.
        /// </summary>
        public string GraphSlug => (HasNote ? ProxySlug : null) is { Length: > 0 } p ? p : CurrentSlug;
        /// <summary>
        /// The top entry is the current document, so going back needs at least two entries.
        /// </summary>
        public bool CanGoBack => _history.Count > 1;
        public Guid RenderKey { get; private set; } = Guid.NewGuid();
        public bool NeedsPostRender { get; private set; }
        private readonly Stack<(string Slug, string? Anchor)> _history = new();

        public ReaderTab(IKbBackend backend, IKbFileUrlProvider urls)
        {
            _backend = backend;
            _urls = urls;
        }

        public async Task NavigateAsync(string slug, string? anchor)
            => await ShowAsync(slug, anchor, await _backend.GetDocumentAsync(slug));

        /// <summary>Mostra un documento PRE-CARICATO (niente round-trip).
        /// null = documento non trovato.</summary>
        internal async Task ShowAsync(string slug, string? anchor, KbDocView? doc)
        {
            // A new RenderKey forces a re-render even when the same slug is shown again.
            RenderKey = Guid.NewGuid();
            NeedsPostRender = true;
            // A missing document shows a placeholder but is not pushed. CurrentSlug, PendingAnchor
            // and history stay as they were.
            if (doc == null)
            {
                Header = slug; IsPdf = false; IsLocal = false; ProxySlug = null;
                NoteHtml = ""; PdfFileUrl = ""; Page = 0;
                BodyHtml = "<div class=\"note-missing\"><h2>Documento non trovato</h2><p>«"
                           + System.Net.WebUtility.HtmlEncode(slug) + "»</p></div>";
                return;
            }
            _history.Push((slug, anchor));
            CurrentSlug = slug; PendingAnchor = anchor;
            Header = doc.Title; IsPdf = doc.IsPdf; IsLocal = doc.IsLocal; ProxySlug = doc.ProxySlug;
            PdfFileUrl = doc.IsPdf ? _urls.ToFileUrl(doc.PdfUrl) : "";
            // For PDFs a positive integer anchor is a page number: "12" gives page 12, while
            // "intro" or "0" gives 0.
            Page = doc.IsPdf && int.TryParse(anchor, out int p) && p > 0 ? p : 0;
            BodyHtml = doc.IsPdf ? "" : ComposeEmbeds(doc.Html);
            await LoadNoteAsync(doc);
        }

        /// <summary>Re-render SET-PRESERVING (caso d'uso utenti finali: la KB cambia mentre la guardano).
        /// Ricarica il documento corrente e aggiorna il reader CAMBIANDO RenderKey (→ re-render)
        /// MA SENZA toccare la history (_history/CurrentSlug/PendingAnchor restano): indietro
        /// e il set di navigazione sopravvivono.</summary>
        public async Task RefreshAsync()
        {
            if (string.IsNullOrEmpty(CurrentSlug)) return;
            var doc = await _backend.GetDocumentAsync(CurrentSlug);
            if (doc == null) return; // nota sparita: resta com'è (niente reset radicale)
            RenderKey = Guid.NewGuid();
            NeedsPostRender = true;
            Header = doc.Title; IsPdf = doc.IsPdf; IsLocal = doc.IsLocal; ProxySlug = doc.ProxySlug;
            PdfFileUrl = doc.IsPdf ? _urls.ToFileUrl(doc.PdfUrl) : "";
            // Body riscritto allo STESSO modo di ShowAsync.
            BodyHtml = doc.IsPdf ? "" : ComposeEmbeds(doc.Html);
            await LoadNoteAsync(doc);
        }

        public async Task GoBackAsync()
        {
            if (_history.Count <= 1) return;
            // Drop the current entry, then pop the previous one, which NavigateAsync pushes again.
            // If that document is no longer found, it is not pushed back.
            _history.Pop();
            var (slug, anchor) = _history.Pop();
            await NavigateAsync(slug, anchor);
        }

        /// <summary>
        /// Clears the anchor after a render so later renders do not apply it again.
        /// </summary>
        public void MarkRendered() { NeedsPostRender = false; PendingAnchor = null; }

        /// <summary>PDF con nota associata: carica la nota nel riquadro sotto il lettore;
        /// il body PDF non è mai toccato.</summary>
        private async Task LoadNoteAsync(KbDocView doc)
        {
            // Cleared first so the previous note does not linger for a PDF without a note, or when
            // the note is missing, a PDF or an image.
            NoteHtml = "";
            if (!(doc.IsPdf && doc.ProxySlug is { Length: > 0 } ps)) return;
            var note = await _backend.GetDocumentAsync(ps);
            if (note == null || note.IsPdf || note.IsImage) return;
            NoteHtml = ComposeEmbeds(note.Html);
            // A non-blank note title replaces the PDF title in the header.
            if (!string.IsNullOrWhiteSpace(note.Title)) Header = note.Title;
        }

        /// <summary>Compone l'HTML di una nota risolvendo gli src degli embed di immagini e PDF.
        /// Già applicato in ShowAsync: i getter successivi non ricalcolano.</summary>
        private string ComposeEmbeds(string html)
            => Zenrelix.Engine.Rendering.KbFileUrls.ComposeEmbedSrc(html, _urls.ToFileUrl);
    }
}
