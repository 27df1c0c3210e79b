/*
 * Drives the search page by forwarding Enter presses and mode changes to the shared SearchState,
 * which holds the mode, whether a search has run and the last opened note. Opening a result
 * records its slug in that state before ReaderState opens the note, with a route back here. When
 * the page renders again after a search, that slug is used to scroll its result into view.
 */
using Zenrelix.Engine.Search;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components.Pages;

[Route("/search")]
public partial class Search
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IAuthoringSession Authoring { get; set; } = default!;
    [Inject] private ReaderState Reader { get; set; } = default!;
    [Inject] private SearchState State { get; set; } = default!;
    private ElementReference _searchEl;

    // The engine modes; descriptions are plain-Italian hints (no jargon).
    private static readonly ModeOpt Best = new(SearchMode.Hybrid, "Migliore", "Combina parole e significato — consigliata");
    private static readonly ModeOpt Meaning = new(SearchMode.Semantic, "Per significato", "Trova per senso, anche con parole diverse");
    private static readonly ModeOpt Words = new(SearchMode.Fulltext, "Parole esatte", "Cerca le parole come le scrivi");
    private static readonly ModeOpt Titles = new(SearchMode.Title, "Nei titoli", "Cerca solo nei titoli delle note");

    /// <summary>
    /// Without semantic support only the exact-word and title modes are offered, so Best and
    /// Meaning are never listed.
    /// </summary>
    private ModeOpt[] Modes => State.SemanticAvailable ? [Best, Meaning, Words, Titles] : [Words, Titles];

    protected override async Task OnInitializedAsync() => await State.EnsureInitAsync();

    private void OnKey(KeyboardEventArgs e) { if (e.Key == "Enter") Run(); }
    // Re-run on a filter change, but only after an explicit search (so toggling
    // the at-rest filter before any search does nothing — "search-first" stays).
    private void RunIfSearched() { if (State.HasSearched) Run(); }
    private void SetMode(SearchMode m) { State.Mode = m; RunIfSearched(); }
    private void Run() => State.Run();

    private async Task Open(string slug)
    {
        // Set before navigating so OnAfterRenderAsync can scroll back to this result when the page
        // is shown again.
        State.LastOpenedSlug = slug;
        await Reader.OpenNoteAsync(slug, returnRoute: "search", returnLabel: "Cerca");
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus the search field when arriving at an empty Search (fresh visit).
        if (firstRender) try { await _searchEl.FocusAsync(); } catch { }
        if (State.HasSearched && State.LastOpenedSlug is { } slug)
        {
            // Cleared first so the scroll happens once rather than on every later render; script
            // failures are ignored, as with focusing.
            State.LastOpenedSlug = null;
            try { await JS.InvokeVoidAsync("zenrelix.scrollToResult", slug); } catch { }
        }
    }

    private record ModeOpt(SearchMode Mode, string Label, string Desc);
}
