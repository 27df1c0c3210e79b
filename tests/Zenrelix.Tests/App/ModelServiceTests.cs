using Zenrelix.App.Services;

namespace Zenrelix.Tests.App;

[Collection(AppHome.Name)]
public class ModelServiceTests
{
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
        var bad = await Ensure(files[0], files[1] with { Sha = new string('0', 64) });
        Assert.Equal("Modello non scaricato (ricerca semantica disattivata): SHA-256 non corrisponde per sentencepiece.bpe.model.", bad.Status);
        Assert.Equal(["model.onnx"], Directory.GetFiles(bad.ModelDir).Select(Path.GetFileName));   // no .part, no state file

        var escape = await Ensure(files[0] with { Name = "../model.onnx" });
        Assert.Equal("Modello non scaricato (ricerca semantica disattivata): Nome file non valido nel manifest: ../model.onnx.", escape.Status);
        Assert.Empty(Directory.GetFiles(AppConfig.LocalDir, "*", SearchOption.AllDirectories));

        Assert.Equal("Manifest modello non disponibile.", (await Ensure()).Status);
    }
}
