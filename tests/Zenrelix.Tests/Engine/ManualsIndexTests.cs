using Zenrelix.Engine.Content;
using Zenrelix.Packaging;

namespace Zenrelix.Tests.Engine;

public class ManualsIndexTests
{
    [Fact]
    public void Manuals_catalog_lists_every_pdf_by_area_with_links_from_its_folder()
    {
        var kb = KbFolder.Make(("manuali/guida-utente.pdf", "%PDF"), ("clima/clima-p600-IT.pdf", "%PDF"),
            ("clima/Nota.md", "# Nota"));
        Assert.NotEmpty(KbPackage.CheckManualsConsistency(kb));

        var md = ManualsIndex.Build(new FolderDocumentSource(kb).Load(), new DateTime(2026, 3, 1));
        Assert.StartsWith("---\ntipo: indice-manuali\naggiornato: 2026-03-01\n", md);
        Assert.Contains("## altro\n\n| Manuale | Tipo | File |\n|---|---|---|\n| Guida utente | manuale · utente | [guida-utente.pdf](guida-utente.pdf) |\n", md);
        Assert.Contains("## clima\n\n| Manuale | Tipo | File |\n|---|---|---|\n| P600 | manuale | [clima-p600-IT.pdf](../clima/clima-p600-IT.pdf) |\n", md);
        Assert.DoesNotContain("Nota", md);

        KbFolder.Write(kb, ManualsIndex.RelativePath, md);
        Assert.Empty(KbPackage.CheckManualsConsistency(kb));
    }
}
