using Velopack;
using Velopack.Sources;

namespace Zenrelix.App.Services;

/// <summary>
/// Aggiornamenti dell'app con Velopack: controlla il feed (<see cref="AppConfig.EffectiveUpdateFeedUrl"/>), scarica la
/// nuova versione a blocchi (<see cref="RangedFileDownloader"/>) e la applica al riavvio chiesto dall'utente.
/// </summary>
public sealed class UpdateService
{
    private readonly UpdateManager _updates;
    private VelopackAsset? _ready;

    public UpdateService(AppConfig config)
    {
        _updates = new UpdateManager(new SimpleWebSource(config.EffectiveUpdateFeedUrl, new RangedFileDownloader()));
        // Un aggiornamento già scaricato in una sessione precedente è pronto da subito.
        _ready = _updates.UpdatePendingRestart;
        if (_ready is not null) Status = $"Versione {_ready.Version} pronta: riavvia per applicarla.";
    }

    public event Action? Changed;

    public string Status { get; private set; } = "";

    public bool IsBusy { get; private set; }

    public bool UpdateReady => _ready is not null;

    /// <summary>Versione installata; fuori da un'installazione Velopack quella dell'assembly.</summary>
    public string AppVersion => _updates.CurrentVersion?.ToString()
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Controlla il feed e, se c'è una versione nuova, la scarica; l'esito finisce in <see cref="Status"/>.</summary>
    public async Task CheckAsync()
    {
        if (IsBusy) return;
        if (!_updates.IsInstalled)
        {
            Set("Aggiornamenti non disponibili: l'app non è stata installata con il suo programma di installazione.");
            return;
        }
        IsBusy = true;
        Set("Verifico gli aggiornamenti…");
        try
        {
            var info = await _updates.CheckForUpdatesAsync();
            if (info is null)
            {
                Set($"Nessun aggiornamento: v{AppVersion} è la versione più recente.");
                return;
            }
            var version = info.TargetFullRelease.Version;
            await _updates.DownloadUpdatesAsync(info, p => Set($"Scarico la versione {version}… {p}%"));
            _ready = info.TargetFullRelease;
            Set($"Versione {version} pronta: riavvia per applicarla.");
        }
        catch (Exception ex)
        {
            Set("Verifica aggiornamenti non riuscita: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Chiude l'app, applica l'aggiornamento scaricato e la riavvia.</summary>
    public void ApplyAndRestart()
    {
        if (_ready is not null) _updates.ApplyUpdatesAndRestart(_ready);
    }

    private void Set(string status)
    {
        Status = status;
        Changed?.Invoke();
    }
}
