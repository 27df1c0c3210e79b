using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components;

/// <summary>
/// Barra schede di lettura: trascinamento fuori per staccare, rotella per
/// chiudere, menu contestuale con le azioni sulla scheda.
/// </summary>
public partial class TabStrip : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IPopoutService Popout { get; set; } = null!;
    [Inject] private ReaderState State { get; set; } = null!;

    /// <summary>
    /// Menu coordinates are written into inline CSS; the invariant culture keeps the decimal point
    /// a dot whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Tab su cui è aperto il menu contestuale (null = chiuso).</summary>
    private ReaderTab? _menuTab;
    private double _menuX;
    private double _menuY;

    /// <summary>Elemento della barra, per l'hit-test dello stacco.</summary>
    private ElementReference _stripEl;
    private DotNetObjectReference<TabStrip>? _selfRef;

    protected override void OnInitialized() => State.Changed += OnChanged;

    private void OnChanged() => InvokeAsync(StateHasChanged);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Il trascinamento per staccare serve solo dove si può aprire una
        // finestra separata.
        if (!Popout.CanPopout || State.Tabs.Count == 0) return;
        // One reference is reused across renders and disposed in Dispose, so repeated initTabDrag
        // calls don't leak references.
        _selfRef ??= DotNetObjectReference.Create(this);
        try { await JS.InvokeVoidAsync("zenrelix.initTabDrag", _stripEl, _selfRef); }
        catch { /* JS non disponibile: niente drag, le schede restano utilizzabili */ }
    }

    /// <summary>
    /// Scheda trascinata fuori dalla finestra principale: si apre in una
    /// finestra separata nel punto del rilascio e si chiude qui. Rilasciata
    /// dentro la finestra principale non tocca nulla.
    /// </summary>
    [JSInvokable]
    public void OnTabDragOut(string slug, double screenX, double screenY)
    {
        // The slug comes back from JS via the data-slug attribute; the match ignores case, and a
        // tab already closed leaves it null.
        var tab = State.Tabs.FirstOrDefault(t =>
            string.Equals(t.CurrentSlug, slug, StringComparison.OrdinalIgnoreCase));
        if (tab == null) return;
        // Rilascio dentro la finestra principale: nessuno stacco.
        if (!Popout.IsOutsideMainWindow(screenX, screenY)) return;
        // The tab is opened elsewhere before closing it here, so its slug, header and page are
        // read while it is still in the list.
        Popout.OpenAt(tab.CurrentSlug, tab.Header, tab.Page, screenX, screenY);
        State.Close(tab);
        // This call arrives from JS outside the renderer's context, so the refresh is marshalled
        // through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    // --- azioni del menu contestuale ---------------------------------------------

    private void Undock(ReaderTab t)
    {
        Popout.OpenAt(t.CurrentSlug, t.Header, t.Page);
        State.Close(t);
    }

    private void OpenMenu(MouseEventArgs e, ReaderTab t)
    {
        _menuTab = t;
        _menuX = e.ClientX;
        _menuY = e.ClientY;
    }

    private void CloseMenu() => _menuTab = null;

    /// <summary>Esegue l'azione sulla scheda del menu e chiude il menu.</summary>
    private void Run(Action action)
    {
        // The menu closes after the action, even when the action closes the tab it was opened on.
        action();
        _menuTab = null;
    }

    private void OnMouseUp(MouseEventArgs e, ReaderTab t)
    {
        // Rotella sul tab = chiudi (stile Chrome).
        if (e.Button == 1) State.Close(t);
    }

    /// <summary>
    /// Also true for a tab not found: IndexOf returns -1, which is below Count - 1 whenever any tab
    /// is open.
    /// </summary>
    private bool HasRight(ReaderTab t) => State.Tabs.IndexOf(t) < State.Tabs.Count - 1;

    public void Dispose()
    {
        State.Changed -= OnChanged;
        _selfRef?.Dispose();
    }
}
