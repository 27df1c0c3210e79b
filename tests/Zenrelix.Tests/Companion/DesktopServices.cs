using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zenrelix.App;
using Zenrelix.App.Services;
using Zenrelix.Stubs.Model;

namespace Zenrelix.Tests.Companion;

/// <summary>
/// Tests that run the desktop services as App.OnStartup joins them. %LOCALAPPDATA% (XDG_DATA_HOME on Linux) is
/// the process's, so these run alone, one after the other, with it pointed at a temp folder.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DesktopCollection : ICollectionFixture<DesktopHome>
{
    public const string Name = "desktop-services";
}

/// <summary>The app's LocalDir in a temp folder, with the stand-in model where ModelService looks for it.</summary>
public sealed class DesktopHome : IDisposable
{
    // LOCALAPPDATA also keeps the companion's ASP.NET Core data-protection keys in the temp folder.
    private static readonly string[] Vars = ["XDG_DATA_HOME", "LOCALAPPDATA"];
    private readonly string?[] _old = Vars.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly string _root = Directory.CreateTempSubdirectory("zx-home").FullName;

    public DesktopHome()
    {
        foreach (var v in Vars) Environment.SetEnvironmentVariable(v, _root);
        StubModel.Write(Path.Combine(AppConfig.LocalDir, "model"));
        // As App's constructor does before anything else (UpdateService needs it).
        Velopack.VelopackApp.Build().Run();
    }

    public void Dispose()
    {
        for (var i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], _old[i]);
        try { Directory.Delete(_root, true); } catch { }
    }
}

internal static class DesktopServices
{
    /// <summary>The app's services as App.OnStartup registers them (AppServices), the KB read from <paramref name="kbDir"/>.</summary>
    public static IServiceCollection AddDesktop(this IServiceCollection s, string kbDir)
    {
        // The companion on loopback only (the settings' "LAN" box off).
        var config = new AppConfig { CompanionBindAll = false, ModelFeedUrl = "http://127.0.0.1:9/", PendingArgs = ["--kb", kbDir] };
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        var hosting = builder.Services.Count;
        AppServices.Add(builder, config);
        foreach (var d in builder.Services.Skip(hosting)) s.Add(d);
        return s;
    }

    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        try { return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    /// <summary>A KB of two linked notes, a PNG (bytes 0..99) and a file the companion must not serve.</summary>
    public static string MakeKb()
    {
        var dir = KbFolder.Make(
            ("caldaia.md", "---\ntitle: Manutenzione caldaia\narea: impianti\n---\n# Manutenzione caldaia\n\nPressione sotto 3 bar; vedi [[giardino]]."),
            ("giardino.md", "# Cura del giardino\n\nIl prato va annaffiato ogni sera."),
            ("secret.txt", "non servire"));
        File.WriteAllBytes(Path.Combine(dir, "foto.png"), Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
        return dir;
    }
}
