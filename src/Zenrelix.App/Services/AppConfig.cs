using System;
using System.IO;
using System.Text.Json;

namespace Zenrelix.App.Services;

/// <summary>
/// Configurazione desktop, persistita in %LOCALAPPDATA%\ZenreLix.App\config.json
/// (scrivibile, dominio dell'app installata). Al primo avvio della v1.2.0 viene
/// trattata come una migrazione: si importa la vecchia config della v1.1.2
/// (\ZenreLix\config.json, Velopack), si spostano modello (~1,1 GB), cache e KB
/// utente, e si scrive subito la copia nella posizione nuova.
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// Persisted data folder; when null, ResolveKbDir falls back to LocalDir\kb.
    /// </summary>
    public string? DataDir { get; set; }

    public string? KbPath { get; set; }

    public string? ModelPath { get; set; }

    public AiProvider AiProvider { get; set; }

    public string? AiModel { get; set; }

    public string? AiBaseUrl { get; set; }

    public WebSearchProvider WebSearch { get; set; }

    /// <summary>Indirizzo del servizio di ricerca web; vuoto = quello del provider scelto.</summary>
    public string? WebSearchBaseUrl { get; set; }

    public bool DarkTheme { get; set; }

    public bool CompanionEnabled { get; set; }

    public string? EditPasswordHash { get; set; }

    public string? EditPasswordSalt { get; set; }

    /// <summary>Modello DeepSeek predefinito.</summary>
    public string DeepSeekModel { get; set; } = "deepseek-v4-flash";

    public int CompanionPort { get; set; } = 8080;

    /// <summary>True: ascolto su tutte le interfacce (rete interna); false: solo localhost.</summary>
    public bool CompanionBindAll { get; set; } = true;

    /// <summary>
    /// Not serialized: it holds only this run's command-line arguments.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string[] PendingArgs { get; set; } = Array.Empty<string>();

    /// <summary>Feed predefinito per controllare gli aggiornamenti, usato se UpdateFeedUrl è vuoto.</summary>
    public const string DefaultUpdateFeedUrl =
        "https://updates.example";

    /// <summary>Feed predefinito del modello ONNX, usato se ModelFeedUrl è vuoto.</summary>
    public const string DefaultModelFeedUrl =
        "https://models.example/model";

    public string? UpdateFeedUrl { get; set; }

    /// <summary>Feed del modello ONNX; vuoto = DefaultModelFeedUrl.</summary>
    public string? ModelFeedUrl { get; set; }

    /// <summary>
    /// Not serialized. A blank or whitespace UpdateFeedUrl falls back to the default feed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveUpdateFeedUrl =>
        !string.IsNullOrWhiteSpace(UpdateFeedUrl) ? UpdateFeedUrl! : DefaultUpdateFeedUrl;

    /// <summary>
    /// Not serialized. A blank or whitespace ModelFeedUrl falls back to the default feed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveModelFeedUrl =>
        !string.IsNullOrWhiteSpace(ModelFeedUrl) ? ModelFeedUrl! : DefaultModelFeedUrl;

    /// <summary>Cartella scrivibile dei dati utente (config, modello, cache, KB utente).</summary>
    public static string LocalDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenreLix.App");

    /// <summary>Cartella Velopack precedente (%LOCALAPPDATA%\ZenreLix) della v1.1.2.</summary>
    private static string LegacyVelopackDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenreLix");

    private static string ConfigFilePath => Path.Combine(LocalDir, "config.json");

    private static string LegacyVelopackConfigPath => Path.Combine(LegacyVelopackDir, "config.json");

    private static string LegacyBundledConfigPath => Path.Combine(AppContext.BaseDirectory, "config.json");

    public static AppConfig Load()
    {
        try
        {
            // The lookup order is: the current location, then the legacy folder, then a
            // config.json beside the executable. An empty path means none of them exists.
            var path = File.Exists(ConfigFilePath) ? ConfigFilePath
                     : File.Exists(LegacyVelopackConfigPath) ? LegacyVelopackConfigPath
                     : File.Exists(LegacyBundledConfigPath) ? LegacyBundledConfigPath
                     : "";
            if (path.Length > 0)
            {
                var cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path)) ?? new AppConfig();
                // Old model names are rewritten to their current equivalents, and a blank value
                // becomes the flash default. This runs on every load, so an old config is
                // normalized even if it is never saved.
                cfg.DeepSeekModel = cfg.DeepSeekModel switch
                {
                    "deepseek-chat" => "deepseek-v4-flash",
                    "deepseek-reasoner" => "deepseek-v4-pro",
                    _ when string.IsNullOrWhiteSpace(cfg.DeepSeekModel) => "deepseek-v4-flash",
                    _ => cfg.DeepSeekModel
                };
                // An empty AiModel inherits the DeepSeek model after the rewrite above. For
                // example, "deepseek-reasoner" gives "deepseek-v4-pro" for both fields.
                if (string.IsNullOrWhiteSpace(cfg.AiModel))
                {
                    cfg.AiModel = cfg.DeepSeekModel;
                }
                // Primo avvio della v1.2.0: la config non è ancora nella posizione nuova;
                // si importa la vecchia, si spostano i dati e si salva subito qui.
                if (path != ConfigFilePath)
                {
                    MigrateLegacyData(cfg);
                    cfg.Save();
                }
                return cfg;
            }
        }
        catch { }
        // Any read or parse error gives defaults. A corrupt file stays on disk until something
        // calls Save.
        return new AppConfig();
    }

    /// <summary>
    /// Importa in LocalDir i dati della v1.1.2: modello ONNX, cache degli indici
    /// e KB utente.
    /// </summary>
    private static void MigrateLegacyData(AppConfig cfg)
    {
        try
        {
            Directory.CreateDirectory(LocalDir);

            // Il modello si sposta, non si copia: ~1,1 GB di ONNX non si
            // moltiplicano, la v1.1.2 (se ancora presente) lo perde.
            var legacyModel = Path.Combine(LegacyVelopackDir, "model");
            var newModel = Path.Combine(LocalDir, "model");
            // The move happens only when the destination is absent, so an existing model is never
            // overwritten. If Directory.Move throws (for example, across volumes), the outer catch
            // skips all later steps.
            if (Directory.Exists(legacyModel) && !Directory.Exists(newModel))
            {
                Directory.Move(legacyModel, newModel);
            }

            // Cache degli indici.
            var legacyCache = Path.Combine(LegacyVelopackDir, "index-cache.sqlite");
            var newCache = Path.Combine(LocalDir, "index-cache.sqlite");
            // The cache follows the same rule: it moves only if no new cache exists.
            if (File.Exists(legacyCache) && !File.Exists(newCache))
            {
                File.Move(legacyCache, newCache);
            }

            // La KB utente era AppData\ZenreLix\kb: se esiste si conferma quella come
            // DataDir della v1.2.0, altrimenti si lascia il default.
            var legacyKb = Path.Combine(LegacyVelopackDir, "kb");
            // DataDir is rewritten only when it is empty or already points at the legacy kb, so a
            // custom path is kept. Setting it to null lets ResolveKbDir pick LocalDir\kb.
            if (string.IsNullOrWhiteSpace(cfg.DataDir)
                || string.Equals(cfg.DataDir, legacyKb, StringComparison.OrdinalIgnoreCase))
            {
                cfg.DataDir = Directory.Exists(legacyKb) ? legacyKb : null;
            }
        }
        catch { } // migrazione best-effort: l'app parte comunque
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(LocalDir);
            // Errors are swallowed, so the caller gets no signal that the settings were not
            // written.
            File.WriteAllText(ConfigFilePath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>Selezione della KB da montare: argomento --kb → config → KB locale.</summary>
    public static string? ResolveKbDir(string[] args, AppConfig config)
    {
        // The loop stops one short of the end so a flag always has a value after it. A trailing
        // "--kb" with nothing after it is ignored. The first matching flag wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--kb" || args[i] == "-k")
            {
                return args[i + 1];
            }
        }

        if (!string.IsNullOrWhiteSpace(config.DataDir))
        {
            return config.DataDir;
        }

        return Path.Combine(LocalDir, "kb");
    }

    /// <summary>Cartella del modello ONNX: argomento --model → config → locale → accanto al modulo.</summary>
    public static string? ResolveModelPath(string[] args, AppConfig config)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--model" || args[i] == "-m")
            {
                return args[i + 1];
            }
        }

        // Directory.Exists(null) is false, so an unset ModelPath falls through. The local folder
        // counts only if it contains model.onnx; the sibling folder only needs to exist.
        if (Directory.Exists(config.ModelPath))
        {
            return config.ModelPath;
        }

        var local = Path.Combine(LocalDir, "model");
        if (File.Exists(Path.Combine(local, "model.onnx")))
        {
            return local;
        }

        var sibling = Path.Combine(AppContext.BaseDirectory, "model");
        return Directory.Exists(sibling) ? sibling : null;
    }
}
