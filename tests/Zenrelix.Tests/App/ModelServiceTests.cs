/*
 * Checks ModelService.EnsureModelAsync against a local feed serving a chosen manifest. It also
 * checks the app's ranged downloader against a server that answers every request with the whole
 * file.
 */
using Zenrelix.App.Services;

namespace Zenrelix.Tests.App;

[Collection(AppHome.Name)]
public class ModelServiceTests
{
    /// <summary>
    /// The feed is disposed when the helper returns, after the download attempt has finished.
    /// </summary>
    private static async Task<ModelService> Ensure(params (string Name, byte[] Bytes, string Sha)[] files)
    {
        var config = AppHome.Fresh();
        using var feed = new ModelFeed(files);
        config.ModelFeedUrl = feed.Url;
        var model = new ModelService(config);
        await model.EnsureModelAsync();
        Assert.False(model.IsDownloading);
        return model;
    }

    [Fact]
    public async Task A_wrong_hash_a_name_outside_the_model_folder_or_no_manifest_leaves_no_model()
    {
        var files = ModelFeed.StubFiles();
        // The second file's hash does not match its bytes, so the status names that file.
        var bad = await Ensure(files[0], files[1] with { Sha = new string('0', 64) });
        Assert.Equal("Modello non scaricato (ricerca semantica disattivata): SHA-256 non corrisponde per sentencepiece.bpe.model.", bad.Status);
        Assert.Equal(["model.onnx"], Directory.GetFiles(bad.ModelDir).Select(Path.GetFileName));   // no .part, no state file

        // A file name climbing out of the model folder is refused before anything is written in
        // LocalApplicationData.
        var escape = await Ensure(files[0] with { Name = "../model.onnx" });
        Assert.Equal("Modello non scaricato (ricerca semantica disattivata): Nome file non valido nel manifest: ../model.onnx.", escape.Status);
        Assert.Empty(Directory.GetFiles(AppConfig.LocalDir, "*", SearchOption.AllDirectories));

        // A manifest listing no files reads as no manifest.
        Assert.Equal("Manifest modello non disponibile.", (await Ensure()).Status);
    }

    [Fact]
    public async Task An_update_from_a_server_that_ignores_ranges_is_the_file_once()
    {
        var bytes = new byte[11 * 1024 * 1024];   // past the one-GET threshold of 10 MB
        Random.Shared.NextBytes(bytes);
        using var feed = new ModelFeed(("app-full.nupkg", bytes, ""));
        // The downloader is an internal type, so it is created by reflection from the app
        // assembly.
        var downloader = (Velopack.Sources.IFileDownloader)Activator.CreateInstance(
            typeof(UpdateService).Assembly.GetType("Zenrelix.App.Services.RangedFileDownloader")!, nonPublic: true)!;
        var target = Path.Combine(KbFolder.Make(), "app-full.nupkg");
        await downloader.DownloadFile(feed.Url + "app-full.nupkg", target, _ => { }, null, 30, CancellationToken.None);
        // Equal bytes show the whole-file reply was written once and matches the source exactly.
        Assert.Equal(bytes, File.ReadAllBytes(target));
    }
}
