/*
 * Writes real one-page PDFs with PdfPig into a KB folder and checks how FolderKbBuilder.Triage
 * classifies them and pairs them with proxy notes. It then checks how FolderDocumentSource,
 * DocListing and ProxyPairing see the same files. WritePdf is internal static, and null text gives
 * a page with no text at all.
 */
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Zenrelix.Engine.Content;
using Zenrelix.Engine.Ingestion;

namespace Zenrelix.Tests.Engine;

public class PdfTriageTests
{
    internal static void WritePdf(string root, string rel, string? text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, rel))!);
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // With null text the A4 page stays blank.
        if (text is not null) page.AddText(text, 12, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(Path.Combine(root, rel), builder.Build());
    }

    [Fact]
    public void Pdfs_are_classified_and_paired_with_their_proxy_notes_in_the_same_folder()
    {
        // Two proxies name a PDF in their own folder, one through pdf-source and one through a
        // file-pdf wikilink. note/rif.md names a PDF that lives in another folder.
        var kb = KbFolder.Make(
            ("tavole/tav-01.md", "---\npdf-source: tav-01.pdf\n---\n# Tavola 01\n"),
            ("impianti/scheda.md", "---\nfile-pdf: [[impianti/scheda.pdf|Scheda]]\n---\nSpiega la scheda.\n"),
            ("note/rif.md", "---\npdf-source: guida-utente.pdf\n---\nAltra cartella.\n"));
        WritePdf(kb, "tavole/tav-01.pdf", null);                      // disegno senza testo
        WritePdf(kb, "impianti/scheda.pdf", "Portata pompa");
        WritePdf(kb, "manuali/guida-utente.pdf", "Accensione caldaia");

        var triage = FolderKbBuilder.Triage(kb).ToDictionary(t => t.Slug);
        // Row order is class, HasProxy, Suppressed, HasText. The textless tav-01 is a
        // DisegnoTavola, and a paired PDF is suppressed.
        Assert.Equal((PdfClass.DisegnoTavola, true, true, false), Row(triage["tavole/tav-01.pdf"]));
        Assert.Equal((PdfClass.Ok, true, true, true), Row(triage["impianti/scheda.pdf"]));
        // The guide sits in a different folder from rif.md, so it stays unpaired and unsuppressed.
        Assert.Equal((PdfClass.Ok, false, false, true), Row(triage["manuali/guida-utente.pdf"]));
        // The override dictionary forces a class by slug, whatever the content gives.
        var forced = FolderKbBuilder.Triage(kb, new Dictionary<string, PdfClass> { ["tavole/tav-01.pdf"] = PdfClass.Ok });
        Assert.Equal(PdfClass.Ok, forced.Single(t => t.Slug == "tavole/tav-01.pdf").Class);

        var docs = new FolderDocumentSource(kb).Load();
        var guida = docs.Single(d => d.Slug == "manuali/guida-utente.pdf");
        // Unpaired, the guide takes its title and tipo from the words of its file name and has no
        // area.
        Assert.Equal(("Guida utente", null, "manuale · utente", false), (guida.Title, guida.Area, guida.Tipo, guida.HasProxy));
        var tavola = docs.Single(d => d.Slug == "tavole/tav-01.pdf");
        // The drawing takes its folder as area and gets tipo "tavola".
        Assert.Equal(("tavole", "tavola", true), (tavola.Area, tavola.Tipo, tavola.HasProxy));
        // Only the unpaired guide is listed as a visible manual.
        Assert.Equal(["manuali/guida-utente.pdf"], DocListing.Visible(docs).Where(d => d.IsManual).Select(d => d.Slug));
        Assert.Equal("tavole/tav-01", ProxyPairing.ProxyByPdfSlug(docs)["tavole/tav-01.pdf"]);
    }

    private static (PdfClass, bool, bool, bool) Row(PdfTriage t) => (t.Class, t.HasProxy, t.Suppressed, t.HasText);
}
