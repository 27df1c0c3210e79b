// Stand-in for the model feed at ModelFeedUrl (ModelService): GET /model/model-manifest.json (modelId; files
// with name, sha256, size) and GET /model/{name}. The files are the stand-in embedding model, written at start
// into a temporary folder by the stand-in model writer (stubs/Zenrelix.Stubs.Model).
using System.Security.Cryptography;

namespace Zenrelix.Stubs.Server;

public static class ModelFeed
{
    public static void Map(WebApplication app)
    {
        var dir = Path.Combine(Path.GetTempPath(), "zenrelix-stub-model-" + Environment.ProcessId);
        var files = Zenrelix.Stubs.Model.StubModel.Write(dir).Select(f => new
        {
            name = Path.GetFileName(f),
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant(),
            size = new FileInfo(f).Length,
        }).ToList();
        app.MapGet("/model/model-manifest.json", () => Results.Json(new { modelId = "stand-in-e5-small", files }));
        app.MapGet("/model/{name}", (string name) => files.Any(f => f.name == name)
            ? Results.File(Path.Combine(dir, name), "application/octet-stream") : Results.NotFound());
        app.Lifetime.ApplicationStopped.Register(() => Directory.Delete(dir, true));
    }
}
