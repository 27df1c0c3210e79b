/*
 * Checks that ManualsIndex builds a markdown catalog of the KB's PDFs grouped by area. It also
 * checks that KbPackage's consistency check passes once that catalog is written to its
 * RelativePath.
 */
using Zenrelix.Engine.Content;
using Zenrelix.Engine.Navigation;
using Zenrelix.Engine.Rendering;
using Zenrelix.Packaging;

namespace Zenrelix.Tests.Engine;

public class ManualsIndexTests
{
    [Fact]
    public void Manuals_catalog_lists_every_pdf_by_area_with_links_from_its_folder()
    {
        var kb = KbFolder.Make(("manuali/guida-utente.pdf", "%PDF"), ("clima/clima-p600-IT.pdf", "%PDF"),
            ("clima/Nota.md", "# Nota"), ("audio/mixer (v2) #1.pdf", "%PDF"));
        // With PDFs present and no index written, the check reports problems.
        Assert.NotEmpty(KbPackage.CheckManualsConsistency(kb));

        var md = ManualsIndex.Build(new FolderDocumentSource(kb).Load(), new DateTime(2026, 3, 1));
        Assert.StartsWith("---\ntipo: indice-manuali\naggiornato: 2026-03-01\n", md);
        // A PDF under manuali is listed under "altro". Links are relative to the index's own
        // folder, as the "../clima" prefix of the next entry shows.
        Assert.Contains("## altro\n\n| Manuale | Tipo | File |\n|---|---|---|\n| Guida utente | manuale · utente | [guida-utente.pdf](guida-utente.pdf) |\n", md);
        Assert.Contains("## clima\n\n| Manuale | Tipo | File |\n|---|---|---|\n| P600 | manuale | [clima-p600-IT.pdf](../clima/clima-p600-IT.pdf) |\n", md);
        // Markdown notes are not listed, only PDFs.
        Assert.DoesNotContain("Nota", md);
        // A name with spaces, parentheses or '#' still links to its PDF.
        var docs = new FolderDocumentSource(kb).Load();
        var resolver = new NoteResolver(docs);
        // Spaces, parentheses and '#' are percent-encoded in the rendered link, so the link still
        // reaches the PDF.
        Assert.Contains("<a class=\"wikilink\" href=\"https://appassets.local/__note?name=audio%2Fmixer%20%28v2%29%20%231.pdf\">mixer (v2) #1.pdf</a>",
            new MarkdownRenderer(resolver, resolver).RenderBody(md));

        KbFolder.Write(kb, ManualsIndex.RelativePath, md);
        // Once the built index is written, the check finds nothing to report.
        Assert.Empty(KbPackage.CheckManualsConsistency(kb));
    }
}
