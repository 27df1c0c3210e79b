/*
 * Runs KbLoader.ReloadAsync end to end. With a `--kb` argument it first downloads the model from a
 * local feed, then loads the folder with semantic search and chat. With a data folder that cannot
 * be used, the load ends in Failed.
 */
using Zenrelix.App.Services;
using Zenrelix.Engine.Search;

namespace Zenrelix.Tests.App;

[Collection(AppHome.Name)]
public class KbLoadTests
{
    [Fact]
    public async Task Kb_from_the_kb_argument_loads_after_the_model_download_with_semantic_search_and_chat()
    {
        var config = AppHome.Fresh();
        using var feed = new ModelFeed(ModelFeed.StubFiles());
        config.ModelFeedUrl = feed.Url;
        var kb = KbFolder.Make(
            ("caldaia.md", "# Manutenzione caldaia\n\nPulizia del bruciatore e controllo della pressione ogni anno.\n"),
            ("giardino/prato.md", "# Prato\n\nIl prato va annaffiato la sera; vedi [[caldaia]].\n"));
        config.PendingArgs = ["--kb", kb];
        var (loader, _) = AppHome.Services(config);
        var seen = new List<KbStatus>();
        // Only status changes are recorded, under a lock, so repeated Changed events for one
        // status count once.
        loader.Changed += () => { lock (seen) if (seen.LastOrDefault() != loader.Status) seen.Add(loader.Status); };

        await loader.ReloadAsync();

        Assert.Equal([KbStatus.DownloadingModel, KbStatus.Loading, KbStatus.Ready], seen);
        var ctx = loader.Kb!;
        Assert.Equal(kb, ctx.KbPath);
        Assert.Equal(["caldaia", "giardino/prato"], ctx.Documents.Select(d => d.Slug).Order());
        Assert.True(ctx.SemanticAvailable);
        Assert.NotNull(ctx.Chat);
        Assert.Equal("caldaia", ctx.Search.Search("pulizia bruciatore", SearchMode.Semantic, 5, false)[0].Slug);
        Assert.Contains("caldaia", ctx.RenderNote("giardino/prato")!.Value.Html);
        // A successful load leaves the index cache and a saved config with the KB and model paths
        // in LocalApplicationData.
        Assert.True(File.Exists(Path.Combine(AppConfig.LocalDir, "index-cache.sqlite")));
        var saved = AppConfig.Load();
        Assert.Equal((kb, Path.Combine(AppConfig.LocalDir, "model")), (saved.KbPath, saved.ModelPath));

        // A folder with no notes gives NeedsPackage and clears the previous KB.
        config.PendingArgs = ["--kb", KbFolder.Make()];
        await loader.ReloadAsync();
        Assert.Equal(KbStatus.NeedsPackage, loader.Status);
        Assert.Null(loader.Kb);
        loader.Dispose();
    }

    [Fact]
    public async Task A_load_that_fails_reports_the_cause_and_the_default_folder_is_the_local_kb()
    {
        var config = AppHome.Fresh();
        var (loader, _) = AppHome.Services(config);
        Assert.Equal(Path.Combine(AppConfig.LocalDir, "kb"), loader.DataDir);
        // The data folder is set beneath a plain file, so it cannot exist and the load fails.
        config.DataDir = Path.Combine(KbFolder.Make(("file", "x")), "file");

        await loader.ReloadAsync();
        Assert.Equal(KbStatus.Failed, loader.Status);
        Assert.NotNull(loader.Error);
        Assert.Null(loader.Kb);
        // Fresh points the feed at closed port 9, so the model manifest is never fetched.
        Assert.Equal("Manifest modello non disponibile.", loader.Model.Status);
    }
}
