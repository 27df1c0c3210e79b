/*
 * Tests how Chunker splits note bodies and PDF pages into the chunks that search embeds.
 */
using Zenrelix.Engine.Search;

namespace Zenrelix.Tests.Engine;

public class ChunkerTests
{
    [Fact]
    public void Chunks_follow_headings_skip_code_and_keep_pdf_pages()
    {
        var chunks = Chunker.Split("s", "Titolo", "Intro.\n\n## Uso\nRiga uno\nriga <b>due</b>\n\n```\ncodice\n```\n\n### Dettagli\nDopo.", false);
        // Each heading starts a chunk named after it, and text before the first heading takes the
        // title. HTML tags are stripped and the fenced code block is dropped.
        Assert.Equal([("Titolo", "Intro."), ("Uso", "Riga uno\nriga due"), ("Dettagli", "Dopo.")], chunks.Select(c => (c.Heading, c.Text)));
        // A body with a heading but no text yields a single chunk whose text is the title.
        Assert.Equal(("Titolo", "Titolo"), Chunker.Split("s", "Titolo", "## Solo", false).Select(c => (c.Heading, c.Text)).Single());
        // The embedding text is the heading line followed by the chunk text.
        Assert.Equal("Uso\nRiga uno\nriga due", Chunker.ToEmbeddingText(chunks[1]));

        var pdf = Chunker.SplitPdf("m.pdf", "Manuale", [(1, "Pagina uno"), (2, " "), (3, "Pagina tre")]);
        // The whitespace-only page 2 is skipped, and every PDF chunk is marked as a manual.
        Assert.Equal([(1, "Pagina uno", true), (3, "Pagina tre", true)], pdf.Select(c => (c.Page, c.Text, c.IsManual)));
        // A PDF with no pages still yields one chunk on page 0, holding the title.
        Assert.Equal((0, "Manuale"), Chunker.SplitPdf("m.pdf", "Manuale", []).Select(c => (c.Page, c.Text)).Single());
    }

    [Fact]
    public void A_full_chunk_carries_its_last_block_into_the_next_but_never_repeats_it_alone()
    {
        string Words(string w, int n) => string.Join(" ", Enumerable.Repeat(w, n));
        var (a, b, c) = (Words("alfa", 80), Words("beta", 70), Words("gamma", 30));
        var chunks = Chunker.Split("s", "T", $"{a}\n\n{b}\n\n{c}\n\n## Dopo\n{Words("delta", 150)}\n\n## Fine\nFine.", false);
        // Blocks a (80 words) and b (70 words) fill the first chunk. The next chunk carries b
        // forward together with c (30 words). b is never repeated alone, and each heading starts
        // fresh.
        Assert.Equal([("T", $"{a}\n\n{b}"), ("T", $"{b}\n\n{c}"), ("Dopo", Words("delta", 150)), ("Fine", "Fine.")],
            chunks.Select(x => (x.Heading, x.Text)));

        var longParagraph = Words("parola", 400);
        var pieces = Chunker.Split("s", "T", longParagraph, false).Select(x => x.Text).ToList();
        // A single 400-word paragraph is cut into three pieces that join back with single spaces,
        // so no word is repeated across pieces.
        Assert.Equal(3, pieces.Count);
        Assert.Equal(longParagraph, string.Join(" ", pieces));
    }
}
