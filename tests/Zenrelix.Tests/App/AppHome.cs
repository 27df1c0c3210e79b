using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Zenrelix.App.Services;
using Zenrelix.Stubs.Model;

namespace Zenrelix.Tests.App;

/// <summary>
/// Tests that reach AppConfig.LocalDir (config, model, index cache) run one at a time, each in its own temp folder:
/// LocalApplicationData is XDG_DATA_HOME on Linux, read at every call.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppHome
{
    public const string Name = "LocalAppData";

    /// <summary>A fresh LocalApplicationData and a config whose model feed is a closed loopback port.</summary>
    public static AppConfig Fresh()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("zx-home").FullName);
        return new AppConfig { ModelFeedUrl = "http://127.0.0.1:9/" };
    }

    /// <summary>The loader and manager as App.OnStartup joins them.</summary>
    public static (KbLoader Loader, KbManager Manager) Services(AppConfig config)
    {
        var loader = new KbLoader(config, new ModelService(config));
        return (loader, new KbManager(loader));
    }
}

/// <summary>A model feed on a free 127.0.0.1 port: model-manifest.json, then the files by name, each whole
/// with its length (any Range header is ignored).</summary>
public sealed class ModelFeed : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly Dictionary<string, byte[]> _files = new();
    public string Url { get; }

    /// <summary>The stand-in model's two files with their SHA-256.</summary>
    public static (string Name, byte[] Bytes, string Sha)[] StubFiles() =>
        StubModel.Write(Directory.CreateTempSubdirectory("zx-stub").FullName).Select(p =>
        {
            var bytes = File.ReadAllBytes(p);
            return (Path.GetFileName(p), bytes, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        }).ToArray();

    public ModelFeed(params (string Name, byte[] Bytes, string Sha)[] files)
    {
        var port = Companion.DesktopServices.FreePort();
        Url = $"http://127.0.0.1:{port}/feed/";
        _http.Prefixes.Add(Url);
        _files["model-manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            modelId = "stub-e5",
            files = files.Select(f => new { name = f.Name, sha256 = f.Sha, size = f.Bytes.LongLength }),
        });
        foreach (var f in files) _files[f.Name] = f.Bytes;
        _http.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            var name = ctx.Request.Url!.AbsolutePath["/feed/".Length..];
            if (_files.TryGetValue(name, out var body))
            {
                ctx.Response.ContentLength64 = body.Length;
                if (ctx.Request.HttpMethod != "HEAD") await ctx.Response.OutputStream.WriteAsync(body);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose() => _http.Close();
}
