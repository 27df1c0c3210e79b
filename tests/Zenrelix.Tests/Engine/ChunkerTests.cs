using Zenrelix.Engine.Search;

namespace Zenrelix.Tests.Engine;

public class ChunkerTests
{
    [Fact]
    public void Chunks_follow_headings_skip_code_and_keep_pdf_pages()
    {
        var chunks = Chunker.Split("s", "Titolo", "Intro.\n\n## Uso\nRiga uno\nriga <b>due</b>\n\n```\ncodice\n```\n\n### Dettagli\nDopo.", false);
        Assert.Equal([("Titolo", "Intro."), ("Uso", "Riga uno\nriga due"), ("Dettagli", "Dopo.")], chunks.Select(c => (c.Heading, c.Text)));
        Assert.Equal(("Titolo", "Titolo"), Chunker.Split("s", "Titolo", "## Solo", false).Select(c => (c.Heading, c.Text)).Single());
        Assert.Equal("Uso\nRiga uno\nriga due", Chunker.ToEmbeddingText(chunks[1]));

        var pdf = Chunker.SplitPdf("m.pdf", "Manuale", [(1, "Pagina uno"), (2, " "), (3, "Pagina tre")]);
        Assert.Equal([(1, "Pagina uno", true), (3, "Pagina tre", true)], pdf.Select(c => (c.Page, c.Text, c.IsManual)));
        Assert.Equal((0, "Manuale"), Chunker.SplitPdf("m.pdf", "Manuale", []).Select(c => (c.Page, c.Text)).Single());
    }
}
