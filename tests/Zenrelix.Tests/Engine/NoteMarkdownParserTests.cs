/*
 * Tests extracting a note draft from a model reply, and unwrapping markdown fences for display.
 */
using Zenrelix.Engine.Ai;

namespace Zenrelix.Tests.Engine;

public class NoteMarkdownParserTests
{
    /// <summary>
    /// The outer four-backtick fence contains an inner three-backtick html fence, which must stay
    /// part of the body.
    /// </summary>
    private const string Reply = "Ecco la nota:\n````markdown\n---\ntitle: \"Pompa: guasti\"\narea: idrico\n---\n\n"
        + "Testo\n```html\n<b>x</b>\n```\nFine\n````\nAltro";

    [Fact]
    public void Draft_is_the_first_markdown_fence_with_its_frontmatter()
    {
        // Title and area come from the frontmatter. The third field is empty here.
        Assert.Equal(new AuthoredDraft("Pompa: guasti", "idrico", "", "Testo\n```html\n<b>x</b>\n```\nFine"), NoteMarkdownParser.TryParse(Reply));
        // Without frontmatter the title comes from the H1.
        Assert.Equal("Titolo H1", NoteMarkdownParser.TryParse("```markdown\n# Titolo H1\ncorpo\n```")?.Title);
        Assert.Null(NoteMarkdownParser.TryParse("```html\n<p>no</p>\n```"));
        Assert.Null(NoteMarkdownParser.TryParse("solo testo"));

        Assert.Equal("Ecco la nota:\n\nTesto\n```html\n<b>x</b>\n```\nFine\n\nAltro", NoteMarkdownParser.UnwrapForDisplay(Reply));
        // An unclosed markdown fence is unwrapped as well, keeping the partial text.
        Assert.Equal("Inizio\n\nparziale", NoteMarkdownParser.UnwrapForDisplay("Inizio\n```markdown\nparziale"));
    }
}
