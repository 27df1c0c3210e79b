/*
 * Renders a contact sheet of only the image documents, grouped by area, with a title text filter
 * and a tally of all photos and of those without a description. Each load fetches every document,
 * keeps the images in _all, counts the orphans and calls Rebuild. Title edits regroup the cached
 * list without fetching again. The backend's Changed event reloads through the renderer; it is
 * subscribed in OnInitialized and removed in Dispose. Clicking a cell opens a JavaScript lightbox
 * with the image URL, title and proxy slug instead of navigating.
 */
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components.Pages;
/// <summary>
/// Galleria: contact sheet delle immagini indicizzate, raggruppate per area — come arrivano.
/// Ogni stampa mostra l'immagine e, sotto, la striscia con il nome del file e il titolo.
/// Niente chip di tipo: la pagina è tutta foto — resta il filtro a testo sul titolo.
/// </summary>
[Route("/gallery")]
public class Gallery : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IKbFileUrlProvider Urls { get; set; } = null!;
    [Inject] private IKbBackend Backend { get; set; } = null!;

    private readonly List<Group> _groups = new();
    private IReadOnlyList<KbDocCard> _all = Array.Empty<KbDocCard>();
    /// <summary>
    /// Images with no proxy, counted over all loaded images rather than the filtered ones, so the
    /// tally does not move when the filter changes.
    /// </summary>
    private int _orphans;
    private string _title = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "gallery");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "gallery-filter");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "gallery-head");
        builder.AddMarkupContent(6, "<h1 class=\"gallery-title\">Galleria</h1>");
        // The tally and, below, the filter bar are shown only once at least one image has loaded.
        if (_all.Count > 0)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "gallery-tally");
            builder.AddContent(9, _all.Count);
            builder.AddMarkupContent(10, " foto\r\n");
            if (_orphans > 0)
            {
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "gallery-tally-orphans");
                builder.AddMarkupContent(13, " · ");
                builder.AddContent(14, _orphans);
                builder.AddContent(15, " senza descrizione");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        if (_all.Count > 0)
        {
            builder.OpenComponent<DocFilterBar>(16);
            builder.AddComponentParameter(17, "Title", _title);
            builder.AddComponentParameter(18, "TitleChanged", EventCallback.Factory.Create<string>(this, OnTitleChanged));
            builder.AddComponentParameter(19, "Placeholder", "Filtra le foto per titolo…");
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Two distinct empty states: no images in the knowledge base at all, or images present but
        // none matching the title filter.
        if (_all.Count == 0)
            builder.AddMarkupContent(20, "<p class=\"gallery-empty\">\r\n            Nessuna foto in questa knowledge base. Le immagini compaiono qui appena il pacchetto ne contiene.\r\n        </p>");
        else if (_groups.Count == 0)
            builder.AddMarkupContent(21, "<p class=\"gallery-empty\">Nessuna foto corrisponde al filtro. Prova con meno lettere.</p>");

        foreach (var group in _groups)
        {
            builder.OpenElement(22, "section");
            builder.AddAttribute(23, "class", "area-group");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "area-head");
            builder.OpenElement(26, "h2");
            builder.AddAttribute(27, "class", "area-title");
            builder.AddContent(28, group.Label);
            builder.CloseElement();
            builder.AddMarkupContent(29, "\r\n                ");
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "count-badge");
            builder.AddContent(32, group.Items.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n            ");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "contact-sheet");
            foreach (var card in group.Items)
            {
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "class", "gallery-cell");
                builder.AddAttribute(38, "type", "button");
                builder.AddAttribute(39, "data-type", "foto");
                // Each iteration captures its own card, so every cell opens the right image.
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(card)));

                builder.OpenElement(41, "img");
                // A null FilePath is passed to the URL provider as an empty string.
                builder.AddAttribute(42, "src", Urls.ToFileUrl(card.FilePath ?? ""));
                builder.AddAttribute(43, "alt", card.Title);
                // Lazy loading and async decoding let the browser delay off-screen images on large
                // sheets.
                builder.AddAttribute(44, "loading", "lazy");
                builder.AddAttribute(45, "decoding", "async");
                builder.CloseElement();
                builder.AddMarkupContent(46, "\r\n                        ");

                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "gallery-strip");
                builder.OpenElement(49, "span");
                builder.AddAttribute(50, "class", "gallery-frame");
                builder.AddContent(51, FileName(card));
                builder.CloseElement();
                builder.AddMarkupContent(52, "\r\n                            ");
                builder.OpenElement(53, "span");
                builder.AddAttribute(54, "class", "gallery-name");
                builder.AddContent(55, card.Title);
                builder.CloseElement();
                // Per-cell version of the orphan tally: shown when the image has no proxy
                // document.
                if (!card.HasProxy)
                    builder.AddMarkupContent(56, "<span class=\"kb-orphan\">Senza descrizione</span>");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized() => Backend.Changed += OnChanged;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        var docs = await Backend.GetDocumentsAsync();
        // ToList materializes the images once, so Count, the orphan count and every Rebuild reuse
        // the list instead of re-running the filter.
        _all = docs.Where(d => d.IsImage).ToList();
        _orphans = _all.Count(d => !d.HasProxy);   // senza descrizione
        Rebuild();
    }

    private void Rebuild()
    {
        _groups.Clear();
        // Same case-insensitive title substring rule as Explore, with a null title treated as
        // empty. There is no type filter here because every item is an image.
        foreach (var grp in _all.Where(d => _title.Length == 0 || (d.Title ?? "").Contains(_title, StringComparison.OrdinalIgnoreCase))
            .GroupBy(d => string.IsNullOrWhiteSpace(d.Area) ? "Altro" : d.Area,
                     StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => string.Equals(g.Key, "Altro", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Groups follow the Explore ordering: a blank area becomes "Altro" and sorts last,
            // other areas sort alphabetically ignoring case, and items within a group are sorted
            // by title.
            _groups.Add(new Group(Capitalize(grp.Key), grp.OrderBy(d => d.Title, StringComparer.OrdinalIgnoreCase).ToList()));
        }
    }

    private void OnTitleChanged(string t) { _title = t; Rebuild(); }

    /// <summary>Apre la foto al centro della pagina (lightbox JS): qui l'immagine è
    /// l'oggetto, non il link.</summary>
    private async Task Open(KbDocCard c)
    {
        // IJSRuntime resolves the dotted name from window, so zenrelix.openLightbox must exist
        // there. The anonymous object is serialized to JSON with the properties src, title and
        // caption, and caption carries the proxy slug.
        await JS.InvokeVoidAsync("zenrelix.openLightbox", new
        {
            src = Urls.ToFileUrl(c.FilePath ?? ""),
            title = c.Title,
            caption = c.ProxySlug
        });
    }

    /// <summary>La segnatura sulla striscia: il nome del file dalla chiave del documento.</summary>
    private static string FileName(KbDocCard c)
    {
        // Takes the text after the last '/' of the slug, so "photos/beach.jpg" gives "beach.jpg".
        // A slug with no slash is returned whole, and a null slug becomes "".
        var s = c.Slug ?? "";
        var i = s.LastIndexOf('/');
        return i < 0 ? s : s[(i + 1)..];
    }

    /// <summary>Backend.Changed arriva dal pump SignalR (thread di background): marshal
    /// sul renderer prima di ricaricare e ridisegnare.</summary>
    private async void OnChanged()
    {
        // Reloads, filters and redraws on the renderer through InvokeAsync; the catch also
        // absorbs a failed load, leaving the previous data on screen.
        try { await InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); }); }
        catch { /* circuito disconnesso */ }
    }

    /// <summary>
    /// Removes the handler so the backend stops calling into a disposed page.
    /// </summary>
    public void Dispose() => Backend.Changed -= OnChanged;

    /// <summary>
    /// Upper-cases only the first character of the area key. An empty string is returned unchanged.
    /// </summary>
    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private record Group(string Label, List<KbDocCard> Items);
}
