/*
 * Tests how AppConfig saves, loads, migrates and resolves paths. Round trip: settings saved to
 * config.json in AppConfig.LocalDir come back unchanged, PendingArgs is left out of the file, and
 * an unreadable file gives the defaults. Migration: on first load a config in the legacy
 * LocalApplicationData folder is imported, its model folder and index cache are moved, and its kb
 * folder becomes DataDir. Path resolution: command-line arguments win over the config, which wins
 * over the local folder. Every test starts with AppHome.Fresh(), and the xUnit collection
 * attribute keeps these tests from running in parallel with the others that share that home.
 */
using Zenrelix.App.Services;

namespace Zenrelix.Tests.App;

[Collection(AppHome.Name)]
public class AppConfigTests
{
    private static string Local(string rel) => Path.Combine(AppConfig.LocalDir, rel);

    [Fact]
    public void Config_is_saved_and_loaded_in_the_local_folder_and_a_broken_file_gives_defaults()
    {
        AppHome.Fresh();
        new AppConfig
        {
            DataDir = "/dati/kb", AiProvider = AiProvider.Ollama, AiModel = "llama3", CompanionPort = 9090,
            DarkTheme = true, WebSearch = WebSearchProvider.DuckDuckGo, PendingArgs = ["--kb", "/altro"],
        }.Save();
        // PendingArgs is set before saving but is not written to the file, and loading gives it
        // back empty, so it lives only in memory.
        Assert.DoesNotContain("PendingArgs", File.ReadAllText(Local("config.json")));

        var back = AppConfig.Load();
        Assert.Equal(("/dati/kb", AiProvider.Ollama, "llama3", 9090, true, WebSearchProvider.DuckDuckGo),
            (back.DataDir, back.AiProvider, back.AiModel, back.CompanionPort, back.DarkTheme, back.WebSearch));
        Assert.Empty(back.PendingArgs);

        File.WriteAllText(Local("config.json"), "{ rotto");
        var broken = AppConfig.Load();
        // Unparseable JSON does not throw: Load returns the defaults, here no DataDir, port 8080
        // and model deepseek-v4-flash.
        Assert.Equal((null, 8080, "deepseek-v4-flash"), (broken.DataDir, broken.CompanionPort, broken.DeepSeekModel));
    }

    [Fact]
    public void First_start_imports_the_legacy_config_and_moves_model_cache_and_kb()
    {
        AppHome.Fresh();
        var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenreLix");
        KbFolder.Write(legacy, "config.json", "{\"DeepSeekModel\":\"deepseek-reasoner\",\"CompanionPort\":7000}");
        KbFolder.Write(legacy, "model/model.onnx", "onnx");
        KbFolder.Write(legacy, "index-cache.sqlite", "cache");
        KbFolder.Write(legacy, "kb/nota.md", "# Nota");

        var cfg = AppConfig.Load();
        // The legacy model name deepseek-reasoner is imported as deepseek-v4-pro for both
        // DeepSeekModel and AiModel, while the legacy port 7000 is kept.
        Assert.Equal(("deepseek-v4-pro", "deepseek-v4-pro", 7000), (cfg.DeepSeekModel, cfg.AiModel, cfg.CompanionPort));
        // The legacy kb folder stays where it is and becomes DataDir, while the model folder is
        // moved: it exists in the local folder and is gone from the legacy one.
        Assert.Equal(Path.Combine(legacy, "kb"), cfg.DataDir);
        Assert.Equal("onnx", File.ReadAllText(Local("model/model.onnx")));
        Assert.False(Directory.Exists(Path.Combine(legacy, "model")));
        Assert.Equal("cache", File.ReadAllText(Local("index-cache.sqlite")));
        File.Delete(Path.Combine(legacy, "config.json"));
        // With the legacy config deleted, the same values still load, which shows the import saved
        // them in the new local folder.
        var saved = AppConfig.Load();   // now from the new folder
        Assert.Equal((Path.Combine(legacy, "kb"), 7000), (saved.DataDir, saved.CompanionPort));
    }

    [Fact]
    public void Kb_and_model_folders_come_from_the_argument_then_the_config_then_the_local_folder()
    {
        AppHome.Fresh();
        var cfg = new AppConfig();
        // A flag with no value after it is skipped, so the default kb folder under LocalDir is
        // used.
        Assert.Equal(Local("kb"), AppConfig.ResolveKbDir(["--kb"], cfg));   // flag without value: ignored
        cfg.DataDir = "/dati";
        Assert.Equal("/dati", AppConfig.ResolveKbDir([], cfg));
        // The first flag wins: -k /altra is taken even though --kb /terza follows.
        Assert.Equal("/altra", AppConfig.ResolveKbDir(["-k", "/altra", "--kb", "/terza"], cfg));

        Assert.Null(AppConfig.ResolveModelPath([], cfg));
        KbFolder.Write(AppConfig.LocalDir, "model/sentencepiece.bpe.model", "x");
        Assert.Null(AppConfig.ResolveModelPath([], cfg));                    // the local folder needs model.onnx
        KbFolder.Write(AppConfig.LocalDir, "model/model.onnx", "x");
        cfg.ModelPath = "/non/esiste";
        // A configured ModelPath that does not exist falls back to the local model folder, now
        // that it holds model.onnx; an existing configured folder wins, and -m wins over both.
        Assert.Equal(Local("model"), AppConfig.ResolveModelPath([], cfg));
        cfg.ModelPath = KbFolder.Make();
        Assert.Equal(cfg.ModelPath, AppConfig.ResolveModelPath([], cfg));
        Assert.Equal("/m", AppConfig.ResolveModelPath(["-m", "/m"], cfg));
    }
}
