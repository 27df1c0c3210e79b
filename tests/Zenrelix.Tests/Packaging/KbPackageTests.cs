using System.IO.Compression;
using System.Text.Json;
using Zenrelix.Engine.Ingestion;
using Zenrelix.Engine.Search;
using Zenrelix.Packaging;

namespace Zenrelix.Tests.Packaging;

public class KbPackageTests
{
    private const string Now = "2026-01-01T00:00:00Z";

    [Fact]
    public void Folder_becomes_a_package_that_installs_reports_integrity_and_uninstalls()
    {
        var src = KbFolder.Make(
            ("HOME.md", "# Benvenuto\n\nVedi [[Caldaia]].\n"),
            ("impianti/Caldaia.md", "---\ntitle: Caldaia\n---\nTesto.\n"),
            ("impianti/schema.png", "png"),
            (".obsidian/app.json", "{}"));
        var pkg = Path.Combine(KbFolder.Make(), "demo.khkbpkg");
        var built = FolderKbBuilder.Build(src, pkg, "kb-demo", "Demo", 1, Now,
            d => new CachedDoc(d.Body, [new CachedChunk(d.Title, d.Body, 0, [1f, 0f])]));

        Assert.Equal(["HOME.md", "impianti/Caldaia.md", "impianti/schema.png"], built.Manifest.Files.Select(f => f.Path));
        Assert.Equal(2, built.EmbeddingCount);   // le immagini non si embeddano
        Assert.Equal("# Benvenuto\n\nVedi [[Caldaia]].\n", File.ReadAllText(Path.Combine(src, "HOME.md")));
        Assert.True(KbPackage.Validate(pkg).Ok);

        var data = KbFolder.Make();
        var result = KbStore.Install(pkg, data);
        Assert.False(result.Replaced);
        var home = Path.Combine(data, "kb-demo", "HOME.md");
        Assert.StartsWith("---\ntitle: Benvenuto\ntipo: nota\n---\n", File.ReadAllText(home));
        var vec = EmbeddingsSidecar.TryRead(Path.Combine(data, KbPackage.IndexDirName),
            built.Manifest.Files[0].Sha256, DocIndexer.CacheModel);
        Assert.Contains("Vedi [[Caldaia]]", vec?.FtsText);

        var clean = KbStore.Integrity(data);
        Assert.Equal((1, 0, 0, 0), (clean.PackageVersion, clean.Modified.Count, clean.Missing.Count, clean.Local.Count));

        KbFolder.Write(data, "kb-demo/HOME.md", "modificata");
        File.Delete(Path.Combine(data, "kb-demo", "impianti", "Caldaia.md"));
        KbFolder.Write(data, "mia.md", "nota locale");
        var dirty = KbStore.Integrity(data);
        Assert.Equal(["kb-demo/HOME.md"], dirty.Modified);
        Assert.Equal(["kb-demo/impianti/Caldaia.md"], dirty.Missing);
        Assert.Equal(["mia.md"], dirty.Local);

        var gone = KbStore.Uninstall(data, "kb-demo");
        Assert.Equal(["kb-demo/HOME.md", "kb-demo/impianti/schema.png"], gone.Removed);
        Assert.Equal(["kb-demo/impianti/Caldaia.md"], gone.Missing);
        Assert.Equal(["mia.md"], gone.PreservedLocal);
        Assert.False(Directory.Exists(Path.Combine(data, "kb-demo")));
        Assert.False(Directory.Exists(Path.Combine(data, KbPackage.IndexDirName)));
        Assert.Empty(KbStore.ReadState(data).Packages);
    }

    [Fact]
    public void Tampered_package_is_refused()
    {
        var pkg = Path.Combine(KbFolder.Make(), "kb.khkbpkg");
        KbPackage.CreateFull(KbFolder.Make(("a.md", "uno")), pkg, "kb", "KB", 1, Now);
        using (var zip = ZipFile.Open(pkg, ZipArchiveMode.Update))
        {
            zip.GetEntry("files/a.md")!.Delete();
            using var w = new StreamWriter(zip.CreateEntry("files/a.md").Open());
            w.Write("due");
        }

        Assert.Equal(["Hash non valido: a.md"], KbPackage.Validate(pkg).Errors);
        var data = KbFolder.Make();
        Assert.Throws<InvalidOperationException>(() => KbStore.Install(pkg, data));
        Assert.Empty(Directory.EnumerateFileSystemEntries(data));
    }

    [Fact]
    public void Delta_applies_only_on_its_base_version()
    {
        var src = KbFolder.Make(("a.md", "uno"), ("b.md", "bi"));
        var dir = KbFolder.Make();
        var full = KbPackage.CreateFull(src, Path.Combine(dir, "v1.khkbpkg"), "kb", "KB", 1, Now);
        KbFolder.Write(src, "a.md", "uno bis");
        File.Delete(Path.Combine(src, "b.md"));
        KbFolder.Write(src, "c.md", "ci");
        var delta = KbPackage.CreateDelta(src, Path.Combine(dir, "v2.khkbpkg"), full, 2, Now);
        Assert.Equal(["a.md", "c.md"], delta.Files.Select(f => f.Path));
        Assert.Equal(["b.md"], delta.Removals);

        var data = KbFolder.Make();
        Assert.Throws<InvalidOperationException>(() => KbStore.Install(Path.Combine(dir, "v2.khkbpkg"), data)); // nessuna base
        KbStore.Install(Path.Combine(dir, "v1.khkbpkg"), data);
        var r = KbStore.Install(Path.Combine(dir, "v2.khkbpkg"), data);
        Assert.Equal((2, true), (r.Package.Version, r.Replaced));
        Assert.Equal(["kb/a.md", "kb/c.md"], r.Package.Files.Select(f => f.Path));
        Assert.Equal("uno bis", File.ReadAllText(Path.Combine(data, "kb", "a.md")));
        Assert.False(File.Exists(Path.Combine(data, "kb", "b.md")));

        // Lo stesso delta di nuovo: la base è la 1, installata è la 2.
        var ex = Assert.Throws<InvalidOperationException>(() => KbStore.Install(Path.Combine(dir, "v2.khkbpkg"), data));
        Assert.Contains("richiede la versione 1 ma è installata la 2", ex.Message);
        Assert.Equal(2, KbStore.ReadState(data).Packages.Single().Version);
    }

    [Fact]
    public void Entry_leaving_the_install_root_is_refused()
    {
        var dir = KbFolder.Make();
        var pkg = Path.Combine(dir, "slip.khkbpkg");
        var data = Path.Combine(dir, "data");
        using (var zip = ZipFile.Open(pkg, ZipArchiveMode.Create))
        {
            var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("x"u8)).ToLowerInvariant();
            var manifest = new KbManifest(1, "kb", "KB", "full", 1, 0, Now, [new KbFileEntry("../../evil.md", sha, 1)], []);
            using (var w = new StreamWriter(zip.CreateEntry(KbPackage.ManifestName).Open()))
                w.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            using (var w = new StreamWriter(zip.CreateEntry("files/../../evil.md").Open())) w.Write("x");
        }

        Assert.True(KbPackage.Validate(pkg).Ok);
        var ex = Assert.Throws<InvalidOperationException>(() => KbStore.Install(pkg, data));
        Assert.Contains("Percorso non valido", ex.Message);
        Assert.False(File.Exists(Path.Combine(dir, "evil.md")));
    }
}
