/*
 * Covers local notes written beside installed package notes. Drafts are saved through
 * DesktopNoteDraftService behind an EditLock, and KbManager saves and updates notes directly.
 * Local notes are exported to a package and deleted through LocalKbBackend. The second test checks
 * that titles and areas are cleaned, so every note lands inside the data folder under a name not
 * yet taken.
 */
using Zenrelix.App.Services;
using Zenrelix.Packaging;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;

namespace Zenrelix.Tests.App;

[Collection(AppHome.Name)]
public class LocalNotesTests
{
    [Fact]
    public async Task Local_note_is_saved_updated_exported_and_deleted_while_package_notes_stay()
    {
        var config = AppHome.Fresh();
        var data = config.DataDir = KbFolder.Make();
        var (loader, kb) = AppHome.Services(config);
        await kb.ImportPackageAsync(KbManagerTests.Package("impianti", ("caldaia.md", "# Caldaia\n")));
        var backend = new LocalKbBackend(loader, kb);
        var editLock = new EditLock(new AppConfigEditPasswordStore(config));
        var drafts = new DesktopNoteDraftService(editLock, kb);
        // Saving stays off until the edit password is set.
        Assert.False(drafts.CanSave);
        editLock.SetPassword("segreta");
        Assert.True(drafts.CanSave);

        // The fenced markdown block's front matter supplies the title and area, which become the
        // folder and the slugged file name.
        var draft = drafts.Detect("Ecco:\n```markdown\n---\ntitle: Pompa guasti\narea: idrico\n---\nControlla il filtro.\n```")!;
        Assert.Equal("Salvato: idrico/pompa-guasti.md", await drafts.SaveAsync(draft));
        Assert.True((await backend.GetNoteSourceAsync("idrico/pompa-guasti"))!.IsLocal);

        draft.Body = "Controlla filtro e pressione.";
        // Marked local, the existing file is rewritten in place rather than saved under a new
        // name.
        Assert.Equal("Aggiornato: idrico/pompa-guasti.md", await drafts.SaveAsync(draft, "idrico/pompa-guasti", existingIsLocal: true));
        Assert.Equal("---\ntitle: Pompa guasti\narea: idrico\n---\n\nControlla filtro e pressione.\n",
            File.ReadAllText(Path.Combine(data, "idrico", "pompa-guasti.md")));
        // A draft over a package note is saved as a new local note at the root. A second such save
        // becomes caldaia-2.md, and the package file stays as installed.
        Assert.Equal("Salvato: caldaia.md",
            await drafts.SaveAsync(new NoteDraft { Title = "Caldaia", Body = "Mia versione" }, "impianti/caldaia", existingIsLocal: false));
        Assert.Equal("Salvato: caldaia-2.md", await kb.UpdateNoteAsync("impianti/caldaia", "Caldaia", null, null, "Altra versione"));
        Assert.Equal("# Caldaia\n", File.ReadAllText(Path.Combine(data, "impianti", "caldaia.md")));

        var pkg = Path.Combine(KbFolder.Make(), "mie.khkbpkg");
        Assert.Equal("Esportate 3 note in «mie.khkbpkg».", await kb.ExportLocalNotesAsync(pkg, "Note Ufficio"));
        var manifest = KbPackage.ReadManifest(pkg)!;
        // The export's kb id is the given name slugged, and only the three local notes go in.
        Assert.Equal(("note-ufficio", "Note Ufficio"), (manifest.KbId, manifest.KbName));
        Assert.Equal(["caldaia-2.md", "caldaia.md", "idrico/pompa-guasti.md"], manifest.Files.Select(f => f.Path).Order());

        // Package notes cannot be deleted; deleting the last note in idrico also removes the
        // emptied folder.
        Assert.False(await backend.DeleteNoteAsync("impianti/caldaia"));
        Assert.True(File.Exists(Path.Combine(data, "impianti", "caldaia.md")));
        Assert.True(await backend.DeleteNoteAsync("idrico/pompa-guasti"));
        Assert.False(Directory.Exists(Path.Combine(data, "idrico")));
        Assert.Equal(["caldaia", "caldaia-2", "impianti/caldaia"], loader.Kb!.Documents.Select(d => d.Slug).Order());
        loader.Dispose();
    }

    [Fact]
    public async Task Notes_stay_inside_the_data_folder_never_overwrite_and_need_a_loaded_kb()
    {
        var config = AppHome.Fresh();
        var data = config.DataDir = Path.Combine(KbFolder.Make(), "kb");
        var (loader, kb) = AppHome.Services(config);
        await Assert.ThrowsAsync<InvalidOperationException>(() => kb.RegenerateManualsIndexAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => kb.ExportLocalNotesAsync(Path.Combine(data, "x.khkbpkg"), "x"));

        // The title is trimmed, and the climbing area still resolves inside data, as the search of
        // the parent folder below confirms.
        Assert.Equal("Salvato: a/nota.md", await kb.SaveNoteAsync(" Nota ", "a/../b", null, "uno"));
        // Updating a slug that does not exist saves a new note, numbered -2 because a/nota.md is
        // taken.
        Assert.Equal("Salvato: a/nota-2.md", await kb.UpdateNoteAsync("non-esiste", "Nota", "a", null, "due"));
        // An empty title falls back to documento, and an area of .. falls back to the root.
        Assert.Equal("Salvato: documento.md", await kb.SaveNoteAsync("", "..", null, "tre"));
        Assert.Equal(["a/nota-2.md", "a/nota.md", "documento.md"],
            Directory.GetFiles(Path.GetDirectoryName(data)!, "*.md", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(data, f).Replace('\\', '/')).Order());
        Assert.False(await kb.DeleteNoteAsync("manca"));
        // A title with ':' or '#' reads back whole.
        await kb.SaveNoteAsync("Pompa: guasti #2", null, null, "x");
        Assert.Contains(loader.Kb!.Documents, d => d.Title == "Pompa: guasti #2");

        var empty = KbFolder.Make(("manuali/guida.pdf", "%PDF-1.4"));
        config.DataDir = empty;
        await kb.ReindexAsync();
        Assert.Equal("Nessuna nota locale da esportare.", await kb.ExportLocalNotesAsync(Path.Combine(empty, "x.khkbpkg"), "x"));
        loader.Dispose();
    }
}
