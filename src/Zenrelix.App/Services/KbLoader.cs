/*
 * Drives loading of the knowledge base. It ensures the model through ModelService, resolves and
 * creates the library folder, saves the configuration, maps the folder into WebView2 as the host
 * "kbfiles", and builds a KbContext on a worker thread. Status, Progress, Error and Kb are the
 * state the UI reads whenever Changed fires. Model changes are forwarded through the same event. A
 * semaphore serializes reloads, and the folder mapping waits until AttachWebView supplies the
 * core.
 */
using Microsoft.Web.WebView2.Core;

namespace Zenrelix.App.Services;

/// <summary>
/// Orchestra modello + indicizzazione e notifica i cambi di stato (event).
/// La UI ascolta e aggiorna la pagina di loading.
/// </summary>
public sealed class KbLoader : IDisposable
{
    private readonly AppConfig _config;
    private readonly ModelService _model;

    public KbStatus Status { get; private set; } = KbStatus.Idle;
    public KbLoadProgress Progress { get; private set; } = KbLoadProgress.Empty;
    public string? Error { get; private set; }
    public KbContext? Kb { get; private set; }

    /// <summary>Dove sta la libreria, risolto a ogni uso.</summary>
    public string? DataDir => AppConfig.ResolveKbDir(_config.PendingArgs, _config);

    public event Action? Changed;
    public ModelService Model => _model;

    public KbLoader(AppConfig config, ModelService model)
    {
        _config = config; _model = model;
        _model.Changed += () => Changed?.Invoke();
    }

    // coreWebView esiste dopo EnsureCoreWebView2Async.
    private CoreWebView2? _core;
    /// <summary>
    /// Holds the root requested before a WebView existed, so AttachWebView can apply it later.
    /// </summary>
    private string? _pendingKbRoot;

    // Un solo caricamento alla volta.
    private readonly SemaphoreSlim _reloadGate = new(1, 1);

    /// <summary>
    /// Maps the pending root if one was stored, otherwise the current DataDir.
    /// </summary>
    public void AttachWebView(CoreWebView2 core)
    {
        _core = core;
        KbWebView.EnablePdfCors(core, () => DataDir);
        MapKbFiles(_pendingKbRoot ?? DataDir!);
    }

    public async Task EnsureStartedAsync()
    {
        // Skips while a load is running. Idle, Ready, Failed and NeedsPackage all start a reload.
        if (Status is KbStatus.DownloadingModel or KbStatus.Loading) return;
        await ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        await _reloadGate.WaitAsync();
        try
        {
            try
            {
                Progress = KbLoadProgress.Empty;
                Error = null;
                Status = KbStatus.DownloadingModel;
                Changed?.Invoke();

                await _model.EnsureModelAsync();

                Status = KbStatus.Loading;
                Changed?.Invoke();

                // DataDir is resolved anew on each call, so changed arguments or configuration
                // take effect on the next reload.
                var kbDir = DataDir!;
                Directory.CreateDirectory(kbDir);

                // The model path is saved only when it resolves, keeping any earlier saved value
                // otherwise.
                var resolvedModel = AppConfig.ResolveModelPath(_config.PendingArgs, _config);
                _config.KbPath = kbDir;
                if (resolvedModel is not null)
                    _config.ModelPath = resolvedModel;
                _config.Save();

                MapKbFiles(kbDir);

                // Il caricamento dura secondi: il modale mostra l'avanzamento.
                var progress = new Progress<KbLoadProgress>(p => { Progress = p; Changed?.Invoke(); });
                var kb = await Task.Run(() => KbContext.Load(kbDir, resolvedModel, progress));
                // Una libreria senza documenti non è "pronta".
                if (kb.Documents.Count == 0)
                {
                    kb.Dispose();
                    Kb?.Dispose();
                    Kb = null;
                    Status = KbStatus.NeedsPackage;
                }
                else
                {
                    // The previous context is disposed before being replaced.
                    Kb?.Dispose();
                    Kb = kb;
                    Status = KbStatus.Ready;
                }
            }
            catch (Exception ex)
            {
                // Kb is left untouched on failure, so a previously loaded library stays available.
                Status = KbStatus.Failed;
                Error = ex.GetBaseException().Message;
            }
            // One final notification covers both success and failure.
            Changed?.Invoke();
        }
        finally
        {
            _reloadGate.Release();
        }
    }

    private void MapKbFiles(string root)
    {
        // Without a core the root is only stored; errors from the mapping call are ignored.
        if (_core is null) { _pendingKbRoot = root; return; }
        try
        {
            _core.SetVirtualHostNameToFolderMapping("kbfiles", root,
                CoreWebView2HostResourceAccessKind.Allow);
        }
        catch { }
    }

    public void Dispose() { Kb?.Dispose(); _reloadGate.Dispose(); }
}

/// <summary>
/// Fraction divides bytes and clamps to 0..1. For example, 1000 of 4000 bytes gives 0.25 and
/// Percent 25, and a zero total gives 0. IsDeterminate is false for Empty because DocsTotal is 0.
/// </summary>
public sealed record KbLoadProgress(KbLoadPhase Phase, int DocsDone, int DocsTotal,
    long BytesDone, long BytesTotal, string? CurrentFile, bool Computing)
{
    public static readonly KbLoadProgress Empty = new(KbLoadPhase.Preparing, 0, 0, 0, 0, null, false);
    public double Fraction => BytesTotal <= 0 ? 0 : Math.Clamp((double)BytesDone / BytesTotal, 0, 1);
    public int Percent => (int)Math.Round(Fraction * 100);
    public bool IsDeterminate => DocsTotal > 0;
}
