using Zenrelix.App.Services;
using Zenrelix.Engine.Content;
using Zenrelix.Stubs.Model;
using Zenrelix.Tests.Engine;

namespace Zenrelix.Tests.App;

[Collection(AppHome.Name)]
public class IngestionTests
{
    private static (IngestionService Service, KbLoader Loader, KbManager Kb) Service(AppConfig config)
    {
        var (loader, kb) = AppHome.Services(config);
        return (new IngestionService(config, loader, kb, new LlmFactory(config)), loader, kb);
    }

    [Fact]
    public async Task Folder_preview_then_import_lists_the_drawings_without_a_card()
    {
        var config = AppHome.Fresh();
        config.DataDir = KbFolder.Make();
        // Placing the stub model where the app looks for it is what makes ModelReady true below.
        StubModel.Write(Path.Combine(AppConfig.LocalDir, "model"));
        var src = Path.Combine(KbFolder.Make(), "Archivio Ufficio");
        KbFolder.Write(src, "note/intro.md", "# Introduzione\n\nCome usare l'archivio dell'ufficio.\n");
        // This note names tav-01.pdf as its source, so that PDF already has a description and
        // drops out of the to-do list.
        KbFolder.Write(src, "tavole/tav-01.md", "---\npdf-source: tav-01.pdf\n---\n# Tavola 01\n\nPianta piano terra.\n");
        PdfTriageTests.WritePdf(src, "tavole/tav-01.pdf", null);
        PdfTriageTests.WritePdf(src, "tavole/tav-02.pdf", null);
        PdfTriageTests.WritePdf(src, "impianti/pompa.pdf", "Portata della pompa di calore");
        var (ingestion, loader, kb) = Service(config);

        var preview = ingestion.Preview(src);
        Assert.Equal(["note/intro.md"], preview.NoteRelativePaths);
        Assert.Equal(["impianti/pompa.pdf", "tavole/tav-01.pdf", "tavole/tav-02.pdf"], preview.Pdfs.Select(p => p.Slug).Order());
        Assert.True(ingestion.ModelReady);

        // The override forces pompa.pdf, which has text, into DisegnoTavola, so it joins
        // tav-02.pdf as one of the two drawings still to describe.
        var result = await ingestion.ImportAsync(new IngestionRequest(src,
            Overrides: new Dictionary<string, PdfClass> { ["impianti/pompa.pdf"] = PdfClass.DisegnoTavola }));

        Assert.True(result.Success, result.Message);
        Assert.Equal("Documenti aggiunti all'archivio. 2 tra disegni e scansioni sono da descrivere per renderli cercabili.", result.Message);
        Assert.Equal([("impianti/pompa.pdf", PdfClass.DisegnoTavola, "pompa.md", "impianti"),
                      ("tavole/tav-02.pdf", PdfClass.DisegnoTavola, "tav-02.md", "tavole")],
            result.ProxyTodos.Select(t => (t.PdfRelativePath, t.Class, t.TwinMdName, t.Area)).Order());
        // The scaffold's title comes from the file name (tav-02 → Tav 02) and its area from the
        // parent folder.
        Assert.StartsWith("---\npdf-source: tav-02.pdf\ntitle: Tav 02\narea: tavole\ntipo: tavola\n",
            result.ProxyTodos.Single(t => t.PdfFileName == "tav-02.pdf").Scaffold);
        Assert.True(result.EmbeddingCount >= 3);
        Assert.False(result.Enriched);
        // The package id is the folder name lower-cased and hyphenated, while the display name
        // keeps the original.
        Assert.Equal(("archivio-ufficio", "Archivio Ufficio"), (Assert.Single(kb.InstalledPackages).KbId, kb.InstalledPackages[0].KbName));
        Assert.Equal(KbStatus.Ready, loader.Status);
        Assert.Contains(loader.Kb!.Documents, d => d.Slug == "archivio-ufficio/note/intro");
        // The temporary package built for the import is removed afterwards.
        Assert.Empty(Directory.EnumerateFiles(Path.GetTempPath(), "zenrelix-ingest-*.khkbpkg"));
        loader.Dispose();
    }

    [Fact]
    public async Task Import_is_refused_for_a_missing_folder_without_a_model_and_for_a_folder_with_no_documents()
    {
        var config = AppHome.Fresh();
        config.DataDir = KbFolder.Make();
        var (ingestion, loader, _) = Service(config);
        var notes = KbFolder.Make(("nota.md", "# Nota\n"));

        // This first call has neither a folder nor a model and reports Error, so the folder check
        // runs before the model check.
        Assert.Equal(IngestionOutcome.Error, (await ingestion.ImportAsync(new IngestionRequest(notes + "-manca"))).Outcome);
        Assert.False(ingestion.ModelReady);
        var noModel = await ingestion.ImportAsync(new IngestionRequest(notes));
        Assert.Equal((IngestionOutcome.PreconditionModelMissing, false), (noModel.Outcome, noModel.Success));

        StubModel.Write(Path.Combine(AppConfig.LocalDir, "model"));
        Assert.Equal(Path.Combine(AppConfig.LocalDir, "model"), ingestion.ResolvedModelDir());
        var empty = await ingestion.ImportAsync(new IngestionRequest(KbFolder.Make(("leggimi.txt", "no"))));
        Assert.Equal(("La cartella non contiene documenti da aggiungere.", IngestionOutcome.NoDocuments), (empty.Message, empty.Outcome));
        // A refused import leaves the data folder empty and the loader Idle.
        Assert.Empty(Directory.GetFiles(config.DataDir));
        Assert.Equal(KbStatus.Idle, loader.Status);
    }
}
