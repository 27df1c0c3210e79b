/*
 * Renders the application root: an optional update banner, then one of three branches chosen by
 * loader status and route. When the knowledge base is Ready it shows the full shell (rail, page
 * body, optional document viewer); on the init route it shows a bare shell; otherwise it shows a
 * splash with load progress, import actions or the load error. OnInitializedAsync subscribes to
 * change events of the loader, reader, UI, update, lock and navigation services, and each handler
 * re-renders through InvokeAsync, which dispatches onto the renderer's synchronization context;
 * Dispose removes the same handlers. Startup starts the loader and a background update check, and
 * the first render hands the NavRouter and current theme to JavaScript.
 */
using Zenrelix.Ui.Components;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.App.Components;

public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private EditLock Lock { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private Zenrelix.App.Services.UpdateService Updates { get; set; } = default!;
    [Inject] private Zenrelix.App.Services.WpfDialogService Dialogs { get; set; } = default!;
    [Inject] private Zenrelix.App.Services.KbManager Kb { get; set; } = default!;
    [Inject] private UiState Ui { get; set; } = default!;
    [Inject] private NavRouter Router { get; set; } = default!;
    [Inject] private ReaderState Reader { get; set; } = default!;
    [Inject] private ThemeState Theme { get; set; } = default!;
    [Inject] private Zenrelix.App.Services.KbLoader Loader { get; set; } = default!;

    /// <summary>
    /// Created on first render and kept so Dispose can release the JS-side reference.
    /// </summary>
    private DotNetObjectReference<NavRouter>? _routerRef;
    /// <summary>
    /// Filled by the reference capture on the UnlockDialog rendered at the end of the tree, and
    /// null until that component has rendered; this is why OpenUnlock uses a null-conditional call.
    /// </summary>
    private UnlockDialog? _unlock;
    /// <summary>
    /// _busy and _error are set only by ImportPackage and are shown only in the NeedsPackage
    /// splash.
    /// </summary>
    private bool _busy;
    private string? _error;
    private bool _updateDismissed;   // l'utente ha chiuso il banner (resettato a ogni avvio)

    // viewer solo nella shell KB; mai su init/etc (in init la shell non si monta)
    private bool ShowViewer => Ui.ViewerOpen && Reader.Tabs.Count > 0 && !IsReaderRoute && !IsEditRoute;
    /// <summary>
    /// Route checks take the base-relative path, strip leading slashes and compare the prefix
    /// case-insensitively, so "/Reader?x" counts as a reader route.
    /// </summary>
    private bool IsReaderRoute => Nav.ToBaseRelativePath(Nav.Uri)
        .TrimStart('/').StartsWith("reader", StringComparison.OrdinalIgnoreCase);
    private bool IsEditRoute => Nav.ToBaseRelativePath(Nav.Uri)
        .TrimStart('/').StartsWith("edit", StringComparison.OrdinalIgnoreCase);
    private bool IsInitRoute => Nav.ToBaseRelativePath(Nav.Uri)
        .TrimStart('/').StartsWith("init", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sequence numbers are literal constants that the diff uses to match frames between renders;
    /// keep each unique and increasing in source order when adding elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-root");

        // The banner appears only while an update is ready and not dismissed; nothing in this
        // component resets _updateDismissed, so once closed it stays hidden for the component's
        // lifetime.
        if (Updates.UpdateReady && !_updateDismissed)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "update-banner");
            builder.AddAttribute(4, "role", "status");
            builder.AddMarkupContent(5, "<span class=\"update-banner-icon\" aria-hidden=\"true\"><svg width=\"15\" height=\"15\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M12 19V5\"></path><path d=\"M5 12l7-7 7 7\"></path></svg></span>");
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "update-banner-msg");
            builder.AddContent(8, Updates.Status);
            builder.CloseElement();
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "btn-primary update-banner-btn");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Updates.ApplyAndRestart));
            builder.AddContent(13, "Riavvia e aggiorna");
            builder.CloseElement();
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "update-banner-close");
            // Only the flag is flipped; an EventCallback created with this as receiver re-renders
            // the component after the handler runs, so the banner disappears without an explicit
            // StateHasChanged.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _updateDismissed = true; }));
            builder.AddAttribute(18, "title", "Ignora");
            builder.AddAttribute(19, "aria-label", "Ignora aggiornamento");
            builder.AddMarkupContent(20, "×");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The branches are mutually exclusive: Ready gets the full shell, otherwise the init route
        // gets a shell with no rail or viewer so the init page can run before any KB exists, and
        // everything else gets the splash.
        if (Loader.Status == Zenrelix.App.Services.KbStatus.Ready)
        {
            builder.OpenElement(21, "div");
            // Both spaces are always present; for example, a collapsed rail with no viewer yields
            // "app-shell rail-collapsed ".
            builder.AddAttribute(22, "class", "app-shell " + (Ui.RailCollapsed ? "rail-collapsed" : "") + " " + (ShowViewer ? "viewer-open" : ""));
            builder.OpenComponent<Rail>(23);
            builder.CloseComponent();
            builder.OpenElement(25, "main");
            builder.AddAttribute(26, "class", "page-host");
            builder.AddContent(27, Body);
            builder.CloseElement();
            // The panel and the "viewer-open" class both come from ShowViewer, so layout and
            // content stay in step.
            if (ShowViewer)
            {
                builder.OpenElement(28, "aside");
                builder.AddAttribute(29, "class", "viewer-panel");
                builder.OpenComponent<DocumentViewer>(30);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (IsInitRoute)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "app-shell");
            builder.OpenElement(33, "main");
            builder.AddAttribute(34, "class", "page-host");
            builder.AddContent(35, Body);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "splash");
            builder.AddMarkupContent(38, "<div class=\"splash-mark\">ZenreLix</div>");
            builder.AddMarkupContent(39, "<div class=\"splash-sub\">Knowledge Base</div>");
            var progress = Loader.Progress;
            switch (Loader.Status)
            {
                // Case order matters: this guarded case is tried first, so model download progress
                // is used only while Loader.Model is actually downloading; otherwise
                // DownloadingModel falls through to the general progress below.
                case Zenrelix.App.Services.KbStatus.DownloadingModel when Loader.Model.IsDownloading:
                    builder.OpenComponent<SplashProgress>(40);
                    builder.AddComponentParameter(41, "Phase", Loader.Model.Status);
                    // At 0 percent the bar is indeterminate; it becomes determinate once any
                    // percent is reported.
                    builder.AddComponentParameter(42, "Determinate", Loader.Model.ProgressPercent > 0);
                    builder.AddComponentParameter(43, "Percent", Loader.Model.ProgressPercent);
                    builder.CloseComponent();
                    break;
                case Zenrelix.App.Services.KbStatus.DownloadingModel:
                case Zenrelix.App.Services.KbStatus.Loading:
                    builder.OpenComponent<SplashProgress>(44);
                    builder.AddComponentParameter(45, "Phase", PhaseLabel(progress));
                    builder.AddComponentParameter(46, "Determinate", progress.IsDeterminate);
                    builder.AddComponentParameter(47, "Percent", progress.Percent);
                    // The count appears only for determinate progress, for example "12 / 40
                    // documenti".
                    builder.AddComponentParameter(48, "Count", progress.IsDeterminate ? $"{progress.DocsDone} / {progress.DocsTotal} documenti" : null);
                    builder.AddComponentParameter(49, "File", progress.CurrentFile);
                    // The first-open hint shows only while indexing with Computing set, the same
                    // condition PhaseLabel uses for the embeddings label.
                    builder.AddComponentParameter(50, "Hint", progress.Phase == Zenrelix.App.Services.KbLoadPhase.Indexing && progress.Computing
                        ? "Prima apertura: preparo la ricerca semantica. Le prossime saranno immediate."
                        : null);
                    builder.CloseComponent();
                    break;
                case Zenrelix.App.Services.KbStatus.NeedsPackage:
                    builder.AddMarkupContent(51, "<p class=\"splash-msg\">Nessuna knowledge base installata.</p>");
                    // Import actions need an unlocked EditLock; otherwise a single button calls
                    // RequestUnlock, and its label depends on whether a password is already set.
                    if (Lock.IsUnlocked)
                    {
                        builder.OpenElement(52, "button");
                        builder.AddAttribute(53, "class", "btn-primary splash-btn");
                        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportPackage));
                        builder.AddMarkupContent(55, "Apri un archivio esistente…");
                        builder.CloseElement();
                        builder.OpenElement(57, "button");
                        builder.AddAttribute(58, "class", "btn-secondary splash-btn");
                        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Nav.NavigateTo("init"); }));
                        builder.AddMarkupContent(60, "Crea l'archivio da una cartella (guidato)…");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(61, "button");
                        builder.AddAttribute(62, "class", "btn-primary splash-btn");
                        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Lock.RequestUnlock(); }));
                        builder.AddContent(64, Lock.IsSet ? "Sblocca per importare" : "Imposta password e importa");
                        builder.CloseElement();
                    }
                    // The extraction spinner and any import error render beneath the buttons,
                    // during and after ImportPackage.
                    if (_busy)
                    {
                        builder.OpenComponent<SplashProgress>(65);
                        builder.AddComponentParameter(66, "Phase", "Estraggo i file del package…");
                        builder.AddComponentParameter(67, "Determinate", false);
                        builder.CloseComponent();
                    }
                    if (_error != null)
                    {
                        builder.OpenElement(68, "p");
                        builder.AddAttribute(69, "class", "splash-err");
                        builder.AddContent(70, _error);
                        builder.CloseElement();
                    }
                    break;
                // Failed shows only the loader's error text, with no action.
                case Zenrelix.App.Services.KbStatus.Failed:
                    builder.OpenElement(71, "p");
                    builder.AddAttribute(72, "class", "splash-err");
                    builder.AddContent(73, Loader.Error);
                    builder.CloseElement();
                    break;
                // Any other status shows a generic spinner.
                default:
                    builder.AddMarkupContent(74, "<div class=\"splash-spinner\"></div>");
                    builder.AddMarkupContent(75, "<p class=\"splash-msg\">Avvio…</p>");
                    break;
            }
            builder.CloseElement();
        }

        // Rendered outside the branches so the dialog exists in every state and OpenUnlock can
        // reach it from any screen.
        builder.OpenComponent<UnlockDialog>(76);
        builder.AddComponentReferenceCapture(77, value => _unlock = (UnlockDialog)value);
        builder.CloseComponent();
        builder.OpenComponent<ImageLightboxHost>(79);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Handlers are attached before awaiting EnsureStartedAsync so that status changes raised
    /// during startup already trigger re-renders.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Loader.Changed += OnChanged;
        Reader.ReaderRequested += OnReaderRequested;
        Reader.Changed += OnChanged;
        Ui.Changed += OnChanged;
        Updates.Changed += OnChanged;
        Lock.UnlockRequested += OpenUnlock;
        Lock.Changed += OnChanged;
        Nav.LocationChanged += OnLocationChanged;
        await Loader.EnsureStartedAsync();
        // Not awaited, so the update check runs alongside rendering and its result arrives through
        // Updates.Changed.
        _ = Updates.CheckAsync();             // background, no modal
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        => InvokeAsync(StateHasChanged);      // re-evalua ShowViewer sul cambio route

    // NavRouter + tema: una volta sola, quando il DOM della shell esiste.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Stored in _routerRef so Dispose can release it.
            _routerRef = DotNetObjectReference.Create(Router);
            await JS.InvokeVoidAsync("zenrelix.setRouter", _routerRef);
            // The theme is sent once here; this component forwards no later theme change.
            await JS.InvokeVoidAsync("zenrelix.setTheme", Theme.IsDark);
        }
    }

    /// <summary>
    /// A cancelled picker returns without touching state. Otherwise the busy spinner is rendered
    /// before the await, any exception message goes to _error, and finally clears _busy and
    /// re-renders. A successful import sets no message, and the splash moves on only when the
    /// loader's own status changes.
    /// </summary>
    private async Task ImportPackage()
    {
        // The property pattern both tests the picked path for null and binds it to file.
        if (await Dialogs.PickFileAsync("Importa package KB", "Package ZenreLix (*.khkbpkg)|*.khkbpkg|Tutti i file|*.*") is not { } file)
            return;
        _busy = true; _error = null; StateHasChanged();
        try { await Kb.ImportPackageAsync(file); }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; StateHasChanged(); }
    }

    // etichetta fase per il progresso durante l'avvio
    private static string PhaseLabel(Zenrelix.App.Services.KbLoadProgress p) => p.Phase switch
    {
        Zenrelix.App.Services.KbLoadPhase.Indexing => p.Computing ? "Indicizzo e calcolo gli embeddings…"
                                                         : "Carico l'indice…",
        Zenrelix.App.Services.KbLoadPhase.Building => "Costruisco gli indici di ricerca…",
        _ => "Preparo la knowledge base…",
    };

    /// <summary>
    /// One handler is shared by every plain change event, because each only needs a re-render.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Runs on the renderer context so the captured dialog can be opened and the layout re-rendered
    /// together.
    /// </summary>
    private void OpenUnlock() => InvokeAsync(() => { _unlock?.Open(); StateHasChanged(); });

    /// <summary>
    /// Opening the viewer only sets UI state; ShowViewer still hides it on reader or edit routes or
    /// when there are no tabs.
    /// </summary>
    private void OnReaderRequested() => InvokeAsync(() => { Ui.OpenViewer(); StateHasChanged(); });

    /// <summary>
    /// Every handler attached in OnInitializedAsync is detached here, so services stop calling into
    /// a disposed component.
    /// </summary>
    public void Dispose()
    {
        Loader.Changed -= OnChanged;
        Reader.ReaderRequested -= OnReaderRequested;
        Reader.Changed -= OnChanged;
        Ui.Changed -= OnChanged;
        Updates.Changed -= OnChanged;
        Lock.UnlockRequested -= OpenUnlock;
        Lock.Changed -= OnChanged;
        Nav.LocationChanged -= OnLocationChanged;
        _routerRef?.Dispose();
    }
}
