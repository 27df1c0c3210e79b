/*
 * Walks one data folder through the KbManager operations in order: install a package, add loose
 * files, reindex, rebuild the manuals index, move the folder and uninstall. The loader's slugs are
 * checked after each step. Package builds a full package from a temp folder, with the name
 * Impianti and version 1.
 */
using Zenrelix.App.Services;
using Zenrelix.Engine.Content;
using Zenrelix.Packaging;

namespace Zenrelix.Tests.App;

[Collection(AppHome.Name)]
public class KbManagerTests
{
    internal static string Package(string kbId, params (string Rel, string Text)[] files)
    {
        var pkg = Path.Combine(KbFolder.Make(), kbId + ".khkbpkg");
        KbPackage.CreateFull(KbFolder.Make(files), pkg, kbId, "Impianti", 1, "2026-01-01T00:00:00Z");
        return pkg;
    }

    private static string[] Slugs(KbLoader loader) => loader.Kb!.Documents.Select(d => d.Slug).Order().ToArray();

    [Fact]
    public async Task Package_import_add_files_reindex_manuals_index_move_and_uninstall()
    {
        var config = AppHome.Fresh();
        var data = config.DataDir = KbFolder.Make();
        var (loader, kb) = AppHome.Services(config);
        var pkg = Package("impianti", ("HOME.md", "# Impianti\n"), ("manuali/guida-caldaia.pdf", "%PDF-1.4"));

        Assert.Equal("Installato «Impianti» v1 (2 file).", await kb.ImportPackageAsync(pkg));
        Assert.Equal(KbStatus.Ready, loader.Status);
        // Package files load under the package id; a Markdown slug drops .md, while a PDF keeps
        // its extension.
        Assert.Equal(["impianti/HOME", "impianti/manuali/guida-caldaia.pdf"], Slugs(loader));

        var loose = KbFolder.Make(("mia.md", "# Mia\n"), ("HOME.md", "# Altra home\n"));
        // Of the two files only mia.md is copied; HOME.md is skipped as a read-only package file,
        // as the message says.
        Assert.Equal("Aggiunti 1 file e reindicizzati. Saltati 1 (file del package, sola lettura).",
            await kb.AddFilesAsync([Path.Combine(loose, "mia.md"), Path.Combine(loose, "HOME.md")]));
        Assert.Contains("mia", Slugs(loader));

        KbFolder.Write(data, "appunti/nuovo.md", "# Nuovo\n");
        await kb.ReindexAsync();
        Assert.Contains("appunti/nuovo", Slugs(loader));

        Assert.Equal("Indice manuali rigenerato (1 manuali).", await kb.RegenerateManualsIndexAsync());
        Assert.Contains("(../impianti/manuali/guida-caldaia.pdf)", File.ReadAllText(Path.Combine(data, "manuali", "INDICE.md")));
        // [..^3] strips the three characters of .md to give the index's slug.
        Assert.Contains(ManualsIndex.RelativePath[..^3], Slugs(loader));
        // Integrity lists the local files, not the package ones.
        Assert.Equal(["appunti/nuovo.md", "manuali/INDICE.md", "mia.md"], kb.Integrity().Local);

        // Impostazioni → cambia cartella, con spostamento dei dati (come Settings.ChangeDataDir).
        var moved = Path.Combine(KbFolder.Make(), "kb");
        // After moving the data, pointing DataDir at the new folder and reindexing, the KB is read
        // from there. The package record comes along, and the old folder is left empty.
        KbStore.MoveData(kb.DataDir, moved);
        config.DataDir = moved;
        await kb.ReindexAsync();
        Assert.Equal(moved, loader.Kb!.KbPath);
        Assert.Equal("impianti", Assert.Single(kb.InstalledPackages).KbId);
        Assert.Empty(Directory.EnumerateFileSystemEntries(data));

        Assert.Equal("Package disinstallato (2 file rimossi). 3 file locali preservati.", await kb.UninstallAsync("impianti"));
        Assert.Empty(kb.InstalledPackages);
        Assert.Equal(["appunti/nuovo", "manuali/INDICE", "mia"], Slugs(loader));
        loader.Dispose();
    }
}
