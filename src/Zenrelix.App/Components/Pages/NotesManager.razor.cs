/*
 * Builds the /notes page, which lists the backend's local, non-manual documents grouped by area
 * and lets the user reopen one in the editor, delete one after a confirmation, or export them all
 * to a file they pick. LoadAsync fills the group list and the total, and the render methods read
 * both. LoadAsync runs at initialization and again on every backend Changed event, so the
 * subscription made in OnInitialized must be removed in Dispose. The rendering is written by hand
 * against RenderTreeBuilder, so every call carries a fixed sequence number. The remaining fields
 * hold UI state between renders.
 */
using Zenrelix.App.Services;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenrelix.App.Components.Pages;

/// <summary>Gestore delle note locali: elencale per area, riapri in redazione, elimina, esporta come .khkbpkg.</summary>
[Route("/notes")]
public class NotesManager : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private WpfDialogService Dialogs { get; set; } = null!;
    [Inject] private KbManager Kb { get; set; } = null!;
    [Inject] private IAuthoringSession Authoring { get; set; } = null!;
    [Inject] private IKbBackend Backend { get; set; } = null!;

    /// <summary>
    /// LoadAsync rebuilds _groups in place, and only rendering reads it. _total counts the filtered
    /// documents across all groups and drives the empty state, the subtitle count and whether the
    /// export button is disabled.
    /// </summary>
    private readonly List<Group> _groups = new();
    private int _total;

    /// <summary>
    /// While _pendingDelete is non-null, the confirmation modal renders for that card. _deleting
    /// and _exporting disable their buttons and swap their labels while the backend calls run.
    /// _status shows the last error or export result above the list.
    /// </summary>
    private KbDocCard? _pendingDelete;
    private bool _deleting, _exporting;
    private string? _status;

    /// <summary>
    /// Wraps the page body in an EditGate component, with Block true and a label, and passes
    /// RenderBody as its ChildContent delegate.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "notes-mgr");
        builder.OpenComponent<EditGate>(2);
        builder.AddComponentParameter(3, "Block", true);
        builder.AddComponentParameter(4, "Label", "La redazione richiede la modalità modifica.");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers are shared by RenderBody and its helpers, and each one marks a single
    /// source position; this lets the diff match frames between renders, so any new element needs a
    /// fresh number rather than a reused one.
    /// </summary>
    private void RenderBody(RenderTreeBuilder b)
    {
        RenderHead(b);

        if (!string.IsNullOrEmpty(_status))
        {
            b.OpenElement(29, "p");
            b.AddAttribute(30, "class", "notes-mgr-status");
            b.AddContent(31, _status);
            b.CloseElement();
        }

        // The empty state checks _total rather than _groups; the two agree because LoadAsync sets
        // them together.
        if (_total == 0)
            RenderEmpty(b);
        else
            foreach (var group in _groups)
                RenderGroup(b, group);

        if (_pendingDelete is { } pending)
            RenderConfirm(b, pending);
    }

    private void RenderHead(RenderTreeBuilder b)
    {
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "notes-mgr-head");

        b.OpenElement(8, "div");
        b.AddMarkupContent(9, "<h1 class=\"notes-mgr-title\">Le mie note</h1>\r\n                ");
        b.OpenElement(10, "p");
        b.AddAttribute(11, "class", "notes-mgr-sub");
        // With _total 1 the subtitle reads "1 nota locale"; with 3 it reads "3 note locali".
        b.AddContent(12, _total);
        b.AddContent(13, " ");
        b.AddContent(14, _total == 1 ? "nota locale" : "note locali");
        b.AddMarkupContent(15, " · raccolta modificabile di questa postazione");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(16, "\r\n            ");

        b.OpenElement(17, "div");
        b.AddAttribute(18, "class", "notes-mgr-actions");
        b.OpenElement(19, "button");
        b.AddAttribute(20, "class", "btn-secondary");
        b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
        // The button is disabled when there is nothing to export or an export is already running,
        // so a second click cannot start another export.
        b.AddAttribute(22, "disabled", _total == 0 || _exporting);
        b.AddContent(23, _exporting ? "Esporto…" : "Esporta come pacchetto…");
        b.CloseElement();
        b.AddMarkupContent(24, "\r\n                ");
        b.OpenElement(25, "button");
        b.AddAttribute(26, "class", "btn-primary");
        b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewNote));
        b.AddMarkupContent(28, "＋ Nuova nota");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderEmpty(RenderTreeBuilder b)
    {
        b.OpenElement(32, "div");
        b.AddAttribute(33, "class", "notes-empty");
        b.AddMarkupContent(34, "<div class=\"notes-empty-ico\">✑</div>\r\n                ");
        b.AddMarkupContent(35, "<p class=\"notes-empty-title\">Nessuna nota locale</p>\r\n                ");
        b.AddMarkupContent(36, "<p class=\"notes-empty-sub\">Le note che crei con la redazione assistita compaiono qui.\r\n                   I documenti dei pacchetti restano in sola lettura.</p>\r\n                ");
        b.OpenElement(37, "button");
        b.AddAttribute(38, "class", "btn-primary notes-empty-cta");
        b.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewNote));
        b.AddContent(40, "Crea la prima nota");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderGroup(RenderTreeBuilder b, Group group)
    {
        b.OpenElement(41, "section");
        b.AddAttribute(42, "class", "notes-area");

        b.OpenElement(43, "div");
        b.AddAttribute(44, "class", "notes-area-head");
        b.OpenElement(45, "h2");
        b.AddAttribute(46, "class", "notes-area-title");
        b.AddContent(47, group.Label);
        b.CloseElement();
        b.AddMarkupContent(48, "\r\n                        ");
        b.OpenElement(49, "span");
        b.AddAttribute(50, "class", "count-badge");
        b.AddContent(51, group.Items.Count);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(52, "\r\n                    ");

        b.OpenElement(53, "div");
        b.AddAttribute(54, "class", "notes-list");
        // Every row reuses sequence numbers 55 to 83, which is valid because the numbers mark
        // source positions; with no key attribute set, rows are matched by their order.
        foreach (var n in group.Items)
        {
            b.OpenElement(55, "div");
            b.AddAttribute(56, "class", "note-row");

            b.OpenElement(57, "button");
            b.AddAttribute(58, "class", "note-row-main");
            // The lambda captures n. A C# foreach gives each iteration its own variable, so each
            // row's handler reopens that row's slug.
            b.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reopen(n.Slug)));
            b.AddAttribute(60, "title", "Riapri in redazione");
            b.AddMarkupContent(61, "<span class=\"local-dot\"></span>\r\n                                    ");
            b.OpenElement(62, "span");
            b.AddAttribute(63, "class", "note-row-text");
            b.OpenElement(64, "span");
            b.AddAttribute(65, "class", "note-row-title");
            b.AddContent(66, n.Title);
            b.CloseElement();
            if (!string.IsNullOrEmpty(n.Tipo))
            {
                b.OpenElement(67, "span");
                b.AddAttribute(68, "class", "note-row-tipo");
                b.AddContent(69, n.Tipo);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(70, "\r\n                                ");

            b.OpenElement(71, "div");
            b.AddAttribute(72, "class", "note-row-actions");
            b.OpenElement(73, "button");
            b.AddAttribute(74, "class", "note-row-btn");
            b.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reopen(n.Slug)));
            b.AddAttribute(76, "title", "Riapri in redazione");
            b.AddMarkupContent(77, "✎");
            b.CloseElement();
            b.AddMarkupContent(78, "\r\n                                    ");
            b.OpenElement(79, "button");
            b.AddAttribute(80, "class", "note-row-btn danger");
            // This only records the card; the backend delete happens in ConfirmDelete, from the
            // modal's button.
            b.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AskDelete(n); }));
            b.AddAttribute(82, "title", "Elimina");
            b.AddMarkupContent(83, "🗑");
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderConfirm(RenderTreeBuilder b, KbDocCard pending)
    {
        b.OpenElement(84, "div");
        b.AddAttribute(85, "class", "confirm-backdrop");
        // Clicking the backdrop cancels by clearing the pending card, and the re-render that
        // follows the event callback removes the modal.
        b.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pendingDelete = null; }));
        b.CloseElement();
        b.AddMarkupContent(87, "\r\n            ");

        b.OpenElement(88, "div");
        b.AddAttribute(89, "class", "confirm-modal");
        b.AddAttribute(90, "role", "dialog");
        b.AddAttribute(91, "aria-label", "Conferma eliminazione");
        b.AddEventStopPropagationAttribute(92, "onclick", true);

        b.OpenElement(93, "div");
        b.AddAttribute(94, "class", "confirm-title");
        b.AddMarkupContent(95, "Eliminare «");
        b.AddContent(96, pending.Title);
        b.AddMarkupContent(97, "»?");
        b.CloseElement();
        b.AddMarkupContent(98, "\r\n                ");
        b.AddMarkupContent(99, "<p class=\"confirm-sub\">La nota verrà rimossa dal disco. Operazione non annullabile.</p>\r\n                ");

        b.OpenElement(100, "div");
        b.AddAttribute(101, "class", "confirm-actions");
        b.OpenElement(102, "button");
        b.AddAttribute(103, "class", "btn-secondary");
        b.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pendingDelete = null; }));
        b.AddContent(105, "Annulla");
        b.CloseElement();
        b.AddMarkupContent(106, "\r\n                    ");
        b.OpenElement(107, "button");
        b.AddAttribute(108, "class", "btn-danger");
        b.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        b.AddAttribute(110, "disabled", _deleting);
        b.AddContent(111, _deleting ? "Eliminazione…" : "Elimina");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Subscribes synchronously, before the first load starts, so a change raised during that load
    /// still triggers a reload; Dispose removes the same handler.
    /// </summary>
    protected override void OnInitialized() => Backend.Changed += OnChanged;
    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // The await comes before any field is touched, so if the fetch throws, the previous groups
        // and total stay as they were.
        var all = (await Backend.GetDocumentsAsync()).Where(d => d.IsLocal && !d.IsManual).ToList();
        // Cleared only once the documents are in, so two overlapping loads never both append and a
        // failed fetch leaves the list and its count as they were.
        _groups.Clear();
        _total = all.Count;
        // Areas are grouped case-insensitively, and blank ones go under "Senza area". That group
        // sorts last, and the rest sort alphabetically. For example, areas "rete", "Rete", "" and
        // "Audio" give Audio, then Rete (capitalized from whichever spelling came first), then
        // Senza area.
        foreach (var g in all.GroupBy(d => string.IsNullOrWhiteSpace(d.Area) ? "Senza area" : d.Area, StringComparer.OrdinalIgnoreCase)
                              .OrderBy(g => string.Equals(g.Key, "Senza area", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                              .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            _groups.Add(new Group(Capitalize(g.Key), g.OrderBy(d => d.Title, StringComparer.OrdinalIgnoreCase).ToList()));
    }

    private void NewNote() => Nav.NavigateTo("/edit");

    /// <summary>
    /// If the source comes back null, the method returns without navigating. The authoring session
    /// is loaded before navigation, so /edit opens on this note.
    /// </summary>
    private async Task Reopen(string slug)
    {
        var src = await Backend.GetNoteSourceAsync(slug);
        if (src is null) return;
        await Authoring.StartFromExistingAsync(src);        // pre-carica l'editor
        Nav.NavigateTo("/edit");
    }

    private void AskDelete(KbDocCard n) => _pendingDelete = n;

    /// <summary>
    /// Returns early if no card is pending. Otherwise it renders once with _deleting set, so the
    /// button shows progress during the await. On success the modal closes; on failure it stays
    /// open and _status shows the message. The list is not reloaded here, only through OnChanged
    /// when the backend raises Changed.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (_pendingDelete is not { } n) return;
        _deleting = true; StateHasChanged();
        try { await Backend.DeleteNoteAsync(n.Slug); _pendingDelete = null; }
        catch (Exception e) { _status = "Errore: " + e.Message; }
        finally { _deleting = false; }
        // InvokeAsync makes the final render run on the component's dispatcher after the await.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The backend info name, or "note-locali" when it is blank, serves both as the suggested file
    /// name (name "Lab" suggests "Lab-note.khkbpkg") and as the export name. A cancelled dialog
    /// returns a null path and leaves all state untouched. The text returned by
    /// ExportLocalNotesAsync becomes the status line.
    /// </summary>
    private async Task Export()
    {
        var info = await Backend.GetInfoAsync();
        var name = string.IsNullOrWhiteSpace(info.Name) ? "note-locali" : info.Name;
        var path = await Dialogs.PickSaveFileAsync("Esporta le note come package", "Package ZenreLix (*.khkbpkg)|*.khkbpkg", name + "-note.khkbpkg");
        if (path is null) return;
        _exporting = true; _status = null; StateHasChanged();
        try { _status = await Kb.ExportLocalNotesAsync(path, name); }
        catch (Exception e) { _status = "Errore nell'esportazione: " + e.Message; }
        finally { _exporting = false; StateHasChanged(); }
    }

    /// <summary>
    /// Returns void to fit the Changed handler. Nothing awaits it, so exceptions are swallowed
    /// here, and a failed reload leaves the previous list on screen.
    /// </summary>
    private async void OnChanged()
    {
        // The load and the render go through InvokeAsync so they run on the component's dispatcher
        // whatever thread raised the event.
        try { await InvokeAsync(LoadAsync); await InvokeAsync(StateHasChanged); } catch { }
    }

    /// <summary>
    /// Unsubscribing stops the backend from holding a reference to this component and from
    /// triggering reloads after the page is gone.
    /// </summary>
    public void Dispose() => Backend.Changed -= OnChanged;

    /// <summary>
    /// Uppercases only the first character and returns an empty string unchanged. Group keys are
    /// never empty here, because blank areas become "Senza area".
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    /// <summary>
    /// Items holds one area's cards, sorted by title case-insensitively.
    /// </summary>
    private record Group(string Label, List<KbDocCard> Items);
}
