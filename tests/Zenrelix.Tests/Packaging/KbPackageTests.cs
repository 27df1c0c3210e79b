/*
 * Tests the knowledge-base package lifecycle on temporary folders. A source folder is packed into
 * a zip with a manifest of paths and hashes, then validated, installed by KbStore into a data
 * folder, checked for integrity and uninstalled. Both full packages and deltas are covered. A
 * delta carries changed files plus removals, and installs only on top of the version it names as
 * its base. The private Package helper writes zips by hand, so tests can ship manifests or entries
 * the builders would not produce, such as paths that climb out of the root.
 */
using System.IO.Compression;
using System.Text.Json;
using Zenrelix.Engine.Ingestion;
using Zenrelix.Engine.Search;
using Zenrelix.Packaging;

namespace Zenrelix.Tests.Packaging;

public class KbPackageTests
{
    /// <summary>
    /// Fixed timestamp passed to each package built here, so manifests do not depend on the clock.
    /// </summary>
    private const string Now = "2026-01-01T00:00:00Z";

    [Fact]
    public void Folder_becomes_a_package_that_installs_reports_integrity_and_uninstalls()
    {
        // The source holds two notes, an image and a dot-prefixed settings folder; the manifest
        // assertion shows that the dot folder is not packaged.
        var src = KbFolder.Make(
            ("HOME.md", "# Benvenuto\n\nVedi [[Caldaia]].\n"),
            ("impianti/Caldaia.md", "---\ntitle: Caldaia\n---\nTesto.\n"),
            ("impianti/schema.png", "png"),
            (".obsidian/app.json", "{}"));
        // The package goes into a separate empty temp folder, so it is not inside the source being
        // packed.
        var pkg = Path.Combine(KbFolder.Make(), "demo.khkbpkg");
        // The embedding callback returns each document's body as search text and a single chunk
        // with the fixed vector [1, 0], so no model is needed.
        var built = FolderKbBuilder.Build(src, pkg, "kb-demo", "Demo", 1, Now,
            d => new CachedDoc(d.Body, [new CachedChunk(d.Title, d.Body, 0, [1f, 0f])]));

        Assert.Equal(["HOME.md", "impianti/Caldaia.md", "impianti/schema.png"], built.Manifest.Files.Select(f => f.Path));
        Assert.Equal(2, built.EmbeddingCount);   // le immagini non si embeddano
        // Building must not rewrite the source note; front matter appears only in the installed
        // copy checked further down.
        Assert.Equal("# Benvenuto\n\nVedi [[Caldaia]].\n", File.ReadAllText(Path.Combine(src, "HOME.md")));
        Assert.True(KbPackage.Validate(pkg).Ok);

        var data = KbFolder.Make();
        var result = KbStore.Install(pkg, data);
        // Replaced is false because no earlier version of kb-demo was installed in this data
        // folder.
        Assert.False(result.Replaced);
        var home = Path.Combine(data, "kb-demo", "HOME.md");
        // Install gives a note that had no front matter a title taken from its first heading and a
        // default type.
        Assert.StartsWith("---\ntitle: Benvenuto\ntipo: nota\n---\n", File.ReadAllText(home));
        // Embeddings live in a shared index folder next to the package folder, keyed by the
        // manifest hash of the file and the cache model; the FTS text read back is the body the
        // callback returned.
        var vec = EmbeddingsSidecar.TryRead(Path.Combine(data, KbPackage.IndexDirName),
            built.Manifest.Files[0].Sha256, DocIndexer.CacheModel);
        Assert.Contains("Vedi [[Caldaia]]", vec?.FtsText);

        var clean = KbStore.Integrity(data);
        // Right after install: version 1 with no modified, missing or local files.
        Assert.Equal((1, 0, 0, 0), (clean.PackageVersion, clean.Modified.Count, clean.Missing.Count, clean.Local.Count));

        // Three kinds of drift: an edited package file, a deleted one and a note outside any
        // package. Paths come back relative to the data folder, with forward slashes.
        KbFolder.Write(data, "kb-demo/HOME.md", "modificata");
        File.Delete(Path.Combine(data, "kb-demo", "impianti", "Caldaia.md"));
        KbFolder.Write(data, "mia.md", "nota locale");
        var dirty = KbStore.Integrity(data);
        Assert.Equal(["kb-demo/HOME.md"], dirty.Modified);
        Assert.Equal(["kb-demo/impianti/Caldaia.md"], dirty.Missing);
        Assert.Equal(["mia.md"], dirty.Local);

        // Uninstall deletes only the package files still present, reports the deleted one as
        // missing and keeps the local note; the package folder, the index folder and the state
        // entry all go.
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
        // Builds a real full package, then replaces the content of files/a.md inside the zip while
        // the manifest keeps the old hash.
        KbPackage.CreateFull(KbFolder.Make(("a.md", "uno")), pkg, "kb", "KB", 1, Now);
        using (var zip = ZipFile.Open(pkg, ZipArchiveMode.Update))
        {
            // Deleting and then recreating the entry gives files/a.md new bytes under the same
            // name.
            zip.GetEntry("files/a.md")!.Delete();
            using var w = new StreamWriter(zip.CreateEntry("files/a.md").Open());
            w.Write("due");
        }

        // Validation names the file whose bytes no longer match the manifest hash, by its path
        // without the files/ prefix.
        Assert.Equal(["Hash non valido: a.md"], KbPackage.Validate(pkg).Errors);
        var data = KbFolder.Make();
        Assert.Throws<InvalidOperationException>(() => KbStore.Install(pkg, data));
        // A refused install leaves the data folder empty, with no partial files and no state
        // written.
        Assert.Empty(Directory.EnumerateFileSystemEntries(data));
    }

