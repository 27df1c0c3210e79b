/*
 * A Blazor settings page that copies saved AppConfig values into editable fields when it starts,
 * and writes them back only when a save or apply handler runs. Handlers cover the AI chat provider
 * and model, the web search provider, the LAN companion server, the edit-lock password, the theme,
 * and knowledge-base operations. API keys go to SecureKeyStore rather than to the config, and each
 * key field is cleared once its key is stored. Every KB operation runs through RunKb, which sets a
 * busy flag and records either a status message or an error around the awaited work. Update and
 * lock change events are subscribed in OnInitialized and released in Dispose.
 */
using Zenrelix.App.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Zenrelix.App.Components.Pages;

[Route("/settings")]
public partial class Settings : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private Zenrelix.Ui.Services.EditLock Lock { get; set; } = default!;
    [Inject] private Zenrelix.Companion.CompanionServer Companion { get; set; } = default!;
    [Inject] private UpdateService Updates { get; set; } = default!;
    [Inject] private WpfDialogService Dialogs { get; set; } = default!;
    [Inject] private KbLoader Loader { get; set; } = default!;
    [Inject] private KbManager Kb { get; set; } = default!;
    [Inject] private Zenrelix.Ui.Services.ThemeState Theme { get; set; } = default!;
    [Inject] private AppConfig Config { get; set; } = default!;

    /// <summary>
    /// This marker choice means the model name comes from _customModel. LoadProviderFields and
    /// SaveAi test for it by string equality, so it must not match any model name in the catalog.
    /// </summary>
    private const string CustomModelChoice = "Altro (manuale)…";

    // AI chat configuration
    private AiProvider _provider;
    /// <summary>
    /// Holds a typed API key only until SaveAi stores it. It is never read back from the store, so
    /// it starts empty each time the page opens.
    /// </summary>
    private string _key = "";
    private string _modelChoice = "";
    private string _customModel = "";
    private string _baseUrl = "";
    private string _aiStatus = "";
    // web search
    private WebSearchProvider _webProvider;
    private string _tavilyKey = "";
    private string _webStatus = "";
    // knowledge base (edit locale)
    private bool _kbBusy;
    private string _kbStatus = "";
    private string? _kbError;
    // companion web LAN
    private bool _companionEnabled;
    private int _companionPort = 8080;
    private bool _companionBindAll = true;
    private string _companionStatus = "";
    // sicurezza — modalità modifica
    private string _secCur = "";
    private string _secNew = "";
    private string _secStatus = "";

    protected override void OnInitialized()
    {
        _provider = Config.AiProvider;
        LoadProviderFields();
        _webProvider = Config.WebSearch;
        _companionEnabled = Config.CompanionEnabled;
        _companionPort = Config.CompanionPort;
        _companionBindAll = Config.CompanionBindAll;
        // Running means the server is active now. Enabled but not running is shown as waiting for
        // the KB to be ready.
        _companionStatus = Companion.Running ? "Attivo." : (_companionEnabled ? "In attesa che la KB sia pronta." : "");
        // These subscriptions must be removed in Dispose. Otherwise the services keep a reference
        // to this component and go on re-rendering a page that has been disposed.
        Updates.Changed += OnUpdatesChanged;
        Lock.Changed += OnLockChanged;
    }

    // --------- sicurezza / modalità modifica ----------
    private void SetSecurity()
    {
        // Any non-empty password is accepted here, without a current-password check.
        // ChangeSecurity, by contrast, first verifies the current password through Unlock.
        if (_secNew.Length < 1) { _secStatus = "Password vuota."; return; }
        Lock.SetPassword(_secNew);
        _secNew = "";
        _secStatus = "Password impostata: modalità modifica sbloccata.";
    }

    private void ChangeSecurity()
    {
        // Unlock runs before the new-password check. So a correct current password unlocks the
        // lock even when the new password is then rejected as empty.
        if (!Lock.Unlock(_secCur)) { _secStatus = "Password attuale errata."; return; }
        if (_secNew.Length < 1) { _secStatus = "Inserisci la nuova password."; return; }
        Lock.SetPassword(_secNew);
        _secCur = "";
        _secNew = "";
        _secStatus = "Password cambiata.";
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the component's dispatcher, which StateHasChanged needs
    /// when the event is raised from another thread.
    /// </summary>
    private void OnLockChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Returns an empty class when unlocked, and the locked-card CSS class otherwise.
    /// </summary>
    private string LockCls => Lock.IsUnlocked ? "" : "card--locked";

    private async Task ApplyCompanion()
    {
        Config.CompanionEnabled = _companionEnabled;
        Config.CompanionPort = _companionPort;
        Config.CompanionBindAll = _companionBindAll;
        // The config is saved before the restart, so the settings persist even if starting the
        // server fails. The server is always stopped, then started again only when it is enabled
        // and the loader reports Ready. For example, enabling it while the KB is still loading
        // leaves it stopped with the waiting status.
        Config.Save();
        await Companion.StopAsync();
        if (_companionEnabled && Loader.Status == KbStatus.Ready)
        {
            await Companion.StartAsync(new Zenrelix.Companion.CompanionOptions { Port = _companionPort, BindAll = _companionBindAll });
            _companionStatus = "Attivo.";
        }
        else
        {
            _companionStatus = _companionEnabled ? "In attesa che la KB sia pronta." : "Disattivato.";
        }
    }

    private IReadOnlyList<string> CompanionUrls() => Companion.LanUrls();

    private void OnProviderChanged()
    {
        _key = "";
        // Passing true only when the selection returns to the configured provider restores that
        // provider's saved model and base URL. Any other provider gets its catalog default model
        // and an empty base URL.
        LoadProviderFields(_provider == Config.AiProvider);
    }

    private void LoadProviderFields(bool resetFromConfig = true)
    {
        var p = AiCatalog.Info(_provider);
        var preferredModel = resetFromConfig && !string.IsNullOrWhiteSpace(Config.AiModel)
            ? Config.AiModel!
            : AiCatalog.DefaultModel(_provider);
        // Example: the saved model "x" is not in the provider's list, so _modelChoice becomes the
        // manual marker and _customModel becomes "x". A model that is in the list is selected
        // directly, and _customModel is left empty.
        _modelChoice = p.Models.Contains(preferredModel) ? preferredModel : CustomModelChoice;
        _customModel = _modelChoice == CustomModelChoice ? preferredModel : "";
        _baseUrl = resetFromConfig && _provider == Config.AiProvider ? Config.AiBaseUrl ?? "" : "";
    }

    private void SaveAi()
    {
        var p = AiCatalog.Info(_provider);
        // A blank key field leaves any stored key untouched, so the model can be changed without
        // typing the key again.
        if (p.NeedsKey && !string.IsNullOrWhiteSpace(_key))
        {
            SecureKeyStore.Save(_provider, _key.Trim());
            _key = "";
        }
        var model = _modelChoice == CustomModelChoice ? _customModel.Trim() : _modelChoice;
        // A blank custom name falls back to the provider's default model, so Config.AiModel is
        // never saved as blank.
        if (string.IsNullOrWhiteSpace(model))
        {
            model = AiCatalog.DefaultModel(_provider);
        }
        Config.AiProvider = _provider;
        Config.AiModel = model;
        // A base URL is stored only for providers with an editable endpoint, and only when it is
        // not blank. Otherwise it is saved as null.
        Config.AiBaseUrl = p.EndpointEditable && !string.IsNullOrWhiteSpace(_baseUrl) ? _baseUrl.Trim() : null;
        Config.Save();
        // This checks the store after saving, so a key saved in an earlier session also counts as
        // present.
        var keyOk = !p.NeedsKey || SecureKeyStore.Has(_provider);
        _aiStatus = keyOk ? $"Salvato: {p.Label} · {model}." : "Modello salvato. Inserisci una API key per usare la chat.";
    }

    private void ClearAiKey()
    {
        SecureKeyStore.Clear(_provider);
        _aiStatus = "Chiave rimossa.";
    }

    private void SaveWebSearch()
    {
        // The Tavily key is written only while Tavily is selected. The status below checks the
        // store, so a key saved earlier also counts.
        if (_webProvider == WebSearchProvider.Tavily && !string.IsNullOrWhiteSpace(_tavilyKey))
        {
            SecureKeyStore.Save(SecureKeyStore.TavilyKey, _tavilyKey.Trim());
            _tavilyKey = "";
        }
        Config.WebSearch = _webProvider;
        Config.Save();
        _webStatus = _webProvider switch
        {
            WebSearchProvider.DuckDuckGo => "Salvato: DuckDuckGo attiva.",
            WebSearchProvider.Tavily => SecureKeyStore.Has(SecureKeyStore.TavilyKey) ? "Salvato: Tavily attiva." : "Provider salvato. Inserisci la API key Tavily per attivarla.",
            _ => "Ricerca web disabilitata.",
        };
    }

    private void ClearTavilyKey()
    {
        SecureKeyStore.Clear(SecureKeyStore.TavilyKey);
        _webStatus = "Chiave Tavily rimossa.";
    }

    // --------- knowledge base (edit locale) ----------
    private async Task ImportPackage()
    {
        var path = await Dialogs.PickFileAsync("Importa package KB",
            "Package ZenreLix (*.khkbpkg)|*.khkbpkg|Tutti i file|*.*");
        // A null path means the dialog was cancelled.
        if (path is null) return;
        await RunKb(() => Kb.ImportPackageAsync(path));
    }

    private async Task AddFiles()
    {
        var paths = await Dialogs.PickFilesAsync("Aggiungi file alla KB",
            "Documenti KB (*.md;*.pdf;*.png;*.jpg;*.svg)|*.md;*.pdf;*.png;*.jpg;*.jpeg;*.svg|Tutti i file|*.*");
        if (paths is null || paths.Length == 0) return;
        await RunKb(() => Kb.AddFilesAsync(paths));
    }

    private async Task Reindex() => await RunKb(async () =>
    {
        await Kb.ReindexAsync();
        return "Reindicizzazione completata.";
    });

    private async Task RegenManualsIndex() => await RunKb(() => Kb.RegenerateManualsIndexAsync());

    private async Task Uninstall(Zenrelix.Packaging.InstalledPackage pkg)
    {
        var ok = await Dialogs.ConfirmAsync("Disinstalla package",
            $"Disinstallare «{pkg.KbName}» v{pkg.Version}?\n\n"
            + "Verranno rimossi i file del package; le note e i file aggiunti localmente saranno preservati.");
        if (!ok) return;
        await RunKb(() => Kb.UninstallAsync(pkg.KbId));
    }

    private async Task ChangeDataDir()
    {
        var dir = await Dialogs.PickFolderAsync("Scegli la cartella dati della KB");
        if (dir is null) return;
        var current = Kb.DataDir;
        // Full paths are compared case-insensitively, so "C:\Data" and "c:\data" count as the same
        // folder.
        var isChange = !string.Equals(Path.GetFullPath(dir), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase);
        var emptyTarget = !Directory.EnumerateFileSystemEntries(dir).Any();
        // A move is offered only when the target is a different, empty folder and packages are
        // already installed. Every other case just points the config at the new folder.
        if (isChange && emptyTarget && Kb.InstalledPackages.Count > 0)
        {
            // La cartella nuova è VUOTA e quella attuale ha già dei package: chiediamo cosa fare.
            var move = await Dialogs.ConfirmAsync("Spostare i dati nella nuova cartella?",
                $"La cartella attuale contiene {Kb.InstalledPackages.Count} package installati.\n\n"
                + "Sì = SPOSTA qui la KB (package, indice e file locali).\n"
                + "No = punta soltanto alla nuova cartella (i package restano dove sono).");
            if (move)
            {
                await RunKb(async () =>
                {
                    // Task.Run keeps the synchronous move off the UI thread. DataDir is updated
                    // only after the move succeeds, so a failed move leaves the config unchanged
                    // and shows the error.
                    await Task.Run(() => Zenrelix.Packaging.KbStore.MoveData(current, dir));
                    Config.DataDir = dir; Config.Save();
                    await Kb.ReindexAsync();
                    return "Dati spostati nella nuova cartella.";
                });
                // Returning here stops the code below from saving the config again and running a
                // second reindex.
                return;
            }
        }
        // Reached when the folder is the same, the target is not empty, no packages are installed,
        // or the move was declined.
        Config.DataDir = dir; Config.Save();
        await RunKb(async () =>
        {
            await Kb.ReindexAsync();
            return "Cartella dati aggiornata.";
        });
    }

    private async Task RunKb(Func<Task<string>> op)
    {
        // StateHasChanged runs before the await so the busy state renders at once. On an
        // exception, _kbError holds the message and _kbStatus keeps its previous text. The finally
        // block clears the busy flag in both cases.
        _kbBusy = true; _kbError = null; StateHasChanged();
        try { _kbStatus = await op(); }
        catch (Exception ex) { _kbError = ex.Message; }
        finally { _kbBusy = false; StateHasChanged(); }
    }

    // Scorrimento verso una sezione (barra di navigazione).
    private ValueTask ScrollTo(string id) => JS.InvokeVoidAsync("zenrelix.scrollToId", id);

    // Tema chiaro/scuro.
    private async Task ToggleTheme()
    {
        // The theme is toggled first, so the JS call receives the new IsDark value.
        Theme.Toggle();
        await JS.InvokeVoidAsync("zenrelix.setTheme", Theme.IsDark);
    }

    // Aggiornamenti dell'app.
    private void OnUpdatesChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Removes the same handlers added in OnInitialized.
        Updates.Changed -= OnUpdatesChanged;
        Lock.Changed -= OnLockChanged;
    }
}
