/*
 * Renders a page of indexed document cards grouped by area, narrowed by a title text filter and by
 * type chips. Documents are fetched on initialization and again whenever the backend raises
 * Changed. Each load rebuilds the type chips from the loaded documents and then calls Rebuild.
 * Filter edits from DocFilterBar only update _title or _active and regroup the cached list, with
 * no new fetch. Changed is subscribed in OnInitialized and removed in Dispose, and clicking a card
 * opens it in the reader through ReaderState.
 */
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenrelix.Ui.Components.Pages;
/// <summary>
/// Esplora: consultazione del catalogo indicizzato — tutti i documenti, raggruppati
/// per area. Qui c'è il filtro rapido sul titolo e i chip di tipo — select-only.
/// Apertura sempre su reader («sfoglia/cerca → reader»).
/// </summary>
[Route("/explore")]
public class Explore : ComponentBase, IDisposable
{
    [Inject] private IAuthoringSession Authoring { get; set; } = null!;
    [Inject] private ReaderState Reader { get; set; } = null!;
    [Inject] private IKbBackend Backend { get; set; } = null!;

    /// <summary>
    /// Render source for the card sections. Rebuild clears and refills it in place, so
    /// BuildRenderTree only ever reads it.
    /// </summary>
    private readonly List<Group> _groups = new();
    /// <summary>
    /// Unfiltered result of the last load. Filters are applied over this list, so clearing a filter
    /// brings cards back without calling the backend.
    /// </summary>
    private IReadOnlyList<KbDocCard> _all = Array.Empty<KbDocCard>();
    private IReadOnlyList<DocTypeChip> _typeChips = Array.Empty<DocTypeChip>();
    private string _title = "";
    /// <summary>
    /// Selected type keys. An empty set means no type filter at all (see Matches).
    /// </summary>
    private HashSet<string> _active = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "explore");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "explore-filter");
        builder.OpenComponent<DocFilterBar>(4);
        builder.AddComponentParameter(5, "Types", _typeChips);
        builder.AddComponentParameter(6, "Title", _title);
        builder.AddComponentParameter(7, "TitleChanged", EventCallback.Factory.Create<string>(this, OnTitleChanged));
        builder.AddComponentParameter(8, "Active", _active);
        builder.AddComponentParameter(9, "ActiveChanged", EventCallback.Factory.Create<IReadOnlySet<string>>(this, OnActiveChanged));
        builder.AddComponentParameter(10, "Placeholder", "Filtra le note per titolo…");
        builder.CloseComponent();
        builder.CloseElement();

        // The same message appears whether the backend returned nothing or the filters excluded
        // every document.
        if (_groups.Count == 0)
            builder.AddMarkupContent(11, "<div class=\"explore-empty\">Nessun documento corrisponde al filtro.</div>");

        foreach (var group in _groups)
        {
            builder.OpenElement(12, "section");
            builder.AddAttribute(13, "class", "area-group");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "area-head");
            builder.OpenElement(16, "h2");
            builder.AddAttribute(17, "class", "area-title");
            builder.AddContent(18, group.Label);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n                ");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "count-badge");
            builder.AddContent(22, group.Items.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n            ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "card-grid");
            foreach (var card in group.Items)
            {
                // DocTypeVisual supplies the key, icon and label for the card. The key ends up in
                // data-type for styling.
                var visual = DocTypeVisual.For(card);
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "class", "note-card");
                builder.AddAttribute(28, "data-type", visual.Key);
                // A null attribute value makes Blazor omit the attribute, so data-pdf is present
                // only on manual cards.
                builder.AddAttribute(29, "data-pdf", card.IsManual ? "1" : null);
                // The foreach variable is scoped to each iteration, so every button's lambda opens
                // its own card's slug.
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(card.Slug)));

                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "note-card-top");
                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "class", "note-card-ico");
                builder.AddAttribute(35, "aria-hidden", "true");
                builder.AddContent(36, visual.Icon);
                builder.CloseElement();
                builder.AddMarkupContent(37, "\r\n                            ");
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "note-card-tipo");
                builder.AddContent(40, visual.Label);
                builder.CloseElement();
                // The local badge shows only while an authoring session is available, even if a
                // card is marked local.
                if (Authoring.Available && card.IsLocal)
                    builder.AddMarkupContent(41, "<span class=\"local-badge\" title=\"Nota redatta localmente\">locale</span>");
                // An image with no proxy document is flagged as having no description.
                if (card.IsImage && !card.HasProxy)
                    builder.AddMarkupContent(42, "<span class=\"kb-orphan\">Senza descrizione</span>");
                builder.CloseElement();
                builder.AddMarkupContent(43, "\r\n                        ");

                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "note-card-title");
                builder.AddContent(46, card.Title);
                builder.CloseElement();
                builder.AddMarkupContent(47, "\r\n                        ");
                builder.OpenElement(48, "span");
                builder.AddAttribute(49, "class", "note-card-excerpt");
                builder.AddContent(50, card.Excerpt);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes synchronously before the first load awaits, so a change raised during the initial
    /// fetch still triggers a reload.
    /// </summary>
    protected override void OnInitialized() => Backend.Changed += OnChanged;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // Any failure here propagates to OnInitializedAsync or to the catch in OnChanged.
        _all = await Backend.GetDocumentsAsync();
        _typeChips = DocTypeVisual.Chips(_all);     // dai documenti caricati, non fissi
        Rebuild();
    }

    /// <summary>Ricalcola i gruppi per area applicando titolo e selezione-per-tipo.</summary>
    private void Rebuild()
    {
        _groups.Clear();
        // Deferred query, evaluated by the foreach below against the current _title and _active.
        var filtered = _all.Where(Matches);
        // Areas are grouped case-insensitively, and a blank area becomes "Altro". "Altro" sorts
        // last and the rest sort alphabetically. For example, areas "legal", "" and "Finance" come
        // out as Finance, legal, Altro, and the first becomes "Legal" after Capitalize.
        foreach (var grp in filtered
            .GroupBy(d => string.IsNullOrWhiteSpace(d.Area) ? "Altro" : d.Area,
                     StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => string.Equals(g.Key, "Altro", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var items = grp.OrderBy(d => d.Title, StringComparer.OrdinalIgnoreCase).ToList();
            _groups.Add(new Group(Capitalize(grp.Key), items));
        }
    }

    private bool Matches(KbDocCard d)
    {
        // Case-insensitive substring match, so "rep" matches "Quarterly Report". A null title
        // counts as empty and fails any non-empty filter.
        if (_title.Length > 0 && (d.Title ?? "").IndexOf(_title, StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        // A card passes if its type is any one of the selected chips. This is combined with the
        // title check as a logical AND.
        if (_active.Count > 0 && !_active.Contains(DocTypeVisual.Key(d)))
            return false;                           // chip-as-filter: select-only
        return true;
    }

    private void OnTitleChanged(string t) { _title = t; Rebuild(); }
    /// <summary>
    /// Stores its own copy rather than keeping the set instance handed over by the filter bar.
    /// </summary>
    private void OnActiveChanged(IReadOnlySet<string> keys) { _active = new HashSet<string>(keys); Rebuild(); }

    /// <summary>Backend.Changed arriva dal SignalR pump (thread di background): marshal
    /// sul renderer prima di ricaricare e ridisegnare.</summary>
    private async void OnChanged()
    {
        // async void, so any exception not caught here cannot reach a caller. LoadAsync runs
        // inside the marshal too, so _all and _groups change only on the renderer, never while
        // a render or a filter change reads them.
        try { await InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); }); }
        catch { /* circuito disconnesso */ }
    }

    /// <summary>
    /// Removes the handler so the backend stops calling into a disposed page.
    /// </summary>
    public void Dispose() => Backend.Changed -= OnChanged;

    /// <summary>L'apertura dall'Esplora è sempre il reader.</summary>
    private Task Open(string slug) => Reader.OpenNoteAsync(slug, null, "explore", "Esplora");

    /// <summary>
    /// Upper-cases only the first character: "legal" becomes "Legal" and "hr" becomes "Hr". An
    /// empty string is returned unchanged.
    /// </summary>
    private static string Capitalize(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// One area section: its display label and its title-sorted cards.
    /// </summary>
    private record Group(string Label, List<KbDocCard> Items);
}