    [Fact]
    public void Delta_applies_only_on_its_base_version()
    {
        var src = KbFolder.Make(("a.md", "uno"), ("b.md", "bi"));
        var dir = KbFolder.Make();
        var full = KbPackage.CreateFull(src, Path.Combine(dir, "v1.khkbpkg"), "kb", "KB", 1, Now);
        // Version 2 of the source: a.md changed, b.md deleted and c.md added.
        KbFolder.Write(src, "a.md", "uno bis");
        File.Delete(Path.Combine(src, "b.md"));
        KbFolder.Write(src, "c.md", "uno bis");   // stesso contenuto di a.md, stesso sidecar
        // The delta is diffed against the v1 manifest that CreateFull returned; the embeddings
        // dictionary maps a content hash to sidecar bytes.
        var delta = KbPackage.CreateDelta(src, Path.Combine(dir, "v2.khkbpkg"), full, 2, Now,
            new Dictionary<string, byte[]> { [KbPackage.Sha256(Path.Combine(src, "a.md"))] = [1] });
        // Only changed or new files travel in the delta; the deleted one is listed as a removal.
        Assert.Equal(["a.md", "c.md"], delta.Files.Select(f => f.Path));
        Assert.Equal(["b.md"], delta.Removals);

        var data = KbFolder.Make();
        Assert.Throws<InvalidOperationException>(() => KbStore.Install(Path.Combine(dir, "v2.khkbpkg"), data)); // nessuna base
        // Installing the full package first gives the delta its base.
        KbStore.Install(Path.Combine(dir, "v1.khkbpkg"), data);
        var r = KbStore.Install(Path.Combine(dir, "v2.khkbpkg"), data);
        // Replaced is true because version 1 was already there; the installed file list is base
        // plus delta minus removals, under the kb id folder.
        Assert.Equal((2, true), (r.Package.Version, r.Replaced));
        Assert.Equal(["kb/a.md", "kb/c.md"], r.Package.Files.Select(f => f.Path));
        Assert.Equal("uno bis", File.ReadAllText(Path.Combine(data, "kb", "a.md")));
        Assert.False(File.Exists(Path.Combine(data, "kb", "b.md")));

        // Lo stesso delta di nuovo: la base è la 1, installata è la 2.
        var ex = Assert.Throws<InvalidOperationException>(() => KbStore.Install(Path.Combine(dir, "v2.khkbpkg"), data));
        Assert.Contains("richiede la versione 1 ma è installata la 2", ex.Message);
        // The refused reinstall leaves the recorded version at 2.
        Assert.Equal(2, KbStore.ReadState(data).Packages.Single().Version);
    }

    [Fact]
    public void Entry_leaving_the_install_root_is_refused()
    {
        var dir = KbFolder.Make();
        // Hand-written package whose only entry climbs two levels above the folder it is installed
        // into.
        var pkg = Package(dir, "slip.khkbpkg", "full", 1, [], ("../../evil.md", "x"));
        var data = Path.Combine(dir, "data");

        // Validate still accepts it because the hash matches; the path is only checked when the
        // package is installed or applied.
        Assert.True(KbPackage.Validate(pkg).Ok);
        var ex = Assert.Throws<InvalidOperationException>(() => KbStore.Install(pkg, data));
        Assert.Contains("Percorso non valido", ex.Message);
        // ApplyFull refuses it too. The target dir/a/b is nested so that ../../evil.md would land
        // on dir/evil.md, which the next line checks.
        Assert.Throws<InvalidOperationException>(() => KbPackage.ApplyFull(pkg, Path.Combine(dir, "a", "b")));
        Assert.False(File.Exists(Path.Combine(dir, "evil.md")));
    }

    [Fact]
    public void Apply_keeps_local_files_and_deletes_only_inside_the_package_folder()
    {
        // store/fuori.md sits one level above store/kb, the folder KbStore installs into, which is
        // where the removal ../fuori.md points.
        var dir = KbFolder.Make(("fuori.md", "x"), ("store/fuori.md", "x"));
        var v1 = Package(dir, "v1.khkbpkg", "full", 1, [], ("a.md", "uno"));
        using (var zip = ZipFile.Open(v1, ZipArchiveMode.Update))   // voce non elencata nel manifest
        using (var w = new StreamWriter(zip.CreateEntry("files/extra.md").Open())) w.Write("x");
        var v2 = Package(dir, "v2.khkbpkg", "delta", 2, ["a.md"], ("a.md", "uno bis"));
        // A delta that only removes ../fuori.md, a path outside the package folder.
        var slip = Package(dir, "slip.khkbpkg", "delta", 2, ["../fuori.md"]);

        // Stato installato illeggibile: non è un primo aggiornamento, la nota locale resta.
        var store = Path.Combine(dir, "store");
        var data = KbFolder.Make(("mia.md", "nota locale"), (KbPackage.StateFileName, "{"));
        // Keeps the state returned by ApplyFull as the base for the later ApplyDelta calls.
        var full = KbPackage.ApplyFull(v1, data).State;
        // The same v1 also goes through KbStore, which installs it under store/kb.
        KbStore.Install(v1, store);
        Assert.True(File.Exists(Path.Combine(data, "mia.md")));
        // The extra.md entry missing from the manifest is extracted by neither path.
        Assert.False(File.Exists(Path.Combine(data, "extra.md")) || File.Exists(Path.Combine(store, "kb", "extra.md")));

        // Both the direct apply and the store install refuse the outside removal, and both
        // fuori.md files survive.
        Assert.Throws<InvalidOperationException>(() => KbPackage.ApplyDelta(slip, data, full));
        Assert.Throws<InvalidOperationException>(() => KbStore.Install(slip, store));
        Assert.True(File.Exists(Path.Combine(dir, "fuori.md")) && File.Exists(Path.Combine(store, "fuori.md")));

        // Rimosso e spedito di nuovo: resta la nuova versione, come nello stato.
        KbPackage.ApplyDelta(v2, data, full);
        KbStore.Install(v2, store);
        Assert.Equal("uno bis", File.ReadAllText(Path.Combine(data, "a.md")));
        Assert.Equal("uno bis", File.ReadAllText(Path.Combine(store, "kb", "a.md")));
    }

    /// <summary>Package scritto a mano: manifest (kbId "kb") e le voci <c>files/</c> date.</summary>
    private static string Package(string dir, string name, string type, int version, string[] removals, params (string Path, string Text)[] files)
    {
        var pkg = Path.Combine(dir, name);
        // Hashes each text as UTF-8 SHA-256 in lower-case hex. The size recorded is the string
        // length, which equals the byte count only for ASCII texts like the ones used here.
        var entries = files.Select(f => new KbFileEntry(f.Path,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(f.Text))).ToLowerInvariant(), f.Text.Length)).ToList();
        using var zip = ZipFile.Open(pkg, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry(KbPackage.ManifestName).Open()))
            w.Write(JsonSerializer.Serialize(new KbManifest(1, "kb", "KB", type, version, version - 1, Now, entries, removals),
                new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        foreach (var (path, text) in files)
            using (var w = new StreamWriter(zip.CreateEntry(KbPackage.FilesPrefix + path).Open())) w.Write(text);
        return pkg;
    }
}
